/*
 * Drives the classroom-mode server list against fake games that answer UDP pings and connect
 * requests, and against a fake HTTP service. It checks saved and LAN rows, the add and remove menu
 * with its validation flags, and the connect path with its progress statuses. Each test starts
 * from the constructor's state: no saved-server file, the service URL pointed at the fake, and a
 * fixed /userguid answer. StartServerList boots the app and installs a server list controller;
 * tests then read and drive its views only inside Platform.Run or WaitUntil, so that work happens
 * on the main thread. ConnectWhenAsked plays the game's side of a connect: it waits for the UDP
 * connect request, then opens a WebSocket to the port that request names.
 */
using System.IO;
using System.Linq;
using System.Threading;
using CompanionApp.Properties;
using Newtonsoft.Json.Linq;
using Xunit;
using ConnectStatus = CompanionApp.ServerFinder.ConnectStatus;
using Flags = CompanionApp.ServerListController.ServerAddStatusFlags;

namespace CompanionApp.Tests
{
    public class ServerListTests : AppTest
    {
        /// <summary>
        /// The saved-server list lives in the app data folder. The constructor deletes it and
        /// SaveServer overwrites it, so each test starts with either no saved servers or exactly
        /// one.
        /// </summary>
        private static string SavedFile { get { return CompanionApp.Appdata + "/externalservers.json"; } }
        private readonly FakeService mService = new FakeService();

        public ServerListTests()
        {
            // Creating the folder first lets File.Delete run without a missing-directory error.
            // Deleting a file that does not exist is not an error.
            Directory.CreateDirectory(CompanionApp.Appdata);
            File.Delete(SavedFile);
            Disposables.Add(mService);
            SharedConstants.ServiceUrl = mService.Url;
            // The whole /userguid JSON text reaches the game unchanged; the connect test expects
            // it verbatim as the request's roleGuid.
            mService.Answers["/userguid"] = "{\"roleGuid\":\"guid-1\"}";
        }

        /// <summary>
        /// With connectToLocalGame true, the list starts a connect by itself. The refused-request
        /// test sees this as two progress entries without any Select.
        /// </summary>
        private FakeServerListRootView StartServerList(bool connectToLocalGame = false)
        {
            ClassroomMode app = StartApp(new ClassroomMode(Platform, new TestAuthenticator()));
            Platform.Run(() => app.ReplaceController(new ServerListRootController(connectToLocalGame)));
            // Last returns the newest view of that type, which here is the root made by the
            // controller just installed.
            return Platform.Factory.Last<FakeServerListRootView>();
        }

        private static void SaveServer(string name, string host, int port)
        {
            File.WriteAllText(SavedFile, "[{\"ServerName\":\"" + name + "\",\"Hostname\":\"" + host + "\",\"Port\":" + port + "}]");
        }

        private FakeGameUdp GameUdp(string address, int port = 0)
        {
            // With port 0 the fake chooses its own port, which tests read back from Port. Tests
            // give DiscoveryPort to the game meant to appear as a LAN row.
            var game = new FakeGameUdp(address, port);
            Disposables.Add(game);
            return game;
        }

        /// <summary>
        /// Connects the game's WebSocket side to the endpoint its connect request names.
        /// </summary>
        private FakeGame ConnectWhenAsked(FakeGameUdp udp, string address, int clientProtocol = 4, int serverProtocol = 4)
        {
            // Polls up to 500 times at 20 ms, about ten seconds, for the app's connect request. If
            // none comes, the TryPeek assert fails.
            for (int i = 0; i < 500 && udp.ConnectRequests.IsEmpty; i++)
            {
                Thread.Sleep(20);
            }
            // TryPeek leaves the request queued, so a caller can still inspect it, as the connect
            // test does with Single.
            Assert.True(udp.ConnectRequests.TryPeek(out JObject request));
            int port = int.Parse(((string)request["endpoint"]).Split(':').Last());
            // The callback sets the replies: geteduclientinfo reports clientProtocol and
            // geteduserverinfo reports serverProtocol, both 4 unless a test passes others.
            FakeGame game = FakeGame.Connect(port, address, g =>
            {
                g.Answers["geteduclientinfo"] = r => new { statusCode = 0, companionProtocolVersion = clientProtocol, clientuuid = "host-1" };
                g.Answers["geteduserverinfo"] = r => new { statusCode = 0, companionProtocolVersion = serverProtocol };
            });
            Disposables.Add(game);
            return game;
        }

        [Fact]
        public void SavedServersShowTheirStatusAndLanServersComeAndGo()
        {
            // The saved game sits on a port of its own and can only be reached through its saved
            // row. The LAN game uses the discovery port at a different loopback address, so each
            // list fills from one source.
            FakeGameUdp saved = GameUdp("127.0.0.2");
            FakeGameUdp lan = GameUdp("127.0.0.1", SharedConstants.DiscoveryPort);
            saved.WorldName = "Saved World";
            lan.WorldName = "Lan World";
            SaveServer("Saved", "127.0.0.2", saved.Port);
            FakeServerListView list = StartServerList().List;

            // The test sets no player count, capacity or version on the saved game, so 1, 30 and
            // 1.14 come from the fake itself.
            Platform.WaitUntil(() => list.External.TryGetValue("127.0.0.2", out var s) && s.Active && s.NetworkName == "Saved World");
            Assert.Equal(1, list.External["127.0.0.2"].Players);
            Assert.Equal(30, list.External["127.0.0.2"].MaxPlayers);
            Assert.Equal("1.14", list.External["127.0.0.2"].AppVersion);
            Platform.WaitUntil(() => list.Lan.TryGetValue("127.0.0.1", out var s) && s.Name == "Lan World");
            Assert.Single(list.Lan);

            // Changing the player count after discovery checks that LAN rows update in place
            // rather than keeping their first values.
            lan.Players = 5;
            Platform.WaitUntil(() => list.Lan["127.0.0.1"].Players == 5);

            // Once both games stop answering, the saved row stays but turns inactive, while the
            // LAN row is dropped. The LAN wait allows 20 seconds instead of the default 10.
            lan.AnswerPings = false;
            saved.AnswerPings = false;
            Platform.WaitUntil(() => !list.External["127.0.0.2"].Active);
            Platform.WaitUntil(() => list.Lan.Count == 0, 20);
        }

        [Fact]
        public void LanServerThatIsSavedKeepsItsSavedRow()
        {
            FakeGameUdp game = GameUdp("127.0.0.1", SharedConstants.DiscoveryPort);
            FakeServerListRootView root = StartServerList();
            Platform.WaitUntil(() => root.List.Lan.ContainsKey("127.0.0.1"));

            // Adding a host already listed under LAN succeeds with no flags and moves it from the
            // LAN rows to the saved ones.
            Assert.Equal(Flags.None, Platform.Run(() => root.Menu.Add("Mine", "127.0.0.1", SharedConstants.DiscoveryPort.ToString()).Flags));
            Assert.Empty(root.List.Lan);
            Platform.WaitUntil(() => root.List.External["127.0.0.1"].Active);

            game.AnswerPings = false;
            Platform.WaitUntil(() => !root.List.External["127.0.0.1"].Active);
            // After ten more seconds of silence, the saved row must still be present and the host
            // must not return as a LAN row.
            Thread.Sleep(10000);
            Platform.WaitUntil(() => root.List.External.ContainsKey("127.0.0.1") && root.List.Lan.Count == 0);
        }

        [Fact]
        public void AddChecksAndSavesAServerAndRemoveDeletesIt()
        {
            FakeServerListRootView root = StartServerList();
            // The add button opens the menu, and a successful Add hides it again.
            Platform.Run(() => root.Button.Click());
            Assert.True(root.Menu.Visible);

            // Each field fails on its own: an empty name, text that is not an IP address, and
            // 70000, which is above the largest port 65535. All three flags are therefore set
            // together, and the shared invalid-input message is shown.
            var invalid = Platform.Run(() => root.Menu.Add("", "not-an-ip", "70000"));
            Assert.Equal(Flags.InvalidName | Flags.InvalidAddress | Flags.InvalidPort, invalid.Flags);
            Assert.Equal(Loc.serverlist_invalidinput, root.Menu.StatusMessage);

            Assert.Equal(Flags.None, Platform.Run(() => root.Menu.Add("Lab", "127.0.0.3", "19133").Flags));
            Assert.False(root.Menu.Visible);
            Assert.Equal("Lab", root.List.External["127.0.0.3"].Server.ServerName);

            // A host that is already saved is refused as AlreadyAdded, even with a different name
            // and port. The first entry is kept, as the reopened list's port 19133 shows.
            var again = Platform.Run(() => root.Menu.Add("Other", "127.0.0.3", "19132"));
            Assert.Equal(Flags.AlreadyAdded, again.Flags);
            Assert.Equal(Loc.serverlist_alreadyadded, again.Message);

            // Replacing the controller rebuilds the list from the file, which proves the add was
            // persisted along with its port.
            Platform.Run(() => CompanionApp.Get().ReplaceController(new ServerListRootController()));
            FakeServerListRootView reopened = Platform.Factory.Last<FakeServerListRootView>();
            Assert.Equal(19133, reopened.List.External["127.0.0.3"].Server.Port);

            Platform.Run(() => reopened.List.ClickRemove("127.0.0.3"));
            // Removing the only row leaves the file holding an empty JSON array.
            Assert.Equal("[]", JArray.Parse(File.ReadAllText(SavedFile)).ToString(Newtonsoft.Json.Formatting.None));
            // The removed row's host can be added again.
            Assert.Equal(Flags.None, Platform.Run(() => reopened.Menu.Add("Lab", "127.0.0.3", "19133").Flags));
            Assert.True(reopened.List.External.ContainsKey("127.0.0.3"));
        }

        [Fact]
        public void ConnectingToAListedServerOpensTheDashboard()
        {
            FakeGameUdp udp = GameUdp("127.0.0.2");
            SaveServer("Saved", "127.0.0.2", udp.Port);
            FakeServerListRootView root = StartServerList();

            // Selecting a saved row sends a UDP connect request naming the app's WebSocket
            // endpoint, which the game then connects back to.
            Platform.Run(() => root.List.Select("127.0.0.2"));
            FakeGame game = ConnectWhenAsked(udp, "127.0.0.2");
            Platform.WaitUntil(() => Platform.CurrentView is FakeDashboardView);

            JObject request = udp.ConnectRequests.Single();
            Assert.Equal("connect", (string)request["request"]);
            Assert.EndsWith(":" + App.API.WebSocketPort, (string)request["endpoint"]);
            Assert.Equal("{\"roleGuid\":\"guid-1\"}", (string)request["roleGuid"]);
            Assert.True(game.Encrypted);
            // Progress records every status in order, so exactly Connecting and then Connected
            // means nothing else was reported between them.
            Assert.Equal(new[] { ConnectStatus.Connecting, ConnectStatus.Connected }, root.List.Progress.Select(p => p.Key));
            Assert.Equal(Loc.serverlist_status_connected, root.List.Progress.Last().Value);
            // The game sets no world name, so "Saved" comes from the saved row's name.
            Assert.Equal("Saved", ((FakeDashboardView)Platform.CurrentView).WorldName);
        }

        [Fact]
        public void OutOfDateSidesAreReported()
        {
            FakeGameUdp udp = GameUdp("127.0.0.2");
            SaveServer("Saved", "127.0.0.2", udp.Port);
            FakeServerListRootView root = StartServerList();

            // Each case pairs the game's client and server protocol versions with the expected
            // status. Client 3 or server 3 blames the game, and both show the same text; client 5
            // blames this app.
            var cases = new[]
            {
                (client: 3, server: 4, status: ConnectStatus.ClientOutOfDate, text: Loc.serverlist_status_minecraftoutofdate),
                (client: 4, server: 3, status: ConnectStatus.ServerOutOfDate, text: Loc.serverlist_status_minecraftoutofdate),
                (client: 5, server: 4, status: ConnectStatus.AppOutOfDate, text: Loc.serverlist_status_thisoutofdate),
            };
            foreach (var c in cases)
            {
                // Clearing earlier requests makes ConnectWhenAsked wait for this round's request
                // instead of reading the previous one.
                while (udp.ConnectRequests.TryDequeue(out _)) { }
                int shown = Platform.Run(() => root.List.Progress.Count);
                Platform.Run(() => root.List.Select("127.0.0.2"));
                FakeGame game = ConnectWhenAsked(udp, "127.0.0.2", c.client, c.server);
                // Each attempt adds two entries, Connecting and the failure, counted from what was
                // shown before the attempt.
                Platform.WaitUntil(() => root.List.Progress.Count == shown + 2);
                Assert.Equal(c.status, root.List.Progress.Last().Key);
                Assert.Equal(c.text, root.List.Progress.Last().Value);
                // The socket server restarts on a new port after the close; the next request
                // names that port once it listens.
                int started = Platform.Run(() => Platform.Log.Count(l => l.StartsWith("Socket server started")));
                game.Close();
                Platform.WaitUntil(() => Platform.Log.Count(l => l.StartsWith("Socket server started")) > started);
            }
            // A failed version check never leaves the server list.
            Assert.IsType<FakeServerListRootView>(Platform.CurrentView);
        }

        [Fact]
        public void RefusedOrUnansweredRequestsAndAGameThatNeverConnectsAreReported()
        {
            FakeGameUdp udp = GameUdp("127.0.0.1", 19132);
            // With Accept false the fake refuses connect requests. connectToLocalGame makes the
            // list try this local game straight away.
            udp.Accept = false;
            FakeServerListRootView root = StartServerList(connectToLocalGame: true);
            Platform.WaitUntil(() => root.List.Progress.Count == 2);
            Assert.Equal(ConnectStatus.Rejected, root.List.Progress.Last().Key);
            Assert.Equal(Loc.serverlist_status_rejected, root.List.Progress.Last().Value);

            // Saving the same host gives the reopened list a row that Select can target.
            SaveServer("Saved", "127.0.0.1", 19132);
            Platform.Run(() => CompanionApp.Get().ReplaceController(new ServerListRootController()));
            root = Platform.Factory.Last<FakeServerListRootView>();
            // With Accept null the request is left unanswered, so the attempt ends in TimeOut
            // within 15 seconds.
            udp.Accept = null;
            Platform.Run(() => root.List.Select("127.0.0.1"));
            Platform.WaitUntil(() => root.List.Progress.Count == 2, 15);
            Assert.Equal(ConnectStatus.TimeOut, root.List.Progress.Last().Key);

            // With Accept true the request is accepted, but nothing connects back because
            // ConnectWhenAsked is never called. The attempt still times out, adding entries three
            // and four within the longer 40-second allowance.
            udp.Accept = true;
            Platform.Run(() => root.List.Select("127.0.0.1"));
            Platform.WaitUntil(() => root.List.Progress.Count == 4, 40);
            Assert.Equal(ConnectStatus.TimeOut, root.List.Progress.Last().Key);
            Assert.Equal(Loc.serverlist_status_timeout, root.List.Progress.Last().Value);
        }
    }
}
