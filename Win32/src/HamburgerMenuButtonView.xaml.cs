/*
 * Toggle button that forwards its new checked state to a single callback registered through
 * IHamburgerButtonView.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Win32
{
    /// <summary>
    /// Interaction logic for HamburgerMenuButtonView.xaml
    /// </summary>
    public partial class HamburgerMenuButtonView : UserControl, CompanionApp.IHamburgerButtonView
    {
        public HamburgerMenuButtonView()
        {
            this.InitializeComponent();
        }

        void CompanionApp.IHamburgerButtonView.RegisterOnButtonPress(Action<bool> onButtonPress)
        {
            // Assignment replaces any earlier callback, so only the last registration is called.
            mOnButtonPress = onButtonPress;
        }

        private Action<bool> mOnButtonPress;
        private void mButton_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, and an indeterminate null state is not forwarded.
            if (mButton.IsChecked.HasValue)
                mOnButtonPress(mButton.IsChecked.Value);
        }
    }
}
