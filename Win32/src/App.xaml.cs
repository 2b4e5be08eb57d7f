/*
 * Holds the title-bar behaviour every page shares: styles in App.xaml attach these handlers to
 * each page's title bar and window buttons, so they all act on the current main window.
 * PlatformWindow forwards window state changes here so the maximize and restore-down buttons can
 * trade places.
 */
using Win32;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Win32 {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {
        private void OnStartup(object sender, StartupEventArgs args) {
        }

        public void OnWindowStateChange(EventArgs e)
        {
            UpdateButtons();
        }

        private void OnMouseDown(object sender, RoutedEventArgs e)
        {
            // DragMove works only while the left button is down, so presses of other mouse buttons
            // are ignored.
            if(Mouse.LeftButton == MouseButtonState.Pressed)
            {
                Application.Current.MainWindow.DragMove();
            }
        }

        private void ExitClick(object sender, RoutedEventArgs e)
        {
            // A page's own exit handler can mark the click handled to keep the window open.
            if(!e.Handled)
            {
                // Close goes through PlatformWindow.OnClosing, which holds off the real close
                // until the app has shut down.
                Application.Current.MainWindow.Close();
            }
        }

        private void MinimizeClick(object sender, RoutedEventArgs e)
        {
            if (!e.Handled)
            {
                Application.Current.MainWindow.WindowState = WindowState.Minimized;
            }
        }

        private void MaximizeClick(object sender, RoutedEventArgs e)
        {
            // Both the maximize and restore-down buttons use this handler, which toggles between
            // Maximized and Normal.
            if(Application.Current.MainWindow.WindowState == WindowState.Maximized)
            {
                Application.Current.MainWindow.WindowState = WindowState.Normal;
            }
            else
            {
                Application.Current.MainWindow.WindowState = WindowState.Maximized;
            }
        }

        private void UpdateButtons()
        {
            Window mainWindow = Application.Current.MainWindow;
            if(mainWindow != null)
            {
                Page content = mainWindow.Content as Page;
                if(content != null)
                {
                    // The buttons are looked up by name in the current page. Content that is not a
                    // Page, or a page missing either button, is skipped.
                    var maximize = content.FindName("MaximizeButton") as Button;
                    var restoreDown = content.FindName("RestoreDownButton") as Button;
                    if(maximize != null && restoreDown != null)
                    {
                        if(Application.Current.MainWindow.WindowState == WindowState.Maximized)
                        {
                            maximize.Visibility = Visibility.Collapsed;
                            restoreDown.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            maximize.Visibility = Visibility.Visible;
                            restoreDown.Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }
        }
    }
}
