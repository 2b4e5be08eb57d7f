/*
 * Add-server button contract; it only reports clicks to a registered callback.
 */
namespace CompanionApp
{
    public interface IAddServerButtonView : IView
    {
        void RegisterOnClick(System.Action callback);
    }
}
