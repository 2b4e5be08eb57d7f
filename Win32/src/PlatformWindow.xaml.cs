/*
 * Main window that creates the ClassroomMode app, installs it as the global instance when it is
 * built, and delays its own closing until that app has shut down.
 */
using CompanionApp;
using System;
using System.ComponentModel;
using System.Windows;

namespace Win32
{
    /// <summary>
    /// Interaction logic for PlatformWindow.xaml
    /// </summary>
    public partial class PlatformWindow : Window
    {
        public PlatformWindow()
        {
            InitializeComponent();
            CompanionApp.ClassroomMode mode = new CompanionApp.ClassroomMode(new AppPlatformWin32(this), new ADAuthenticator());
            // Views built by ViewFactoryWin32 reach the platform through CompanionApp.Get(), so
            // the global app must be set before Init or anything else creates a view.
            CompanionApp.CompanionApp.Set(mode);
            mOnStateChanged = (Application.Current as App).OnWindowStateChange;
            mode.Init();
        }
        private Action<EventArgs> mOnStateChanged = (b) => { };
        protected override void OnStateChanged(EventArgs e)
        {
            mOnStateChanged(e);
            base.OnStateChanged(e);
        }

        private bool mClosing = false;
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!mClosing)
            {
                // The first close request is cancelled and the window minimized while UnInit runs.
                // Its callback sets mClosing and calls Close again, which then passes through.
                e.Cancel = true;
                Application.Current.MainWindow.WindowState = WindowState.Minimized;
                CompanionApp.CompanionApp.Get().UnInit(() =>
                {
                    //Clear old CompanionApp
                    CompanionApp.CompanionApp.Set(null);
                    mClosing = true;
                    // Close is sent through the dispatcher so that it runs on the UI thread,
                    // whichever thread UnInit uses for its callback.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Close();
                    });
                });
            }
            base.OnClosing(e);
        }
    }
}
