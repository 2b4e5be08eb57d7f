/*
 * Opens the add-server menu from its button and closes it on back. The menu's add goes to the
 * callback given by RegisterOnAddServerCallback.
 */
using System;

namespace CompanionApp
{
    public class AddServerController : ViewController
    {
        private Func<string, string, string, ServerListController.ServerAddStatus> mOnAddServer;

        public void Init(IAddServerMenuView menuView, IAddServerButtonView buttonView, RootViewController root)
        {
            base.Init(menuView, root);
            buttonView.RegisterOnClick(() => menuView.Show(true));
            menuView.RegisterOnBackClick(() => menuView.Show(false));
            menuView.RegisterOnAddServerClick((name, ip, port) => mOnAddServer(name, ip, port));
        }

        public void RegisterOnAddServerCallback(Func<string, string, string, ServerListController.ServerAddStatus> callback)
        {
            mOnAddServer = callback;
        }
    }
}
