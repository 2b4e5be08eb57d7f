/*
 * Drives the game-rule menu: its button shows and hides it, the rules and the pause state are read
 * from the game at start and set on the toggles without being sent back, and a toggle the user
 * changes sends its request.
 */
using System.Collections.Generic;

namespace CompanionApp
{
    /// <summary>
    /// Keeps the menu's toggles matching the game. It asks for all game rules and the global pause
    /// at Init, writes each answer to the view through SetFromGame, and turns only the toggles the
    /// user changes into set requests. The flag shared by SetFromGame and OnRuleChange tells the
    /// two kinds of change apart.
    /// </summary>
    public class HamburgerMenuController : ViewController
    {
        private IHamburgerMenuView mMenuView;
        /// <summary>
        /// True only while SetFromGame writes a toggle, so a change callback the view raises from
        /// that write sends nothing back.
        /// </summary>
        private bool mSettingFromGame;

        public void Init(IHamburgerMenuView menuView, IHamburgerButtonView buttonView, MCAPISubscriber subscriber, RootViewController root)
        {
            base.Init(menuView, root);
            mMenuView = menuView;

            buttonView.RegisterOnButtonPress(show => mMenuView?.Show(show));
            mMenuView.RegisterOnRuleChange(OnRuleChange);
            subscriber.OnGetGameRuleResponse += (response, request) =>
            {
                foreach (KeyValuePair<MCGameRule, bool> rule in response.Rules)
                {
                    SetFromGame(rule.Key, rule.Value);
                }
            };
            subscriber.OnGetGlobalPauseResponse += (response, request) => SetFromGame(MCGameRule.GlobalPause, response.IsPaused);

            MCMessage.Send(new GetGameRuleRequest(MCGameRule.All), MCRequestPriority.Medium);
            MCMessage.Send(new GetGlobalPauseRequest(), MCRequestPriority.Medium);
        }

        public override void UnInit()
        {
            mMenuView = null;
            base.UnInit();
        }

        private void SetFromGame(MCGameRule rule, bool value)
        {
            mSettingFromGame = true;
            mMenuView?.SetRuleState(rule, value);
            mSettingFromGame = false;
        }

        private void OnRuleChange(MCGameRule rule, bool on)
        {
            // A toggle set from a game answer returns here, so the game's own state is not echoed
            // back as a new set request.
            if (mSettingFromGame)
            {
                return;
            }
            // Global pause and immutable world have their own requests; every other rule goes out
            // as a SetGameRuleRequest.
            switch (rule)
            {
                case MCGameRule.GlobalPause:
                    MCMessage.Send(new SetGlobalPauseRequest(on), MCRequestPriority.Medium);
                    break;
                case MCGameRule.ImmutableWorld:
                    MCMessage.Send(new SetImmutableWorldRequest(on), MCRequestPriority.Medium);
                    break;
                default:
                    MCMessage.Send(new SetGameRuleRequest(rule, on), MCRequestPriority.Medium);
                    break;
            }
        }
    }
}
