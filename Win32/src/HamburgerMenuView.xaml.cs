/*
 * Builds a panel of eight game-rule toggles, each a two-position slider paired with an on/off
 * label, and connects it both ways through IHamburgerMenuView. Construction fills a map from rule
 * to its controls, which SetSliderState uses to write a state into the slider value and the label
 * text. Each slider's ValueChanged handler turns the new value into a bool, redraws that row and
 * passes the rule and state to every callback registered through RegisterOnRuleChange. A state
 * pushed in through SetRuleState that differs from the slider's current value also raises
 * ValueChanged, so it reaches the callbacks by the same path.
 */
using CompanionApp;
using CompanionApp.Properties;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
namespace Win32
{
    /// <summary>
    /// Interaction logic for HamburgerMenuView.xaml
    /// </summary>
    public partial class HamburgerMenuView : UserControl, IHamburgerMenuView
    {
        /// <summary>
        /// Pairs the label that shows the on/off text with the slider that holds the state for one
        /// rule.
        /// </summary>
        private class UpdateableRuleControls
        {
            public Label OnOffLabel { get; set; }
            public Slider Toggle { get; set; }
            public UpdateableRuleControls(Label label, Slider toggle)
            {
                OnOffLabel = label;
                Toggle = toggle;
            }
        }

        // dictionary that, for each command, associates a value, i.e. a label and a slider control
        private Dictionary<MCGameRule, UpdateableRuleControls> UpdateableRuleControlsMap = new Dictionary<MCGameRule, UpdateableRuleControls>();

        /// <summary>
        /// The map can only be filled once InitializeComponent has created the named controls that
        /// _Init reads.
        /// </summary>
        public HamburgerMenuView()
        {
            InitializeComponent();
            _Init();
        }
        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so each rule may be registered only once here.
        /// </summary>
        private void _Init()
        {
            UpdateableRuleControlsMap.Add(MCGameRule.PlayerDamage, new UpdateableRuleControls(this.mPlayerDamageLabel, this.mPlayerDamageSlider));
            UpdateableRuleControlsMap.Add(MCGameRule.Pvp, new UpdateableRuleControls(this.mPvpLabel, this.mPvpSlider));

            UpdateableRuleControlsMap.Add(MCGameRule.GlobalPause, new UpdateableRuleControls(this.mGlobalPauseLabel, this.mGlobalPauseSlider));
            UpdateableRuleControlsMap.Add(MCGameRule.ClearWeather, new UpdateableRuleControls(this.mClearWeatherLabel, this.mClearWeatherSlider));
            UpdateableRuleControlsMap.Add(MCGameRule.AllowDestructiveObjects, new UpdateableRuleControls(this.mAllowDestructiveObjectsLabel, this.mAllowDestructiveObjectsSlider));
            UpdateableRuleControlsMap.Add(MCGameRule.AllowMobs, new UpdateableRuleControls(this.mAllowMobsLabel, this.mAllowMobsSlider));
            UpdateableRuleControlsMap.Add(MCGameRule.ImmutableWorld, new UpdateableRuleControls(this.mImmutableWorldLabel, this.mImmutableWorldSlider));
            UpdateableRuleControlsMap.Add(MCGameRule.GlobalMute, new UpdateableRuleControls(this.mGlobalMuteLabel, this.mGlobalMuteSlider));

            // The icons carry the localized rule names as tooltips.
            this.mGlobalPauseImg.ToolTip = Loc.rules_globalpause;
            this.mGlobalMuteImg.ToolTip = Loc.rules_globalmute;
            this.mClearWeatherImg.ToolTip = Loc.rules_clearweather;
            this.mAllowMobsImg.ToolTip = Loc.rules_allowmobs;
            this.mAllowDestructiveObjectsImg.ToolTip = Loc.rules_allowdestructiveobjects;
            this.mPlayerDamageImg.ToolTip = Loc.rules_playerdamage;
            this.mImmutableWorldImg.ToolTip = Loc.rules_immutableworld;
            this.mPvpImg.ToolTip = Loc.rules_pvp;

        }

        /// <summary>
        /// Hidden keeps the panel's layout space, whereas Collapsed would release it.
        /// </summary>
        void IHamburgerMenuView.Show(bool isVisible)
        {
            this.Visibility = isVisible ? Visibility.Visible : Visibility.Hidden;
        }
        /// <summary>
        /// A rule with no entry in the map is silently ignored.
        /// </summary>
        void IHamburgerMenuView.SetRuleState(MCGameRule rule, bool value)
        {
            SetSliderState(rule, value);
        }
        /// <summary>
        /// Callbacks are combined into one multicast delegate, so every registered callback runs on
        /// each change, in registration order.
        /// </summary>
        void IHamburgerMenuView.RegisterOnRuleChange(Action<MCGameRule, bool> callback)
        {
            this.mOnRuleChanged += callback;
        }
        /// <summary>
        /// Starting from a no-op delegate means Invoke never meets null, even when no callback has
        /// been registered.
        /// </summary>
        Action<MCGameRule, bool> mOnRuleChanged = (b, e) => { };


        /// <summary>
        /// Any nonzero value counts as on; with the 0 to 1 range and tick snapping, a drag to 0.7
        /// snaps to 1 and yields true.
        /// </summary>
        private bool getSliderValueOn(RoutedPropertyChangedEventArgs<double> e)
        {
            return e.NewValue != 0;
        }

        private void SetSliderState(MCGameRule rule, bool value)
        {
            UpdateableRuleControls lControls;
            // Only rules added in _Init have controls, so any other rule changes nothing.
            if (UpdateableRuleControlsMap.TryGetValue(rule, out lControls))
            {
                if (value)
                {
                    lControls.OnOffLabel.Content = Loc.ui_toggle_on;
                    lControls.Toggle.Value = 1;
                }
                else
                {
                    lControls.OnOffLabel.Content = Loc.ui_toggle_off;
                    lControls.Toggle.Value = 0;
                }
            }
        }
        /// <summary>
        /// Shared by all eight ValueChanged handlers: it updates the label, then notifies
        /// listeners.
        /// </summary>
        private void TriggerCommandFlipped(MCGameRule rule, bool on)
        {
            // The slider already holds this value, so setting it again raises no second
            // ValueChanged; only the label text really changes.
            SetSliderState(rule, on);
            // Runs for user drags and for differing states set through SetRuleState alike.
            this.mOnRuleChanged.Invoke(rule, on);
        }

        private void PlayerDamage_CommandFlipped(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            TriggerCommandFlipped(MCGameRule.PlayerDamage, getSliderValueOn(e));
        }

        private void Pvp_CommandFlipped(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            TriggerCommandFlipped(MCGameRule.Pvp, getSliderValueOn(e));
        }
        private void GlobalPause_CommandFlipped(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            TriggerCommandFlipped(MCGameRule.GlobalPause, getSliderValueOn(e));
        }
        private void ClearWeather_CommandFlipped(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            TriggerCommandFlipped(MCGameRule.ClearWeather, getSliderValueOn(e));
        }
        private void AllowDestructiveObjects_CommandFlipped(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            TriggerCommandFlipped(MCGameRule.AllowDestructiveObjects, getSliderValueOn(e));
        }
        private void AllowMobs_CommandFlipped(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            TriggerCommandFlipped(MCGameRule.AllowMobs, getSliderValueOn(e));
        }
        private void ImmutableWorld_CommandFlipped(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            TriggerCommandFlipped(MCGameRule.ImmutableWorld, getSliderValueOn(e));
        }
        private void GlobalMute_CommandFlipped(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            TriggerCommandFlipped(MCGameRule.GlobalMute, getSliderValueOn(e));
        }
    }
}
