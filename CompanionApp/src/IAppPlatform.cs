/*
 * Covers what differs between host platforms: main-thread dispatch and checks, logging, view
 * creation and display, OS facts, the documents folder, and the HTTP handler. Work meant for the
 * main thread goes through CallOnMainThread, and AssertMainThread checks that the caller is on it.
 */
using System.Net.Http;

namespace CompanionApp
{
    public interface IAppPlatform
    {
        void CallOnMainThread(System.Action dispatch);

        void DebugLog(string message);

        void Warning(string message);

        IViewFactory GetViewFactory();

        /// <summary>
        /// Takes a root view, such as one built by GetViewFactory().CreateView.
        /// </summary>
        void SetView(IRootView newView);

        string GetOSVersion();

        void AssertMainThread();

        bool isURILaunched();

        // Returns the OS's documents directory
        string GetDocumentsDir();

        /// <summary>
        /// Returns the native http client handler for the specific platform
        /// </summary>
        /// <returns>Returns an HttpMessageHandler specific to the platform that we are running on</returns>
        HttpMessageHandler GetHttpHandler();
    }
}
