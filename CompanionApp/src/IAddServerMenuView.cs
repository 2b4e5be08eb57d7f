/*
 * Add-server menu contract: it can be shown or hidden, passes three entered strings to a callback
 * that returns a ServerAddStatus, and reports back clicks.
 */
namespace CompanionApp
{
    public interface IAddServerMenuView : IView
    {
        void Show(bool isVisible);

        void RegisterOnAddServerClick(
            System.Func<string, string, string, ServerListController.ServerAddStatus> callback);

        void RegisterOnBackClick(System.Action callback);
    }
}
