/*
 * Developer test page that turns each button click into a call to whatever actions a controller
 * registered through ITestRootView. The Register methods append callbacks to one delegate field
 * per button, and the click handlers wired in the XAML invoke those fields. A button therefore
 * does nothing until its callback has been registered.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CompanionApp;
namespace Win32
{
    /// <summary>
    /// Interaction logic for TestRootView.xaml
    /// </summary>
    public partial class TestRootView : Page, ITestRootView
    {
        public TestRootView()
        {
            InitializeComponent();
        }
        #region ITestRoot View
        /// <summary>
        /// Each field starts as an empty lambda, so it is never null and the click handlers can
        /// invoke it without a check even when nothing was registered.
        /// </summary>
        private Action mOnServerList = () => { };
        private Action mOnMap = () => { };
        private Action mOnTest = () => { };
        private Action mOnAuth = () => { };
        private Action mOnPrint = () => { };
        private Action mOnTestTelem = () => { };
        private Action mOnPrintTelem = () => { };
        private Action mOnWait = () => { };
        void ITestRootView.RegisterOnMapButton(Action callback)
        {
            // Using += builds a multicast delegate, so registering twice keeps both callbacks and
            // a click runs them all in registration order.
            mOnMap += callback;
        }
        void ITestRootView.RegisterOnServerListButton(Action callback)
        {
            mOnServerList += callback;
        }
        void ITestRootView.RegisterOnAuthenticationButton(Action callback)
        {
            mOnAuth += callback;
        }
        void ITestRootView.RegisterOnTestCommandsButton(Action callback)
        {
            mOnTest += callback;
        }
        void ITestRootView.RegisterOnPrintOutstanding(Action callback)
        {
            mOnPrint += callback;
        }
        void ITestRootView.RegisterOnPrintOutstandingTelemetry(Action callback)
        {
            mOnPrintTelem += callback;
        }
        void ITestRootView.RegisterOnTestTelemetryButton(Action callback)
        {
            mOnTestTelem += callback;
        }
        void ITestRootView.RegisterOnWSServerWaitButton(Action callback)
        {
            mOnWait += callback;
        }
        #endregion

        #region UI Element Callbacks
        /// <summary>
        /// Click handler of the button labelled Map, which runs the callbacks registered through
        /// RegisterOnMapButton.
        /// </summary>
        private void EnterText(object sender, RoutedEventArgs e)
        {
           
               mOnMap();
            
        }

        private void Test_All_Commands_Click(object sender, RoutedEventArgs e)
        {
            mOnTest();
        }

        private void Print_Outstanding_Requests_Click(object sender, RoutedEventArgs e)
        {
            mOnPrint();
        }

        private void Test_All_Telemetry_Click(object sender, RoutedEventArgs e)
        {
            mOnTestTelem();
        }

        private void Print_Outstanding_Telemetry_Click(object sender, RoutedEventArgs e)
        {
            mOnPrintTelem();
        }

        private void GoToServerListClick(object sender, RoutedEventArgs e)
        {
            mOnServerList();
        }
        /**
        * Navigate to the Authentication tab page
        */
        private void GoToAuthClick(object sender, RoutedEventArgs e)
        {
            mOnAuth();
        }

        private void GoToWSServerWaitClick(object sender, RoutedEventArgs e)
        {
            // Runs the callbacks registered for the Wait For Connection button.
            mOnWait();
        }
        #endregion
    }
}
