/*
 * Creates a root view for a RootViewType value; the factory comes from
 * IAppPlatform.GetViewFactory.
 */
namespace CompanionApp
{
    public interface IViewFactory
    {
        IRootView CreateView(RootViewType viewType);
    }
}
