/*
 * Sign-in page that shows a status message and a login button. It forwards button clicks to
 * callbacks registered through IAuthenticationRootView. ShowStatus hides the button while a login
 * is pending or already validated.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

using CompanionApp;
using CompanionApp.Properties;

namespace Win32
{
    /// <summary>
    /// Interaction logic for AuthenticationRootView.xaml
    /// </summary>
    public partial class AuthenticationRootView : Page, IAuthenticationRootView
    {
        public AuthenticationRootView()
        {
            this.InitializeComponent();

            mLoginLabel.Text = Loc.ad_loginagain;
        }

        void IAuthenticationRootView.RegisterLoginButton(Action callback)
        {
            // Callbacks are combined, so registering twice runs both on each click.
            mOnLoginButton += callback;
        }

        void IAuthenticationRootView.ShowStatus(CompanionApp.AuthenticationViewController.LoginStatus status, string message)
        {
            var isLoginButtonVisible = true;

            if (status == CompanionApp.AuthenticationViewController.LoginStatus.PendingLogin ||
                status == CompanionApp.AuthenticationViewController.LoginStatus.Validated)
            {
                // Pending and Validated we don't show the Login button
                isLoginButtonVisible = false;
            }

            StatusText.Text = message;
            // Hidden keeps the button's layout space, so the status text does not shift when the
            // button toggles.
            LoginButton.Visibility = isLoginButtonVisible ? Visibility.Visible : Visibility.Hidden;
        }

        private void LoginButtonClick(object sender, RoutedEventArgs e)
        {
            mOnLoginButton();
        }

        /// <summary>
        /// Starts as an empty delegate, so a click before any registration does nothing instead of
        /// hitting a null delegate.
        /// </summary>
        private Action mOnLoginButton = () => {};
    }
}
