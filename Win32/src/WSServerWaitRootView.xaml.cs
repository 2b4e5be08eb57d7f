/*
 * Page shown while waiting for a game client to connect, which shows the connection command to
 * copy, status messages with an OK button, or a download link, depending on the connection state a
 * controller reports. The controller stores the command with SetWaitCommandText, and
 * ShowConnectState reads that stored text when it shows the waiting state. OK returns the page to
 * the waiting state, and the title bar's exit button first asks the registered exit callback
 * whether the window may close.
 */
using CompanionApp;
using CompanionApp.Properties;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Win32
{
    /// <summary>
    /// Interaction logic for WSServerWaitRootView.xaml
    /// </summary>
    public partial class WSServerWaitRootView : Page, IWSServerWaitRootView
    {
        #region Members
        /// <summary>
        /// Holds the last command passed to SetWaitCommandText, which is shown and copied from
        /// here, so a new command reaches the screen only on the next ShowConnectState call for the
        /// waiting state.
        /// </summary>
        string mWaitCommand = "";
        /// <summary>
        /// Defaults to allowing exit, and because += makes a multicast Func&lt;bool&gt;, only the
        /// result of the last registered callback decides.
        /// </summary>
        private Func<bool> mShouldExit = () => { return true; };
        #endregion

        #region Initialization
        public WSServerWaitRootView()
        {
            InitializeComponent();
            mOkLabel.Text = Loc.ui_ok;
            mVersionNumber.Text = "v" + CompanionApp.CompanionApp.Get().Version;
        }
        #endregion

        #region IWSServerWaitRootView Interface

        void IWSServerWaitRootView.SetWaitCommandText(string text)
        {
            mWaitCommand = text;
        }

        void IWSServerWaitRootView.ShowConnectState(WSServerWaitRootController.ConnectState state, string message)
        {
            //Default to having everything hidden except the status text
            mOk.Visibility = Visibility.Hidden;
            mCopy.Visibility = Visibility.Hidden;
            mTextbox.Visibility = Visibility.Hidden;
            mConnectionCommand.Visibility = Visibility.Hidden;
            mPleaseEnterText.Visibility = Visibility.Hidden;
            mDownloadLinkBlock.Visibility = Visibility.Hidden;
            StatusText.Visibility = Visibility.Visible;
            //Set text
            StatusText.Text = message;

            //Set controls visibility, based on connection state
            switch (state)
            {
                //Waiting for connection state, show command
                case WSServerWaitRootController.ConnectState.WSServerWait:
                    // In the waiting state the message moves from the status text into the prompt
                    // box above the command, and the status text is hidden.
                    mPleaseEnterText.Text = message;
                    mConnectionCommand.Text = mWaitCommand;
                    mCopy.Visibility = Visibility.Visible;
                    mTextbox.Visibility = Visibility.Visible;
                    mConnectionCommand.Visibility = Visibility.Visible;
                    mPleaseEnterText.Visibility = Visibility.Visible;
                    StatusText.Visibility = Visibility.Hidden;
                    break;
                //Message states, show an "ok" button that will go to waiting
                case WSServerWaitRootController.ConnectState.FailedToConnect:
                case WSServerWaitRootController.ConnectState.MissingClient:
                case WSServerWaitRootController.ConnectState.ClientNotWaitingForConnection:
                case WSServerWaitRootController.ConnectState.FailedToConfigureTports:
                case WSServerWaitRootController.ConnectState.Disconnected:
                    mOk.Visibility = Visibility.Visible;
                    break;
            }
            //Update Download link
            switch(state) {
                // Only these three states get the download link: MissingClient and
                // FailedToConfigureTports show just the message and OK, and any other state shows
                // only the status text.
                case WSServerWaitRootController.ConnectState.FailedToConnect:
                case WSServerWaitRootController.ConnectState.ClientNotWaitingForConnection:
                case WSServerWaitRootController.ConnectState.Disconnected:
                    mDownloadLinkBlock.Visibility = Visibility.Visible;
                    break;
            }
        }

        void IWSServerWaitRootView.RegisterOnExitButton(Func<bool> onShouldExit)
        {
            mShouldExit += onShouldExit;
        }
        #endregion

        #region UI Element Callbacks
        private void OKClick(object sender, RoutedEventArgs e)
        {
            ((IWSServerWaitRootView)this).ShowConnectState(WSServerWaitRootController.ConnectState.WSServerWait, Loc.wait_status_notconnected);
        }

        private void CopyClick(object sender, RoutedEventArgs e)
        {
            // Copies the stored command, even if it has not been displayed yet.
            Clipboard.SetText(mWaitCommand);
        }

        private void ExitClick(object sender, RoutedEventArgs e)
        {
            // Marking the click handled when the callback refuses keeps App's title-bar ExitClick,
            // which checks Handled, from closing the main window.
            if (!mShouldExit())
            {
                e.Handled = true;
            }
        }
        #endregion

        private void DownloadLinkRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link URI through the shell, and marking the event handled stops the page's
            // host from also navigating to it.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}
