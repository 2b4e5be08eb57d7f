/*
 * Server list screen contract that hands out its list, add-menu and add-button sub-views and
 * reports presses of the wait-connection button.
 */
using System;

namespace CompanionApp
{
    public interface IServerListRootView : IRootView
    {
        IServerListView GetServerListView();
        IAddServerMenuView GetAddServerMenuView();
        IAddServerButtonView GetAddServerButtonView();

        void RegisterWaitConnectionButtonCallback(Action callback);
    }
}
