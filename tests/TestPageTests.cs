/*
 * Walks every button of the test page. The server list, sign-in, map and wait buttons each push
 * their screen, which is popped again to return to the page. The remaining buttons send the game
 * commands and telemetry subscriptions and print what is still outstanding. With UseAdal off, the
 * app opens on the test page, which Page() finds as the newest such view.
 */
using System.Linq;
using Xunit;

namespace CompanionApp.Tests
{
    public class TestPageTests : AppTest
    {
        [Fact]
        public void EachButtonDoesItsPart()
        {
            SharedConstants.UseAdal = false;
            var authenticator = new TestAuthenticator();
            StartApp(new ClassroomMode(Platform, authenticator));
            FakeTestRootView Page() => Platform.Factory.Last<FakeTestRootView>();

            Platform.Run(() => Page().ServerList());
            Assert.IsType<FakeServerListRootView>(Platform.CurrentView);
            Platform.Run(() => App.PopController());
            Platform.Run(() => Page().Authentication());
            Assert.IsType<FakeAuthenticationView>(Platform.CurrentView);
            // Opening sign-in from the page starts exactly one login.
            Assert.Equal(1, authenticator.Logins);
            Platform.Run(() => App.PopController());
            Platform.Run(() => Page().Map());
            // No game is connected yet, so the map's dashboard has no world name.
            Assert.True(string.IsNullOrEmpty(((FakeDashboardView)Platform.CurrentView).WorldName));
            Platform.Run(() => App.PopController());
            // What the dashboard queued goes out (and fails, unconnected) before a game connects.
            Platform.WaitUntil(() => App.Requests.QueuedRequests == 0);

            Platform.Run(() => Page().Wait());
            Assert.IsType<FakeWaitView>(Platform.CurrentView);
            // The wait screen stays open until a game connects and answers geteduclientinfo with
            // protocol 4, which moves the app on to the dashboard.
            FakeGame game = ConnectGame(g =>
            {
                g.Answers["geteduclientinfo"] = r => new { statusCode = 0, companionProtocolVersion = 4, clientuuid = "host" };
                g.Answers["time query"] = r => new { statusCode = 0, body = "Time is 100" };
            });
            Platform.WaitUntil(() => Platform.CurrentView is FakeDashboardView);
            Platform.Run(() => App.PopController());
            Assert.IsType<FakeTestRootView>(Platform.CurrentView);

            Platform.WaitUntil(() => App.Requests.QueuedRequests == 0);
            // Commands are counted only from here, so earlier dashboard traffic cannot satisfy the
            // check.
            int before = game.Commands.Count;
            var expected = new[] { "say", "tell", "getchunkdata", "getchunks", "time", "listd", "querytarget", "tp", "getspawnpoint",
                "setfixedinvslot", "setfixedinvslots", "getfixedinv", "weather", "op", "deop", "kill", "ability", "gamerule", "immutableworld",
                "list", "geteduclientinfo", "geteduserverinfo", "globalpause" };
            Platform.Run(() => Page().TestCommands());
            // Each expected name must appear as the first space-separated word of some command
            // sent after the count.
            Platform.WaitUntil(() => expected.All(e => game.Commands.Skip(before).Any(c => c.Split(' ')[0] == e)));
            // The reply to the time query must be matched to its TimeRequest and logged.
            Platform.WaitUntil(() => Platform.Log.Contains("Received TimeResponse for TimeRequest"));

            // The queue has drained but replies may still be pending, so only the waiting count is
            // left free.
            Assert.Matches(@"^Requests waiting for an answer: \d+, in the queue: 0$", Platform.Run(() => { Page().PrintOutstanding(); return Platform.Log.Last(); }));

            Platform.Run(() => Page().TestTelemetry());
            // Subscriptions go out as messages with the purpose subscribe; requiring exactly one
            // for MultiplayerRoundEnd shows it was sent only once.
            Platform.WaitUntil(() => game.Received.Count(r => (string)r["header"]["messagePurpose"] == "subscribe" && (string)r["body"]["eventName"] == "MultiplayerRoundEnd") == 1);
            Assert.Equal("Subscribed telemetry: PlayerTravelled, ChunkLoad, ChunkUnLoad, ChunkChange, PlayerJoin, PlayerLeave, PlayerMessage, GameSessionComplete",
                Platform.Run(() => { Page().PrintOutstandingTelemetry(); return Platform.Log.Last(); }));
        }
    }
}
