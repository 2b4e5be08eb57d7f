/*
 * The developer test page, the first screen without sign-in. Its buttons push the dashboard, the
 * server list, the sign-in and the wait screens; send one of each request that the library offers
 * and log what comes back; log how many requests wait for an answer and in the queue; subscribe
 * every telemetry type; and log the types subscribed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CompanionApp
{
    public class TestRootController : RootViewController
    {
        private const string sTestPlayer = "TestPlayer";
        private ITestRootView mView;
        private MCAPISubscriber mSubscriber;
        /// <summary>
        /// Records each type that SubscribeAllTelemetry has subscribed, so the print button can
        /// list them; it is never read back for unsubscribing.
        /// </summary>
        private List<MCAPI.TelemetryType> mTelemetry = new List<MCAPI.TelemetryType>();

        public override void Init()
        {
            CompanionApp app = CompanionApp.Get();
            mView = CreateRootView(RootViewType.TestRootView) as ITestRootView;
            mSubscriber = new MCAPISubscriber(app.API, app.Platform.DebugLog);
            // The request can be null, and then the line is logged without the " for " part.
            mSubscriber.OnBaseMessage += (response, request) =>
                Log("Received " + response.GetType().Name + (request != null ? " for " + request.GetType().Name : ""));
            mSubscriber.OnMessageError += (request, error) => Log("Error for " + request.GetType().Name + ": " + error.ErrorMessage);
            // Empties any types recorded by an earlier Init of this same instance, so the list
            // starts from this session's subscriptions only.
            mTelemetry.Clear();

            // The dashboard is opened with two empty strings here, where the wait screen passes
            // the connected game's host ID.
            mView.RegisterOnMapButton(() => app.PushController(new MapRootController("", "")));
            mView.RegisterOnServerListButton(() => app.PushController(new ServerListRootController()));
            mView.RegisterOnAuthenticationButton(() => app.PushController(new AuthenticationRootController()));
            mView.RegisterOnWSServerWaitButton(() => app.PushController(new WSServerWaitRootController()));
            mView.RegisterOnTestCommandsButton(SendAllRequests);
            mView.RegisterOnPrintOutstanding(() =>
                Log("Requests waiting for an answer: " + app.Requests.PendingRequests + ", in the queue: " + app.Requests.QueuedRequests));
            mView.RegisterOnTestTelemetryButton(SubscribeAllTelemetry);
            mView.RegisterOnPrintOutstandingTelemetry(() =>
                Log("Subscribed telemetry: " + string.Join(", ", mTelemetry)));
        }

        public override void UnInit()
        {
            // Init must have run first, since mSubscriber is only assigned there.
            mSubscriber.UnInit();
            mView = null;
        }

        private static void Log(string message)
        {
            CompanionApp.Get().Platform.DebugLog(message);
        }

        private void SendAllRequests()
        {
            // Every request has fixed arguments: the test player name, the origin chunk, time
            // zero, and a teleport to the top of the world at x and z zero.
            var requests = new MCMessage[]
            {
                new SayRequest("Test"),
                new TellRequest(sTestPlayer, "Test"),
                new ChunkRequest(0, 0),
                new LoadedChunksRequest(),
                new TimeRequest(MCTimeType.Daytime),
                new SetTimeRequest(0),
                new PlayersRequest(),
                new PlayerQueryRequest(),
                new TeleportRequest(null, new BlockPos(0, MCLevelInfo.MaxHeight, 0)),
                new GetSpawnRequest(null),
                new SetFixedInvSlotRequest("stone", 0),
                new SetFixedInvSlotCountRequest(1),
                new GetFixedInvRequest(),
                new SetWeatherRequest(MCWeatherType.Clear, 0),
                new OpRequest(sTestPlayer),
                new DeopRequest(sTestPlayer),
                new KillRequest(sTestPlayer),
                new AbilityRequest(sTestPlayer, MCAbility.MayFly, true),
                new GetAbilityRequest(sTestPlayer),
                new SetGameRuleRequest(MCGameRule.Pvp, true),
                new GetGameRuleRequest(MCGameRule.All),
                new SetImmutableWorldRequest(false),
                new GetImmutableWorldRequest(),
                new ExecuteRequest("list"),
                new ClientInfoRequest(),
                new ServerInfoRequest(),
                new SetGlobalPauseRequest(false),
                new GetGlobalPauseRequest(),
            };
            // Requests are only sent here, not awaited; each answer or error reaches the log
            // through the subscriber handlers set up in Init.
            foreach (MCMessage request in requests)
            {
                MCMessage.Send(request, MCRequestPriority.Medium);
            }
        }

        private void SubscribeAllTelemetry()
        {
            // Every enum value except Invalid is subscribed. Pressing the button again subscribes
            // each type a second time and adds it to mTelemetry again, so the printed list shows
            // it twice.
            foreach (MCAPI.TelemetryType type in Enum.GetValues(typeof(MCAPI.TelemetryType)).Cast<MCAPI.TelemetryType>().Where(t => t != MCAPI.TelemetryType.Invalid))
            {
                mSubscriber.Subscribe(type);
                mTelemetry.Add(type);
            }
        }
    }
}
