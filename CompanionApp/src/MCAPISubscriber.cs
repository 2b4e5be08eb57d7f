/*
 * Sits between the MCAPI connection and the app's screens. It hooks the API's message, error and
 * close events, looks up a handler for each incoming message by the message's runtime class name,
 * and forwards the message to a typed public delegate that screens assign. Replies are delivered
 * together with the request that caused them, while pushed events such as joins or chunk changes
 * arrive with the request dropped. Player-related messages also raise OnPlayersChanged after their
 * own delegate. Telemetry subscriptions made here are remembered, so UnInit can undo them and
 * detach from the API, after which nothing more arrives from it.
 */
using System;
using System.Collections.Generic;
using CompanionApp.MCJson;

namespace CompanionApp
{
    public class MCAPISubscriber
    {
        private Action<string> mLogger;
        private MCAPI mAPI;

        /// <summary>
        /// Reads the API's count directly; nothing is tracked here.
        /// </summary>
        public int PendingRequests
        {
            get { return mAPI.PendingRequests; }
        }

        /// <summary>
        /// Every delegate starts as an empty lambda so the dispatch code can invoke it without a
        /// null check; screens add handlers with += (which combines with the no-op) or replace it
        /// by assignment. Two-argument delegates receive the reply and the request it answers, each
        /// cast with as, so a mismatched type arrives as null rather than throwing.
        /// </summary>
        public Action<ChunkResponse, ChunkRequest> OnChunkResponse { get; set; } = new Action<ChunkResponse, ChunkRequest>((a, b) => { });
        /// <summary>
        /// Event-style delegates take only the message; the request passed along by the API is
        /// ignored for these.
        /// </summary>
        public Action<PlayerTravelled> OnPlayerTravelled { get; set; } = new Action<PlayerTravelled>((a) => { });
        public Action<ChunkChanged> OnChunkChanged { get; set; } = new Action<ChunkChanged>((a) => { });
        public Action<ChunkLoaded> OnChunkLoaded { get; set; } = new Action<ChunkLoaded>((a) => { });
        public Action<ChunkUnloaded> OnChunkUnloaded { get; set; } = new Action<ChunkUnloaded>((a) => { });
        public Action<GameSessionComplete> OnGameSessionComplete { get; set; } = new Action<GameSessionComplete>((a) => { });
        public Action<LoadedChunksResponse, LoadedChunksRequest> OnGetLoadedChunks { get; set; } = new Action<LoadedChunksResponse, LoadedChunksRequest>((a,b) => { });
        public Action<TimeResponse, TimeRequest> OnTimeResponse { get; set; } = new Action<TimeResponse, TimeRequest>((a, b) => { });
        public Action<PlayersResponse, PlayersRequest> OnPlayersResponse { get; set; } = new Action<PlayersResponse, PlayersRequest>((a, b) => { });
        public Action<PlayerQueryResponse, PlayerQueryRequest> OnPlayerQueryResponse { get; set; } = new Action<PlayerQueryResponse, PlayerQueryRequest>((a, b) => { });
        public Action<PlayerJoin> OnPlayerJoin { get; set; } = new Action<PlayerJoin>((x) => { });
        public Action<PlayerLeave> OnPlayerLeave { get; set; } = new Action<PlayerLeave>((x) => { });
        public Action<PlayerMessage> OnPlayerMessage { get; set; } = new Action<PlayerMessage>((x) => { });
        public Action<GetSpawnResponse, GetSpawnRequest> OnGetSpawnResponse { get; set; } = new Action<GetSpawnResponse, GetSpawnRequest>((a, b) => { });
        public Action<GetFixedInvResponse, GetFixedInvRequest> OnGetFixedInvResponse { get; set; } = new Action<GetFixedInvResponse, GetFixedInvRequest>((a, b) => { });
        public Action<GetGameRuleResponse, GetGameRuleRequest> OnGetGameRuleResponse { get; set; } = new Action<GetGameRuleResponse, GetGameRuleRequest>((a, b) => { });
        public Action<ExecuteResponse, ExecuteRequest> OnExecuteResponse { get; set; } = new Action<ExecuteResponse, ExecuteRequest>((a, b) => { });
        public Action<ClientInfoResponse, ClientInfoRequest> OnClientInfoResponse { get; set; } = new Action<ClientInfoResponse, ClientInfoRequest>((a, b) => { });
        public Action<ServerInfoResponse, ServerInfoRequest> OnServerInfoResponse { get; set; } = new Action<ServerInfoResponse, ServerInfoRequest>((a, b) => { });
        public Action<CloseResponse, CloseRequest> OnCloseResponse { get; set; } = new Action<CloseResponse, CloseRequest>((a, b) => { });
        public Action<SetGlobalPauseResponse, SetGlobalPauseRequest> OnSetGlobalPauseResponse { get; set; } = new Action<SetGlobalPauseResponse, SetGlobalPauseRequest>((a, b) => { });
        public Action<GetGlobalPauseResponse, GetGlobalPauseRequest> OnGetGlobalPauseResponse { get; set; } = new Action<GetGlobalPauseResponse, GetGlobalPauseRequest>((a, b) => { });
        public Action<GetImmutableWorldResponse, GetImmutableWorldRequest> OnGetImmutableWorldResponse { get; set; } = new Action<GetImmutableWorldResponse, GetImmutableWorldRequest>((a, b) => { });
        public Action<EnableEncryptionResponse, EnableEncryptionRequest> OnEnableEncryptionResponse { get; set; } = new Action<EnableEncryptionResponse, EnableEncryptionRequest>((a, b) => { });
        public Action<GetAbilityResponse, GetAbilityRequest> OnGetAbilityResponse { get; set; } = new Action<GetAbilityResponse, GetAbilityRequest>((a, b) => { });
        /// <summary>
        /// Raised after the specific delegate for player-list replies, player-query replies, joins
        /// and leaves, so a screen that only refreshes its roster can listen here instead of to
        /// four delegates.
        /// </summary>
        public Action OnPlayersChanged { get; set; } = new Action(() => { });

        /// <summary>
        /// Fires after the typed delegate, but only for messages that found a registered handler.
        /// This and OnMessageError are public fields, not properties.
        /// </summary>
        public Action<MCMessage, MCMessage> OnBaseMessage = new Action<MCMessage, MCMessage>((a, b) => { });
        /// <summary>
        /// Relays the API's per-message error callback; CompanionApp adds its encryption-failure
        /// handler here.
        /// </summary>
        public MCAPI.MCMessageErrorCallback OnMessageError = new MCAPI.MCMessageErrorCallback((request, error) => { });
        public Action<string> OnWebSocketClose { get; set; } = new Action<string>((a) => { });


        /// <summary>
        /// Every telemetry type passed to Subscribe, kept so UnInit can unsubscribe them all;
        /// duplicates are kept too, so subscribing twice leads to two UnSubscribe calls.
        /// </summary>
        private List<MCAPI.TelemetryType> mSubscriptions = new List<MCAPI.TelemetryType>();

        private delegate void CommandCallback(MCMessage res, MCMessage req); 
        /// <summary>
        /// Keyed by Type.Name, the simple class name without namespace, so only messages whose
        /// runtime class name matches a registered name are dispatched; a subclass has a different
        /// name and falls through to the log message.
        /// </summary>
        private Dictionary<string, CommandCallback> mMessageCallbacks = new Dictionary<string, CommandCallback>();

        /// <summary>
        /// Routing starts as soon as the constructor attaches to the API, so messages that arrive
        /// before screens assign their delegates reach only the empty defaults.
        /// </summary>
        public MCAPISubscriber(MCAPI api, Action<string> logger)
        {
            mLogger = logger;
            mAPI = api;

            api.OnMessage += OnMessage;
            api.OnMessageError += OnBaseMessageError;
            // The table is filled once here; RegisterResponse is not called from anywhere else.
            RegisterResponseCallbacks();

            api.OnWebSocketClose += OnWebSocketClosed;
        }

        ~MCAPISubscriber()
        {
        }

        /// <summary>
        /// Records the type before forwarding it so UnInit can undo it; the API call is made even
        /// when the type was already subscribed.
        /// </summary>
        public void Subscribe(MCAPI.TelemetryType telemetryEvent)
        {
            mSubscriptions.Add(telemetryEvent);
            mAPI.Subscribe(telemetryEvent);
        }

        /// <summary>
        /// Unsubscribes each recorded telemetry type, then detaches the three API handlers.
        /// mSubscriptions is not cleared, so a second UnInit repeats the UnSubscribe calls.
        /// </summary>
        public void UnInit()
        {
            foreach(var telemetry in mSubscriptions)
            {
                mAPI.UnSubscribe(telemetry);
            }

            mAPI.OnMessage -= OnMessage;
            mAPI.OnMessageError -= OnBaseMessageError;
            mAPI.OnWebSocketClose -= OnWebSocketClosed;
        }

        private void RegisterResponse(Type type, CommandCallback callback)
        {
            // The indexer is used rather than Add, so a second registration for the same type name
            // overwrites the first instead of throwing.
            mMessageCallbacks[type.Name] = callback;
        }

        /// <summary>
        /// Each lambda casts the generic pair to the concrete types and invokes the matching public
        /// delegate. The delegate property is read at call time, so delegates reassigned after
        /// construction are still used.
        /// </summary>
        private void RegisterResponseCallbacks()
        {

            RegisterResponse(typeof(ChunkResponse), (res, req) =>
            {
                OnChunkResponse(res as ChunkResponse, req as ChunkRequest);
            });
            RegisterResponse(typeof(PlayerTravelled), (res, req) =>
            {
                OnPlayerTravelled(res as PlayerTravelled);
            });
            RegisterResponse(typeof(ChunkChanged), (res, req) =>
            {
                OnChunkChanged(res as ChunkChanged);
            });
            RegisterResponse(typeof(ChunkLoaded), (res, req) =>
            {
                OnChunkLoaded(res as ChunkLoaded);
            });
            RegisterResponse(typeof(ChunkUnloaded), (res, req) =>
            {
                OnChunkUnloaded(res as ChunkUnloaded);
            });
            RegisterResponse(typeof(GameSessionComplete), (res, req) =>
            {
                OnGameSessionComplete(res as GameSessionComplete);
            });
            RegisterResponse(typeof(LoadedChunksResponse), (res, req) =>
            {
                OnGetLoadedChunks(res as LoadedChunksResponse, req as LoadedChunksRequest);
            });
            RegisterResponse(typeof(TimeResponse), (res, req) =>
            {
                OnTimeResponse(res as TimeResponse, req as TimeRequest);
            });
            // Player-list replies and the three player events below also notify OnPlayersChanged,
            // always after the specific delegate, so listeners have already seen the detailed
            // message.
            RegisterResponse(typeof(PlayersResponse), (res, req) =>
            {
                OnPlayersResponse(res as PlayersResponse, req as PlayersRequest);
                OnPlayersChanged();
            });
            RegisterResponse(typeof(PlayerQueryResponse), (res, req) =>
            {
                OnPlayerQueryResponse(res as PlayerQueryResponse, req as PlayerQueryRequest);
                OnPlayersChanged();
            });
            RegisterResponse(typeof(PlayerJoin), (res, req) =>
            {
                OnPlayerJoin(res as PlayerJoin);
                OnPlayersChanged();
            });
            RegisterResponse(typeof(PlayerLeave), (res, req) =>
            {
                OnPlayerLeave(res as PlayerLeave);
                OnPlayersChanged();
            });
            RegisterResponse(typeof(PlayerMessage), (res, req) =>
            {
                OnPlayerMessage(res as PlayerMessage);
            });
            RegisterResponse(typeof(GetSpawnResponse), (res, req) =>
            {
                OnGetSpawnResponse(res as GetSpawnResponse, req as GetSpawnRequest);
            });
            RegisterResponse(typeof(GetFixedInvResponse), (res, req) =>
            {
                OnGetFixedInvResponse(res as GetFixedInvResponse, req as GetFixedInvRequest);
            });
            RegisterResponse(typeof(GetGameRuleResponse), (res, req) =>
            {
                OnGetGameRuleResponse(res as GetGameRuleResponse, req as GetGameRuleRequest);
            });
            RegisterResponse(typeof(ExecuteResponse), (res,req) =>
            {
                OnExecuteResponse(res as ExecuteResponse, req as ExecuteRequest);
            });
            RegisterResponse(typeof(ClientInfoResponse), (res, req) =>
            {
                OnClientInfoResponse(res as ClientInfoResponse, req as ClientInfoRequest);
            });
            RegisterResponse(typeof(ServerInfoResponse), (res, req) =>
            {
                OnServerInfoResponse(res as ServerInfoResponse, req as ServerInfoRequest);
            });
            RegisterResponse(typeof(CloseResponse), (res, req) =>
            {
                OnCloseResponse(res as CloseResponse, req as CloseRequest);
            });
            RegisterResponse(typeof(SetGlobalPauseResponse), (res, req) =>
            {
                OnSetGlobalPauseResponse(res as SetGlobalPauseResponse, req as SetGlobalPauseRequest);
            });
            RegisterResponse(typeof(GetGlobalPauseResponse), (res, req) =>
            {
                OnGetGlobalPauseResponse(res as GetGlobalPauseResponse, req as GetGlobalPauseRequest);
            });
            RegisterResponse(typeof(GetImmutableWorldResponse), (res, req) =>
            {
                OnGetImmutableWorldResponse(res as GetImmutableWorldResponse, req as GetImmutableWorldRequest);
            });
            RegisterResponse(typeof(EnableEncryptionResponse), (res, req) =>
            {
                OnEnableEncryptionResponse(res as EnableEncryptionResponse, req as EnableEncryptionRequest);
            });
            RegisterResponse(typeof(GetAbilityResponse), (res, req) =>
            {
                OnGetAbilityResponse(res as GetAbilityResponse, req as GetAbilityRequest);
            });
        }

        /// <summary>
        /// Dispatch path for every message the API reports. For example, a TimeResponse is found
        /// under the key "TimeResponse", calls OnTimeResponse with the request cast to TimeRequest,
        /// and then OnBaseMessage gets both raw messages. An unknown type is only logged, and
        /// OnBaseMessage is skipped for it.
        /// </summary>
        private void OnMessage(MCMessage response, MCMessage request)
        {
            CommandCallback cb = null;
            mMessageCallbacks.TryGetValue(response.GetType().Name, out cb);
            if(cb == null)
            {
                mLogger("Failed to find callback for message type: " + response.GetType().Name);
                return;
            }

            cb(response, request);
            OnBaseMessage(response, request);
        }

        private void OnBaseMessageError(MCMessage request, MCAPI.MessageError error)
        {
            // Forwards the failed message and its error unchanged to whatever handlers
            // OnMessageError holds at the time of the call.
            OnMessageError(request, error);
        }

        private void OnWebSocketClosed(string closedIp)
        {
            // Passes on the string the API reports for the closed socket; CompanionApp reacts by
            // clearing its pending requests.
            OnWebSocketClose(closedIp);
        }
    }
}
