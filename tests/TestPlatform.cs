/*
 * Test helpers: the platform that the program's window would hand in (a main thread of its own
 * that runs what is posted to it, a log, and a factory of recording views), a sign-in that the
 * test answers, a local HTTP listener standing for the classroom service, and a wait helper.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CompanionApp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CompanionApp.Tests
{
    public static class TestSetup
    {
        /// <summary>
        /// Points the application data folder at a temporary one before anything reads it, and
        /// every outside address the program knows at this machine; raises the pool's floor.
        /// </summary>
        [ModuleInitializer]
        public static void Init()
        {
            string config = Path.Combine(Path.GetTempPath(), "companion-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(config);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            // The tests block pool threads while they wait; with a pool floor of one thread a
            // core, a two-core machine would hold the program's timers back for a second at a time.
            ThreadPool.SetMinThreads(8, 8);
            SharedConstants.ServiceUrl = "http://127.0.0.1:1";
            SharedConstants.DiscoveryAddress = "127.0.0.1";
            SharedConstants.DiscoveryPort = FreeUdpPort();
        }

        public static int FreeUdpPort()
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            }
        }
    }

    public class TestPlatform : IAppPlatform, IDisposable
    {
        private readonly BlockingCollection<Action> mQueue = new BlockingCollection<Action>();
        private readonly Thread mMainThread;

        public ConcurrentQueue<string> Log { get; } = new ConcurrentQueue<string>();
        public ConcurrentQueue<Exception> Errors { get; } = new ConcurrentQueue<Exception>();
        public FakeViewFactory Factory { get; } = new FakeViewFactory();
        public IRootView CurrentView { get; private set; }
        public bool UriLaunched { get; set; }

        public TestPlatform()
        {
            mMainThread = new Thread(() =>
            {
                foreach (Action action in mQueue.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        Errors.Enqueue(e);
                    }
                }
            }) { IsBackground = true, Name = "Main" };
            mMainThread.Start();
        }

        public void CallOnMainThread(Action dispatch)
        {
            if (!mQueue.IsAddingCompleted)
            {
                try
                {
                    mQueue.Add(dispatch);
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        /// <summary>
        /// Runs the function on the main thread and gives its result.
        /// </summary>
        public T Run<T>(Func<T> function)
        {
            var done = new TaskCompletionSource<T>();
            CallOnMainThread(() =>
            {
                try
                {
                    done.SetResult(function());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task.Wait(TimeSpan.FromSeconds(10)) ? done.Task.Result : throw new TimeoutException();
        }

        public void Run(Action action)
        {
            Run(() => { action(); return true; });
        }

        /// <summary>
        /// Waits until the condition, checked on the main thread, holds.
        /// </summary>
        public void WaitUntil(Func<bool> condition, int seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!Run(condition))
            {
                Assert.True(Errors.IsEmpty, "main thread failed: " + string.Join("\n", Errors));
                Assert.True(DateTime.UtcNow < end, "condition not met in time; log:\n" + string.Join("\n", Log));
                Thread.Sleep(20);
            }
            Assert.True(Errors.IsEmpty, "main thread failed: " + string.Join("\n", Errors));
        }

        public void DebugLog(string message) { Log.Enqueue(message); }
        public void Warning(string message) { Log.Enqueue(message); }
        public IViewFactory GetViewFactory() { return Factory; }
        public void SetView(IRootView newView) { CurrentView = newView; }
        public string GetOSVersion() { return "TestOS 1.0"; }
        public bool isURILaunched() { return UriLaunched; }
        public string GetDocumentsDir() { return Path.GetTempPath(); }
        public HttpMessageHandler GetHttpHandler() { return new HttpClientHandler(); }

        public void AssertMainThread()
        {
            Assert.Equal(mMainThread, Thread.CurrentThread);
        }

        public void Dispose()
        {
            mQueue.CompleteAdding();
        }
    }

    /// <summary>
    /// Answers the directory sign-in as the test says: each login waits for Answer.
    /// </summary>
    public class TestAuthenticator : IADAuthenticator
    {
        public int Logins;
        private ADLoginCallback mPending;

        public void BeginADLogin(ADLoginCallback callback)
        {
            Interlocked.Increment(ref Logins);
            mPending = callback;
        }

        public void RefreshADLogin(ADLoginCallback callback)
        {
            callback("id-token", "access-token", true);
        }

        public bool IsLoginExpired() { return false; }

        public void Answer(bool success)
        {
            mPending(success ? "id-token" : "", success ? "access-token" : "", success);
        }
    }

    /// <summary>
    /// A local HTTP listener standing for the classroom service: it records each request's path
    /// and body and answers with what the test set for that path (404 otherwise).
    /// </summary>
    public class FakeService : IDisposable
    {
        private readonly HttpListener mListener = new HttpListener();
        public ConcurrentDictionary<string, string> Answers { get; } = new ConcurrentDictionary<string, string>();
        public ConcurrentQueue<KeyValuePair<string, string>> Requests { get; } = new ConcurrentQueue<KeyValuePair<string, string>>();
        public string Url { get; }

        public FakeService()
        {
            int port;
            using (var probe = new TcpListener(IPAddress.Loopback, 0))
            {
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://127.0.0.1:" + port;
            mListener.Prefixes.Add(Url + "/");
            mListener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await mListener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string path = context.Request.Url.AbsolutePath;
                Requests.Enqueue(new KeyValuePair<string, string>(path, body));
                if (Answers.TryGetValue(path, out string answer))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            mListener.Close();
        }
    }
}
