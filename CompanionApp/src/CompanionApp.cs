/*
 * Application root that owns the game connection and the stack of screens. Init builds the MCAPI
 * on the platform's logger and main-thread dispatcher, wraps it in one MCAPISubscriber that is
 * shared with MCRequestHandler, and hooks encryption and socket-close handling; every other member
 * assumes Init has run. Only the top screen on the stack is initialised at any time. Encryption is
 * a two-step key exchange: EnableEncryption starts it and sends the public key and salt, and the
 * reply handler either finishes it or closes the link. The static Get/Set pair holds one
 * process-wide instance that the host must assign.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;

namespace CompanionApp
{
    public class CompanionApp
    {
        private Stack<RootViewController> mControllerStack;
        /// <summary>
        /// Assigned by the host through Set; Get returns null until then.
        /// </summary>
        private static CompanionApp mSingleton;
        /// <summary>
        /// Only the most recent EnableEncryption caller is remembered, and it is not cleared after
        /// use.
        /// </summary>
        private Action<bool> mEnableEncryptionCallback;
        private MCAPISubscriber mSubscriber;

        public IAppPlatform Platform { get; private set; }
        public MCAPI API { get; private set; }
        public string Version { get; protected set; }
        public string AppName { get; protected set; }
        public MCRequestHandler Requests { get; protected set; }

        /// <summary>
        /// Built once when the type loads, from the roaming application data folder; DocumentsDir,
        /// by contrast, is only set by Init.
        /// </summary>
        public static readonly string Appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/MinecraftEdu";
        public static string DocumentsDir { get; private set; }

        public CompanionApp(IAppPlatform platform)
        {
            Platform = platform;
        }

        public static CompanionApp Get()
        {
            return mSingleton;
        }

        public static void Set(CompanionApp app)
        {
            mSingleton = app;
        }

        /// <summary>
        /// The subscriber must exist before MCRequestHandler, which is given it. Handlers are
        /// attached with +=, so they stack on the subscriber's no-op defaults.
        /// </summary>
        public virtual void Init()
        {
            API = new MCAPI(Platform.DebugLog, Platform.CallOnMainThread);
            DocumentsDir = Platform.GetDocumentsDir() + "/Minecraft Education Edition";
            mControllerStack = new Stack<RootViewController>();
            mSubscriber = new MCAPISubscriber(API, Platform.DebugLog);

            mSubscriber.OnEnableEncryptionResponse += OnEncryptionEnabled;
            mSubscriber.OnMessageError += OnEncryptionError;
            mSubscriber.OnWebSocketClose += OnWebsocketClose;

            Requests = new MCRequestHandler(mSubscriber);
            // Runs through the platform dispatcher, so the profiler labels the main thread even if
            // Init is called from elsewhere.
            Platform.CallOnMainThread(()=> { Profiler.Singleton().NameThisThread("Main"); });
            // Makes the calling thread's UI culture, used for resource lookup, follow its
            // formatting culture.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.CurrentCulture;
        }

        #region shutdown
        /// <summary>
        /// Pops every screen first. Because PopController re-inits the screen beneath, each lower
        /// screen is briefly initialised again before it is popped in turn. The callback runs last,
        /// after the subscriber has detached from the API.
        /// </summary>
        public virtual void UnInit(Action callback)
        {
            while (mControllerStack.Count != 0)
            {
                PopController();
            }

            API = null;
            mControllerStack = null;

            Requests.UnInit();
            Requests = null;
            mSubscriber.UnInit();
            mSubscriber = null;

            if (callback != null)
            {
                callback();
            }
        }
        #endregion

        #region Controllers
        /// <summary>
        /// The previous top is uninitialised but stays on the stack, so PopController can return to
        /// it.
        /// </summary>
        public void PushController(RootViewController newController)
        {
            if (mControllerStack.Count != 0)
            {
                mControllerStack.Peek().UnInit();
            }

            mControllerStack.Push(newController);
            newController.Init();
        }

        /// <summary>
        /// Does nothing on an empty stack. After removing the top it calls Init on the new top, so
        /// a screen's Init must cope with being called again when the user returns to it.
        /// </summary>
        public void PopController()
        {

            if (mControllerStack.Count != 0)
            {
                mControllerStack.Pop().UnInit();

                if (mControllerStack.Count != 0)
                {
                    mControllerStack.Peek().Init();
                }
            }
        }

        /// <summary>
        /// Unlike PushController, this removes the old top, so a later pop returns to the screen
        /// below it rather than to the replaced one.
        /// </summary>
        public void ReplaceController(RootViewController newController)
        {
            if (mControllerStack.Count != 0)
            {
                mControllerStack.Pop().UnInit();
            }

            mControllerStack.Push(newController);
            newController.Init();
        }
        #endregion

        #region Message Passthrough
        /// <summary>
        /// These go straight to the API, so subscriptions made here are not recorded by the
        /// subscriber and are not undone by its UnInit.
        /// </summary>
        public void Subscribe(MCAPI.TelemetryType telemetryEvent)
        {
            API.Subscribe(telemetryEvent);
        }

        public void UnSubscribe(MCAPI.TelemetryType telemetryEvent)
        {
            API.UnSubscribe(telemetryEvent);
        }

        public void SendMessage<ExpectedResponse>(MCMessage message)
        {
            API.SendMessage<ExpectedResponse>(message);
        }

        public void SendMessage(MCMessage message)
        {
            API.SendMessage(message);
        }

        public void EnableEncryption(Action<bool> onComplete)
        {
            mEnableEncryptionCallback = onComplete;

            String publicKey;
            String salt;
            // BeginKeyExchange produces the public key and salt sent in the request; the same salt
            // is read back from the request object handed to OnEncryptionEnabled.
            API.BeginKeyExchange(out publicKey, out salt);

            MCMessage.Send(new EnableEncryptionRequest(publicKey, salt), MCRequestPriority.High);
        }
        #endregion

        public void AssertMainThread()
        {
            if (!SharedConstants.Production)
            {
                Platform.AssertMainThread();
            }
        }

        public HttpClient CreateHttpClient()
        {
            // Passing true makes disposing the client also dispose the platform handler.
            return new HttpClient(Platform.GetHttpHandler(), true);
        }

        /// <summary>
        /// Completes the exchange from the game's public key and the salt sent earlier. On failure
        /// a close is requested; the waiting caller learns the result either way.
        /// </summary>
        private void OnEncryptionEnabled(EnableEncryptionResponse res, EnableEncryptionRequest req)
        {
            bool Ok = API.CompleteKeyExchange(res.PublicKey, req.Salt);
            if (!Ok)
            {
                MCMessage.Send(new CloseRequest(), MCRequestPriority.High);
            }
            if (mEnableEncryptionCallback != null)
            {
                mEnableEncryptionCallback(Ok);
            }
        }

        /// <summary>
        /// Receives every message error but only reacts to a failed EnableEncryptionRequest,
        /// reporting false to the waiting caller.
        /// </summary>
        private void OnEncryptionError(MCMessage message, MCAPI.MessageError error)
        {
            if (message.GetType() == typeof(EnableEncryptionRequest))
            {
                if (mEnableEncryptionCallback != null)
                {
                    mEnableEncryptionCallback(false);
                }
            }
        }

        /// <summary>
        /// Runs for any closed socket; the endpoint string is not used, and all pending Requests
        /// are cleared.
        /// </summary>
        private void OnWebsocketClose(string endpoint)
        {
            Requests.Clear();
        }
    }
}
