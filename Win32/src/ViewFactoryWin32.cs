/*
 * Builds the WPF page for a requested root view type and makes it the main window's content at
 * once.
 */
using CompanionApp;
using System.Windows;
using System.Windows.Controls;

namespace Win32
{
    class ViewFactoryWin32 : IViewFactory
    {
        IRootView IViewFactory.CreateView(RootViewType viewType)
        {
            IRootView ret = null;
            switch (viewType)
            {
                case RootViewType.TestRootView:
                    ret = new TestRootView();
                    break;
                case RootViewType.MapRootView:
                    ret = new MapRootView();
                    break;
                case RootViewType.ServerListRootView:
                    ret = new ServerListRootView();
                    break;
                case RootViewType.AuthenticationRootView:
                    ret = new AuthenticationRootView();
                    break;
                case RootViewType.WSServerWaitRootView:
                    ret = new WSServerWaitRootView();
                    break;
            }
            // An unlisted view type yields null and leaves the current content in place. Otherwise
            // the new page replaces it through the global app's platform, so CompanionApp must
            // already be set.
            if(ret != null)
            {
                CompanionApp.CompanionApp.Get().Platform.SetView(ret);
            }
            return ret;
        }
    }
}
