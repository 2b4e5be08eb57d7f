/*
 * Lists the screens that IViewFactory.CreateView can build.
 */
namespace CompanionApp
{
    public enum RootViewType
    {
        TestRootView,
        MapRootView,
        AuthenticationRootView,
        ServerListRootView,
        LoginRootView,
        WSServerWaitRootView,
    }
}
