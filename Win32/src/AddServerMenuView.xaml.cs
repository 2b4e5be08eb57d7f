/*
 * Implements the add-server form, which collects a name, an address and a port and passes them to
 * a registered callback that returns a status. On success it fires the back callbacks. On failure
 * it shows the status message in an overlay and locks the inputs until that overlay is closed.
 * Show toggles the form against sibling grids of the hosting page, so the control must sit
 * directly in a Grid that defines mServerList and mServerListFrame.
 */
using CompanionApp;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Win32
{
    public partial class AddServerMenuView : UserControl, IAddServerMenuView
    {
        /// <summary>
        /// Callbacks are combined with +=, so if several are registered, Invoke returns the last
        /// one's status.
        /// </summary>
        Func<string, string, string, ServerListController.ServerAddStatus> mAddServerClickCallback;

        /// <summary>
        /// Starts as a no-op, so the back button and a successful add can invoke it before anything
        /// is registered.
        /// </summary>
        Action mBackClickCallback = () => { };

        public AddServerMenuView()
        {
            this.InitializeComponent();
            mNameLabel.Content = CompanionApp.Properties.Loc.serverlist_name;
            mIPLabel.Content = CompanionApp.Properties.Loc.serverlist_ipaddress;
            mTitleLabel.Text = CompanionApp.Properties.Loc.serverlist_addserver;
            mPortLabel.Content = CompanionApp.Properties.Loc.serverlist_port;
            mAddLabel.Text = CompanionApp.Properties.Loc.serverlist_addserver;
        }

        /// <summary>
        /// Showing the form hides the server list and its title frame, and hiding the form shows
        /// them again.
        /// </summary>
        void IAddServerMenuView.Show(bool isVisible)
        {
            Grid grid = this.Parent as Grid;
            Grid mServerList = grid.FindName("mServerList") as Grid;
            Grid mServerListFrame = grid.FindName("mServerListFrame") as Grid;

            mServerList.Visibility = mServerListFrame.Visibility = isVisible ? Visibility.Hidden : Visibility.Visible;
            Visibility = isVisible ? Visibility.Visible : Visibility.Hidden;

            // Each opening starts from empty name and address boxes, with the port box pre-filled
            // to a fixed default.
            if (isVisible)
            {
                mNameTextBox.Text = mIpTextBox.Text = "";
                mPortTextBox.Text = "19132";
            }
        }
        void IAddServerMenuView.RegisterOnAddServerClick(Func<string, string, string, ServerListController.ServerAddStatus> callback) { mAddServerClickCallback += callback; }
        void IAddServerMenuView.RegisterOnBackClick(Action callback) { mBackClickCallback += callback; }


        void AddServerButtonClick(object sender, RoutedEventArgs e)
        {
            var result = mAddServerClickCallback.Invoke(mNameTextBox.Text, mIpTextBox.Text, mPortTextBox.Text);
            switch (result.Flags)
            {
                // A status with no flags counts as success and leaves the form the same way the
                // back button does.
                case ServerListController.ServerAddStatusFlags.None:
                    mBackClickCallback.Invoke();
                    break;
                default:
                    mAddServerStatusGrid.Visibility = Visibility.Visible;
                    // The inputs stay disabled until AddServerStatusExitClick re-enables them, so
                    // only one failure message is pending at a time.
                    mAddServerButton.IsEnabled = mIpTextBox.IsEnabled = mNameTextBox.IsEnabled = mPortTextBox.IsEnabled = false;
                    mAddServerStatusText.Text = result.Message;
                    break;
            }
        }

        void BackButtonClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            mBackClickCallback.Invoke();
        }

        void AddServerStatusExitClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            mAddServerStatusGrid.Visibility = Visibility.Hidden;
            mAddServerButton.IsEnabled = mIpTextBox.IsEnabled = mNameTextBox.IsEnabled = mPortTextBox.IsEnabled = true;
        }
    }
}
