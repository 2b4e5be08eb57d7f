/*
 * The button that opens the add-server menu; clicks go to the registered callbacks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CompanionApp;

namespace Win32
{
    public partial class AddServerButtonView : UserControl, IAddServerButtonView
    {
        /// <summary>
        /// Starts as a no-op so a click before any registration does nothing; each registration
        /// adds to this multicast delegate, and all callbacks run in order of registration.
        /// </summary>
        private Action mOnClick = () => { };

        public AddServerButtonView()
        {
            InitializeComponent();
            mLabel.Text = CompanionApp.Properties.Loc.serverlist_addserver;
        }

        void IAddServerButtonView.RegisterOnClick(Action callback)
        {
            mOnClick += callback;
        }

        private void AddServerClick(object sender, RoutedEventArgs e)
        {
            mOnClick();
        }
    }
}
