/*
 * Manages the game connection: it sends requests keyed by request id, keeps reference-counted
 * event subscriptions, optionally encrypts traffic, and routes what comes back. SendMessage stores
 * an Interpreter under the request id and broadcasts the serialized text; if the broadcast fails,
 * it removes the entry and queues a NotConnected error. Incoming bytes reach PayloadReceived,
 * either from the server's OnReceive or from mMessages, which UpdateMessages drains in a
 * background loop. PayloadReceived decodes and parses each message, and GetInterpreter matches
 * replies to requests. Replies, errors and events are all queued as actions in mMessageCallbacks,
 * which UpdateCallbacks runs in batches on the main thread.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using CompanionApp.MCJson;
using Newtonsoft.Json;

namespace CompanionApp
{
    /// <summary>
    /// All of the core logic for managing the connection and reception of
    /// a connection via the Server, as well as important management via MCAPI's State.
    /// </summary>
    public class MCAPI
    {
        /// <summary>
        /// List of available telemetry types.
        /// </summary>
        public enum TelemetryType
        {
            /// <summary>
            /// Invalid sits last and is what GetTelemetryType returns for any event name missing
            /// from the lookup maps.
            /// </summary>
            PlayerTravelled = 0,
            ChunkLoad,
            ChunkUnLoad,
            ChunkChange,
            PlayerJoin,
            PlayerLeave,
            PlayerMessage,
            GameSessionComplete,

            Invalid
        }

        /// <summary>
        /// Struct containing info about an error
        /// </summary>
        public class MessageError
        {
            /// <summary>
            /// Description of the error code returned by the server.
            /// </summary>
            /// <remarks>
            /// If you are receiving this error consistently with an error code of -2147483641
            /// then you need to enable 'Apply Cheats' in your world under the correct domain.
            /// Normal (BDS): Enable "Apply Cheats" when creating a world.
            /// Edu(in-game): You must open to LAN and enable "Cheats" in the multiplayer menu.
            /// </remarks>
            public const int CheatsDisabled = -2147483641;
            public const int ExecutionFail = -2147352576;
            /// <summary>
            /// Defaults to an empty string rather than null; the constructor always overwrites it.
            /// </summary>
            public string ErrorMessage { get; set; } = "";

            /// <summary>
            /// Builds a new instance on each access, with error code 0.
            /// </summary>
            public static MessageError NotConnected { get { return new MessageError(0, "Not Connected"); } }

            public MessageError(int errorCode, string errorMsg) { ErrorCode = errorCode; ErrorMessage = errorMsg; }
            public int ErrorCode { get; set; }
        }

        public class ClientConnectedEventArgs : EventArgs
        {
            // Store any arbitrary string.
            public string Message;

            public ClientConnectedEventArgs(string s) => Message = s;
        }

        #region Events
        public event EventHandler<ClientConnectedEventArgs> ClientConnected;
        #endregion

        #region Public Methods
        public MCAPI(Action<string> logger, Action<Action> callOnMainThread)
        {
            mServer = new SocketServer();
            // The receive handler is attached before Init, so no payload the server delivers
            // during Init can go unhandled.
            mServer.OnReceive += PayloadReceived;
            // The logger goes straight to the server here. mLogger is only assigned afterwards, so
            // Log must not be called before this constructor returns.
            mServer.Init(mMessages, callOnMainThread, logger);
            mLogger = logger;
            // The telemetry name maps must be filled before any Subscribe call, because Subscribe
            // looks names up in them.
            InitTelemetryTypes();

            mServer.OnStart = connectedIP =>
            {
                ClientConnected?.Invoke(this, new ClientConnectedEventArgs(connectedIP));
            };
            // On close, pending requests and the closed link's unread payloads are dropped without
            // any error callback. Encryption is switched off, so the next connection starts in
            // plain text until keys are exchanged again.
            mServer.OnClose = closedIp =>
            {
                OnWebSocketClose(closedIp);
                mReqIDToInterpreter.Clear();
                mMessages.Clear();
                mEncryption.Disable();
            };

            mCallOnMainThread = callOnMainThread;

            // Both loops are created last, after mCallOnMainThread and the queues they use have
            // been set.
            mUpdateMessages = new BackgroundUpdate(100, UpdateMessages, false);
            mUpdateCallbacks = new BackgroundUpdate(100, UpdateCallbacks, true);
        }

        /// <summary>
        /// The finalizer stops both background loops, then clears the fields so UpdateCallbacks'
        /// null check sees they are gone.
        /// </summary>
        ~MCAPI()
        {
            mUpdateMessages.UnInit();
            mUpdateCallbacks.UnInit();
            mUpdateMessages = mUpdateCallbacks = null;
        }

        /// <summary>
        /// Reference-counted per event name. The first Subscribe(PlayerJoin) raises the count from
        /// 0 to 1 and sends the subscribe message, while a second only raises it to 2 and sends
        /// nothing.
        /// </summary>
        public void Subscribe(TelemetryType telemetryEvent)
        {
            string telemName = GetTelemetryString(telemetryEvent);
            int subscriberCount;
            // A missing key leaves subscriberCount at 0. An unmapped type gives a null name, and
            // TryGetValue throws ArgumentNullException on a null key.
            mSubscribedTelemetry.TryGetValue(telemName, out subscriberCount);
            mSubscribedTelemetry[telemName] = ++subscriberCount;
            if (subscriberCount == 1)
            {
                MCSubscribe request = new MCSubscribe(telemName);
                SendText(request.Serialize());
            }
        }

        /// <summary>
        /// Mirrors Subscribe. From a count of 2, the first call drops it to 1 silently, and the
        /// second drops it to 0 and sends the unsubscribe message.
        /// </summary>
        public void UnSubscribe(TelemetryType telemetryEvent)
        {
            string telemName = GetTelemetryString(telemetryEvent);
            int subscriberCount;
            mSubscribedTelemetry.TryGetValue(telemName, out subscriberCount);
            mSubscribedTelemetry[telemName] = --subscriberCount;
            if (subscriberCount == 0)
            {
                MCUnSubscribe unSub = new MCUnSubscribe(telemName);
                SendText(unSub.Serialize());
            }
            else if (subscriberCount < 0)
            {
                // The negative count is stored and logged, and no message is sent.
                Log("More un-subscribes than subscribes for " + telemName + ", subscribers: " + subscriberCount);
            }
        }

        public void RegisterShouldAccept(SocketServer.ShouldAcceptConnection callback)
        {
            mServer.RegisterShouldAccept(callback);
        }

        public void UnregisterShouldAccept(SocketServer.ShouldAcceptConnection callback)
        {
            mServer.UnregisterShouldAccept(callback);
        }

        /// <summary>
        /// The Interpreter is stored before the text goes out, so a reply that arrives straight
        /// away still finds it. A repeated request id overwrites the earlier entry.
        /// </summary>
        public void SendMessage<ExpectedReturn>(MCMessage message)
        {
            MCRequest mcRequest = message.GetMCRequest();
            // The callback deserializes the reply text as ExpectedReturn and passes the original
            // message along as the request.
            mReqIDToInterpreter[mcRequest.header.requestId] = new Interpreter((string response) => { InterpretPayload<ExpectedReturn>(response, message); }, message);

            SendAndSocketCheck(mcRequest, message);
        }

        public void SendMessage(MCMessage message)
        {
            MCRequest mcRequest = message.GetMCRequest();
            // One-way requests are still registered, with a null callback, so a failing status in
            // their reply can still reach OnMessageError with the original request.
            mReqIDToInterpreter[mcRequest.header.requestId] = new Interpreter(null, message);

            SendAndSocketCheck(mcRequest, message);
        }

        public void CloseWebsocket(string ip)
        {
            mServer.Close(ip);
        }

        /// <summary>
        /// Returns the first IPv4, non-loopback unicast address on an interface that has at least
        /// one gateway. Interfaces are checked in the order the system lists them, and the result
        /// is null if none match.
        /// </summary>
        public string LookupMyIPv4()
        {
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties p = n.GetIPProperties();
                if (p.GatewayAddresses.Count() == 0)
                {
                    continue;
                }

                foreach (IPAddressInformation a in p.UnicastAddresses)
                {
                    // ignore IPV6
                    if (a.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }

                    if (IPAddress.IsLoopback(a.Address))
                    {
                        continue;
                    }

                    return a.Address.ToString();
                }
            }
            return null;
        }

        public string LookupWebsocketEndpoint()
        {
            // If no address is found, the result begins with the colon, because a null string
            // concatenates as empty.
            return LookupMyIPv4() + ":" + WebSocketPort;
        }

        public void BeginKeyExchange(out string publicKey, out string salt)
        {
            // Both halves of the key exchange must run on the main thread; AssertMainThread is
            // called before touching mEncryption.
            CompanionApp.Get().AssertMainThread();
            
            mEncryption.BeginDHExchange(out publicKey, out salt);
        }

        public bool CompleteKeyExchange(string publicKey, string salt)
        {
            CompanionApp.Get().AssertMainThread();

            return mEncryption.CompleteDHExchange(publicKey, salt);
        }
        #endregion

        #region Properties
        private SocketServer mServer;
        /// <summary>
        /// Starts disabled. It is switched on only through the key exchange, and switched off
        /// whenever the socket closes.
        /// </summary>
        private Encryption mEncryption = new Encryption();
        /// <summary>
        /// Maps a request id to its Interpreter. It is concurrent because entries are added by
        /// senders and looked up or removed by whichever thread runs PayloadReceived.
        /// </summary>
        private ConcurrentDictionary<string, Interpreter> mReqIDToInterpreter =
            new ConcurrentDictionary<string, Interpreter>();
        /// <summary>
        /// Subscriber count per wire event name. It is a plain Dictionary with no locking.
        /// </summary>
        private Dictionary<string, int> mSubscribedTelemetry = new Dictionary<string, int>();
        private Dictionary<TelemetryType, string> mTelemToString = new Dictionary<TelemetryType, string>();
        /// <summary>
        /// Reverse of mTelemToString, built from it in InitTelemetryTypes so the two always agree.
        /// </summary>
        private Dictionary<string, TelemetryType> mStringToTelem = new Dictionary<string, TelemetryType>();
        private System.Action<string> mLogger;

        private BackgroundUpdate mUpdateMessages;
        /// <summary>
        /// Raw byte payloads handed to the socket server at Init and drained by UpdateMessages.
        /// </summary>
        private Queue mMessages = Queue.Synchronized(new Queue());

        private BackgroundUpdate mUpdateCallbacks;
        /// <summary>
        /// Actions waiting to run on the main thread: reply callbacks, error callbacks and event
        /// dispatches.
        /// </summary>
        private Queue mMessageCallbacks = Queue.Synchronized(new Queue());
        private Action<Action> mCallOnMainThread;

        public int WebSocketPort { get { return mServer.BoundPort; } }
        /// <summary>
        /// Counts every registered Interpreter, including one-way requests, until a final reply or
        /// a failed send removes it.
        /// </summary>
        public int PendingRequests { get { return mReqIDToInterpreter.Count; } }
        #endregion

        #region Internal Types
        public delegate void MCMessageCallback(MCMessage response, MCMessage request);
        public delegate void MCMessageErrorCallback(MCMessage request, MessageError error);
        /// <summary>
        /// The defaults are empty delegates, so invoking these never needs a null check unless
        /// someone assigns null.
        /// </summary>
        public MCMessageCallback OnMessage { get; set; } = delegate { };
        public MCMessageErrorCallback OnMessageError { get; set; } = delegate { };
        public Action<string> OnWebSocketClose { get; set; } = delegate (string a) { };

        /// <summary>
        /// Pairs the original request with an optional reply parser. CallbackFunc is null for
        /// one-way requests.
        /// </summary>
        private class Interpreter
        {
            public Interpreter(Callback callback, MCMessage message) { CallbackFunc = callback; Request = message; }
            public delegate void Callback(string response);
            public Callback CallbackFunc { get; set; }
            public MCMessage Request { get; set; }
        }
        #endregion

        #region Internal Logic
        /// <summary>
        /// Processes the raw messages the socket server has queued.
        /// </summary>
        private void UpdateMessages()
        {
            using (new ProfileBlock("Process Messages"))
            {
                while (true)
                {
                    // Checking the count and dequeuing happen inside one lock block. The payload
                    // is handled only after the lock is released.
                    byte[] data;
                    lock (mMessages)
                    {
                        if (mMessages.Count == 0)
                            break;
                        data = mMessages.Dequeue() as byte[];
                    }

                    PayloadReceived(data);
                }
            }
        }

        private void UpdateCallbacks()
        {
            // Posts one batch to the main thread rather than running the callbacks on the
            // background loop's thread.
            mCallOnMainThread(() =>
            {
                // The post-decrement lets the values 100 down to 0 pass the check, so at most 101
                // callbacks run per batch. With 150 queued, 101 run and 49 wait for the next pass.
                int handleInOneFrame = 100;
                while (true)
                {
                    lock (mMessageCallbacks)
                    {
                        if (mMessageCallbacks.Count == 0 || handleInOneFrame-- < 0)
                        {
                            break;
                        }

                        Action callback = mMessageCallbacks.Dequeue() as Action;
                        // The callback runs while the lock is held. A callback that queues another
                        // action, as SendAndSocketCheck does on failure, re-enters the same lock
                        // on the same thread, which Monitor allows.
                        callback();
                    }
                }

                // The loop is told the batch is finished only after the batch has run on the main
                // thread.
                mUpdateCallbacks?.UpdateComplete();
            });
        }

        private void SendAndSocketCheck(MCRequest request, MCMessage message)
        {
            // On a failed send, the entry is removed so PendingRequests no longer counts it. The
            // NotConnected error is queued so it arrives later on the main thread, never
            // synchronously to the caller.
            if (!SendText(request.Serialize()))
            {
                // Can't send back to caller synchronously, so invoke the callback with the request
                mReqIDToInterpreter.TryRemove(request.header.requestId, out _);

                Action errorCallback = () =>
                {
                    OnMessageError(message, MessageError.NotConnected);
                };
                mMessageCallbacks.Enqueue(errorCallback);

                return;
            }
        }

        private bool SendText(string text)
        {
            bool sent = false;
            // When encryption is on, the whole serialized text is encrypted before broadcasting.
            // The result is whatever Broadcast reports.
            if (mEncryption.Enabled)
            {
                sent = mServer.Broadcast(mEncryption.Encrypt(text));
            }
            else
            {
                sent = mServer.Broadcast(text);
            }

            return sent;
        }

        private void InitTelemetryTypes()
        {
            // Some wire names differ from the enum names: PlayerTravelled maps to
            // "PlayerTransform", and GameSessionComplete maps to "MultiplayerRoundEnd".
            mTelemToString[TelemetryType.PlayerTravelled] = "PlayerTransform";
            mTelemToString[TelemetryType.ChunkChange] = "ChunkChanged";
            mTelemToString[TelemetryType.ChunkLoad] = "ChunkLoaded";
            mTelemToString[TelemetryType.ChunkUnLoad] = "ChunkUnloaded";
            mTelemToString[TelemetryType.PlayerJoin] = "PlayerJoin";
            mTelemToString[TelemetryType.PlayerLeave] = "PlayerLeave";
            mTelemToString[TelemetryType.PlayerMessage] = "PlayerMessage";
            mTelemToString[TelemetryType.GameSessionComplete] = "MultiplayerRoundEnd";

            foreach (KeyValuePair<TelemetryType, string> kvp in mTelemToString)
            {
                mStringToTelem[kvp.Value] = kvp.Key;
            }
        }

        private string GetTelemetryString(TelemetryType type)
        {
            string outResult;
            // Returns null for any type with no mapping, including Invalid.
            mTelemToString.TryGetValue(type, out outResult);

            return outResult;
        }

        private TelemetryType GetTelemetryType(string name)
        {
            TelemetryType outResult = TelemetryType.Invalid;
            // On a miss, TryGetValue sets outResult to default(TelemetryType), which is
            // PlayerTravelled (0), so Invalid must be assigned again. A null name throws
            // ArgumentNullException.
            if (!mStringToTelem.TryGetValue(name, out outResult))
            {
                outResult = TelemetryType.Invalid;
            }

            return outResult;
        }

        private void Log(string message)
        {
            mLogger(message);
        }

        /// <summary>
        /// Handles parsing a reply from a request message.
        /// </summary>
        private void InterpretPayload<ExpectedType>(string message, MCMessage request)
        {
            // The reply is deserialized as ExpectedType and cast to MCResponse. If the type is not
            // an MCResponse, the result is null, and the reply is only logged, with no error
            // callback.
            MCResponse res = JsonConvert.DeserializeObject<ExpectedType>(message) as MCResponse;
            if (res == null)
            {
                Log("Type cast in InterpretPayload didn't work, likely expected wrong type");
                return;
            }

            OnMessage(res.ToMessage(), request);
        }

        private void CallbackTelemetryEvent<TelemType>(string payload)
        {
            MCResponse res = JsonConvert.DeserializeObject<TelemType>(payload) as MCResponse;
            // Events reach OnMessage with a null request, unlike replies, which carry the request
            // that produced them.
            OnMessage(res.ToMessage(), null);
        }

        /// <summary>
        /// Handles parsing a telemetry event from the server, where it has
        /// set up a listener for a specific event and will 'auto-respond'.
        /// </summary>
        /// <param name="payload">The raw json of the event</param>
        /// <param name="telemName">The name of the telemetry event</param>
        private void InterpretTelemetryPayload(string payload, string telemName)
        {
            // Picks the MCJson event type by wire name; each case pairs one enum value with its
            // JSON type.
            switch (GetTelemetryType(telemName))
            {
                case TelemetryType.PlayerTravelled:
                    CallbackTelemetryEvent<MCPlayerTravelled>(payload);
                    break;
                case TelemetryType.ChunkChange:
                    CallbackTelemetryEvent<MChunkChange>(payload);
                    break;
                case TelemetryType.ChunkLoad:
                    CallbackTelemetryEvent<MCChunkLoad>(payload);
                    break;
                case TelemetryType.ChunkUnLoad:
                    CallbackTelemetryEvent<MCChunkUnload>(payload);
                    break;
                case TelemetryType.PlayerJoin:
                    CallbackTelemetryEvent<MCPlayerJoin>(payload);
                    break;
                case TelemetryType.PlayerLeave:
                    CallbackTelemetryEvent<MCPlayerLeave>(payload);
                    break;
                case TelemetryType.PlayerMessage:
                    CallbackTelemetryEvent<MCPlayerMessage>(payload);
                    break;
                case TelemetryType.GameSessionComplete:
                    CallbackTelemetryEvent<MCGameSessionComplete>(payload);
                    break;
                default:
                    Log("Unhandled telemetry type: " + telemName);
                    break;
            }
        }

        private void PayloadReceived(byte[] rawMessage)
        {
            string message;
            if (mEncryption.Enabled)
            {
                // Once encryption is enabled, every incoming payload is decrypted; otherwise it is
                // read as UTF-8.
                message = mEncryption.Decrypt(rawMessage);
            }
            else
            {
                message = System.Text.Encoding.UTF8.GetString(rawMessage);
            }

            BaseResponse baseResponse;
            try
            {
                // Parses only the shared header and body first; the full typed parse happens
                // later, in the queued callback.
                baseResponse = JsonConvert.DeserializeObject<BaseResponse>(message);
            }
            catch (JsonException)
            {
                // Force close to avoid constant communication.
                MCMessage.Send(new CloseRequest(), MCRequestPriority.High);
                return;
            }

            // GetInterpreter also queues error callbacks itself, and it removes finished entries.
            Interpreter command = GetInterpreter(baseResponse);
            // A command reply needs both a matched Interpreter and the ResponseCommand purpose.
            // Events need no Interpreter at all.
            if (command != null && baseResponse.header.messagePurpose == MCMessagePurpose.ResponseCommand)
            {
                Action callbackCommand = () =>
                {
                    // For one-way requests CallbackFunc is null, so success does nothing.
                    command.CallbackFunc?.Invoke(message);
                };
                mMessageCallbacks.Enqueue(callbackCommand);
            }
            else if (baseResponse.header.messagePurpose == MCMessagePurpose.ResponseEvent)
            {
                // This could be cleaner and use templates, but templates / generics
                // aren't easily accessible because of their static nature.
                Action callbackResponse = () =>
                {
                    // The message text and event name are read when the queued action runs on the
                    // main thread.
                    InterpretTelemetryPayload(message, baseResponse.body.eventName);
                };
                mMessageCallbacks.Enqueue(callbackResponse);
            }
        }

        /// <summary>
        /// Translates the generic message payload in to a struct that has meaning
        /// I generate the reqId when sending the original message, it should match Minecraft's response
        /// if it is a response, or the executed command if it is an event.
        /// </summary>
        private Interpreter GetInterpreter(BaseResponse res)
        {
            Interpreter found = null;
            string commandName = "Unknown";
            // The id lookup only serves naming the request in logs at this point; removing the
            // entry comes later.
            if (res.header != null && mReqIDToInterpreter.TryGetValue(res.header.requestId, out found))
            {
                commandName = found.Request.GetType().Name;
            }

            if (res.body == null)
            {
                Log("Payload with no body received from request: " + commandName);
                return null;
            }

            // For this status, null is returned before the entry is removed. The request stays
            // registered, and a later reply with the same id can still match it.
            if (res.body.statusCode == 131075)
            {
                return null;
            }

            // Any other reply with a body is final, so the entry is removed here whether it
            // succeeded or failed.
            if (found != null)
            {
                mReqIDToInterpreter.TryRemove(res.header.requestId, out _);
            }

            // A non-zero status is logged. If the request was known, OnMessageError is queued with
            // the status code and message, and no success callback follows.
            if (res.body.statusCode != 0)
            {
                // Valid Response, failed request
                Log("Command Response Error: " + res.body.statusMessage + " from request: " + commandName);
                if (found != null)
                {
                    Action errorCallback = () =>
                    {
                        OnMessageError(found.Request, new MessageError(res.body.statusCode, res.body.statusMessage));
                    };
                    mMessageCallbacks.Enqueue(errorCallback);
                }
                return null;
            }
            else if (res.header.messagePurpose == MCMessagePurpose.ResponseError)
            {
                return null;
            }

            // Used with above callbacks.
            return found;
        }
        #endregion
    }
}
