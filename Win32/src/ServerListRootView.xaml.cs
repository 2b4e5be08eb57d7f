/*
 * Hosts the server list, the add-server button and the add-server menu on one page, and hands each
 * to a controller through IServerListRootView. The waiting-room button forwards clicks to a single
 * callback.
 */
using CompanionApp;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Win32
{
    public partial class ServerListRootView : Page, IServerListRootView
    {
        private Action waitConnectionCallback = () => {};

        public ServerListRootView()
        {
            InitializeComponent();
            mTitleLabel.Text = CompanionApp.Properties.Loc.serverlist_title;
            mWaitingRoomLabel.Text = CompanionApp.Properties.Loc.wait_title;
        }

        IServerListView IServerListRootView.GetServerListView() { return mServerListView; }
        IAddServerMenuView IServerListRootView.GetAddServerMenuView() { return mAddServerMenu; }
        IAddServerButtonView IServerListRootView.GetAddServerButtonView() { return mAddServerButton; }
        /// <summary>
        /// Assignment replaces any earlier callback, unlike the += registration used by the child
        /// views.
        /// </summary>
        void IServerListRootView.RegisterWaitConnectionButtonCallback(Action callback) { waitConnectionCallback = callback; }
        private void mWaitForConnectionButton_Click(object sender, RoutedEventArgs e) { waitConnectionCallback.Invoke(); }
    }
}
