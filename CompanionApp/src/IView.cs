/*
 * Marker contracts for views and models: every sub-view is an IView, every screen's top view an
 * IRootView, and the data a view is given through SetModel an IModel.
 */
namespace CompanionApp
{
    public interface IView
    {
    }

    public interface IRootView : IView
    {
    }

    public interface IModel
    {
    }
}
