/*
 * Provides the Windows side of the platform services the shared app calls: dispatch onto the WPF
 * UI thread, console logging, HTTP handlers, view creation and display in the main window, an OS
 * version read from the registry, a launch-argument check and the documents folder. The view
 * factory it returns creates pages that come back through SetView to replace the window's content.
 */
using System;
using System.Linq;
using CompanionApp;
using System.Windows;
using System.Windows.Controls;

namespace Win32
{
    class AppPlatformWin32 : IAppPlatform
    {
        private Window mMainWindow;
        public AppPlatformWin32(Window mainWindow)
        {
            mMainWindow = mainWindow;
        }

        private ViewFactoryWin32 mFactory = new ViewFactoryWin32();

        void IAppPlatform.CallOnMainThread(Action dispatch)
        {
            if (Application.Current != null)
            {
                // InvokeAsync queues the action and returns without waiting. When there is no
                // current Application, the action is dropped.
                Application.Current.Dispatcher.InvokeAsync(dispatch);
            }
        }

        void IAppPlatform.AssertMainThread()
        {
            // Compares the managed thread ids of the dispatcher thread and the caller, and throws
            // when they differ.
            if(Application.Current.Dispatcher.Thread.ManagedThreadId != System.Threading.Thread.CurrentThread.ManagedThreadId)
            {
                throw new System.ApplicationException("Supposed to be on main thread.");
            }
        }

        System.Net.Http.HttpMessageHandler IAppPlatform.GetHttpHandler()
        {
            return new System.Net.Http.HttpClientHandler();
        }

        void IAppPlatform.DebugLog(string message)
        {
            Console.WriteLine(message);
        }

        void IAppPlatform.Warning(string message)
        {
            Console.WriteLine(message);
        }

        IViewFactory IAppPlatform.GetViewFactory()
        {
            return mFactory;
        }

        void IAppPlatform.SetView(IRootView newView)
        {
            // Only a Page can become window content, so any other view type sets the content to
            // null.
            mMainWindow.Content = newView as Page;
        }

        string IAppPlatform.GetOSVersion()
        {
            Microsoft.Win32.RegistryKey registryKeyRecord;

            // Opens the registry view that matches the OS bitness, so the native CurrentVersion
            // key is read even from a 32-bit process.
            if (Environment.Is64BitOperatingSystem)
                registryKeyRecord = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            else
                registryKeyRecord = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);

            registryKeyRecord = registryKeyRecord.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");

            const string OSVersionDescriptor = "Microsoft Windows NT ";

            string majorVersion;
            string minorVersion;

            //Build a version OS string in format
            //"version [major].[minor].[build].[buildRevision]"
            string ret;
            // Uses the separate major and minor numbers when both exist and otherwise the
            // CurrentVersion string. If that is missing too, the method returns Unknown.
            if (TryToGetValueString(registryKeyRecord, @"CurrentMajorVersionNumber", out majorVersion)
                && TryToGetValueString(registryKeyRecord, @"CurrentMinorVersionNumber", out minorVersion))
            {
                ret = OSVersionDescriptor + majorVersion + "." + minorVersion;
            }
            else
            {
                string currentVersion;
                if (TryToGetValueString(registryKeyRecord, @"CurrentVersion", out currentVersion))
                {
                    ret = OSVersionDescriptor + currentVersion;
                }
                else
                {
                    return currentVersion;
                }
            }

            string buildLabel;
            if (!TryToGetValueString(registryKeyRecord, @"BuildLabEx", out buildLabel))
            {
                // With no BuildLabEx value, the placeholder Unknown is returned in place of a
                // partial version.
                return buildLabel;
            }

            // Keeps the text before the second dot. For BuildLabEx 1234.5.abc the dots sit at
            // indexes 4 and 6, giving 1234.5, so with major 10 and minor 0 the result is Microsoft
            // Windows NT 10.0.1234.5.
            int dotIndex = buildLabel.IndexOf('.', buildLabel.IndexOf('.') + 1);
            buildLabel = buildLabel.Substring(0, dotIndex);

            return (ret + "." + buildLabel);
        }

        private bool TryToGetValueString(Microsoft.Win32.RegistryKey key, string name, out string result)
        {
            object value = key.GetValue(name);

            if (value == null)
            {
                result = "Unknown";
                return false;
            }

            result = value.ToString();
            return true;
        }

        bool IAppPlatform.isURILaunched()
        {
            var args = Environment.GetCommandLineArgs();
            // Index 0 holds the program path, so this checks that the first real argument contains
            // classroommode.
            return args.Length >= 2 && args[1].Contains("classroommode");
        }

        string IAppPlatform.GetDocumentsDir()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }
    }
}
