/*
 * The dashboard page. It holds the map, coordinates, roster, chat box, chat sender, clock and the
 * game-rule menu with its button, and hands each to the controller through IDashboardRootView. It
 * shows the world name, and a disconnect dialog whose OK goes to the registered callbacks; the
 * title bar's exit button tells its callbacks before the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CompanionApp;
using CompanionApp.Properties;

namespace Win32
{
    public partial class MapRootView : Page, IDashboardRootView
    {
        private Action mOnDisconnectOk = () => { };
        private Action mOnExit = () => { };

        public MapRootView()
        {
            InitializeComponent();
            mOkLabel.Text = Loc.ui_ok;
        }

        IMapView IDashboardRootView.GetMapView() { return mMap; }
        IMapCoordinatesView IDashboardRootView.GetMapCoordinatesView() { return mMapCoordinates; }
        IPlayerRosterView IDashboardRootView.GetRosterView() { return mRoster; }
        IChatBoxView IDashboardRootView.GetChatBoxView() { return mChatBox; }
        IChatMessageSenderView IDashboardRootView.GetChatMessageSenderView() { return mChatMessageSender; }
        IClockView IDashboardRootView.GetClockView() { return mClock; }
        IHamburgerMenuView IDashboardRootView.GetHamburgerMenuView() { return mHamburgerMenu; }
        IHamburgerButtonView IDashboardRootView.GetHamburgerMenuButtonView() { return mHamburgerMenuButton; }

        void IDashboardRootView.ShowDisconnectError(string error)
        {
            mDisconnectText.Text = error;
            mDisconnectDialog.Visibility = Visibility.Visible;
        }

        void IDashboardRootView.RegisterDisconnectErrorOk(Action callback) { mOnDisconnectOk += callback; }
        void IDashboardRootView.RegisterExitClick(Action callback) { mOnExit += callback; }
        void IDashboardRootView.SetWorldName(string newName) { mWorldName.Text = newName; }

        private void DisconnectOkClick(object sender, RoutedEventArgs e)
        {
            mDisconnectDialog.Visibility = Visibility.Hidden;
            mOnDisconnectOk();
        }

        private void ExitClick(object sender, RoutedEventArgs e)
        {
            mOnExit();
        }
    }
}
