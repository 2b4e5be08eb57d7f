/*
 * Root controller for the server list screen. Init creates the root view and hands its sub-views
 * to a ServerListController and an AddServerController, whose add-server callback feeds the list
 * controller. The wait-connection button swaps in a WSServerWaitRootController, but only while the
 * list controller has no connection request in progress.
 */
using System;

namespace CompanionApp
{
    public class ServerListRootController : RootViewController
    {
        IServerListRootView mRootView;

        ServerListController mServerListController;

        AddServerController mAddServerController = new AddServerController();

        public ServerListRootController(Boolean connectToLocalGame = false)
        {
            mServerListController = new ServerListController(connectToLocalGame);
        }

        public override void Init()
        {
            // The as cast gives null for any other view type, and the calls below would then
            // throw.
            mRootView = CreateRootView(RootViewType.ServerListRootView) as IServerListRootView;

            mRootView.RegisterWaitConnectionButtonCallback(() =>
            {
                if (!mServerListController.ActiveConnectionRequest)
                {
                    CompanionApp.Get().ReplaceController(new WSServerWaitRootController());
                }
            });

            mServerListController.Init(mRootView.GetServerListView(), this);

            mAddServerController.Init(mRootView.GetAddServerMenuView(), mRootView.GetAddServerButtonView(), this);
            mAddServerController.RegisterOnAddServerCallback(mServerListController.OnAddServerListClick);
        }

        public override void UnInit()
        {
            mRootView = null;
            mServerListController.UnInit();
        }
    }
}
