/*
 * Game-rule menu contract: it is shown or hidden, has its toggles set from outside, and reports
 * each toggle change as a rule and value.
 */
namespace CompanionApp
{
    public interface IHamburgerMenuView : IView
    {
        void Show(bool isVisible);
        void SetRuleState(MCGameRule rule, bool value);
        void RegisterOnRuleChange(System.Action<MCGameRule, bool> callback);
    }
}
