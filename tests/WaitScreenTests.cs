/*
 * Tests the screen that waits for a game to connect to the app's WebSocket server. The constructor
 * signs in as a teacher of tenant-1 through the fake service and opens the wait screen from the
 * server list. Each test then connects a FakeGame whose geteduclientinfo answer carries a chosen
 * protocol and tenant. It checks whether the app opens the dashboard, refuses with a status text,
 * or shows a fresh connect command after a close.
 */
using System.Linq;
using CompanionApp.Properties;
using Xunit;
using ConnectState = CompanionApp.WSServerWaitRootController.ConnectState;

namespace CompanionApp.Tests
{
    public class WaitScreenTests : AppTest
    {
        private readonly TestAuthenticator mAuthenticator = new TestAuthenticator();
        private FakeWaitView mView;

        /// <summary>
        /// Signs in as a teacher of tenant-1 and presses the server list's wait button.
        /// </summary>
        public WaitScreenTests()
        {
            var service = new FakeService();
            Disposables.Add(service);
            service.Answers["/signin"] = "{\"role\":\"Teacher\",\"tenantId\":\"tenant-1\"}";
            SharedConstants.ServiceUrl = service.Url;
            StartApp(new ClassroomMode(Platform, mAuthenticator));
            mAuthenticator.Answer(true);
            Platform.WaitUntil(() => Platform.CurrentView is FakeServerListRootView);
            Platform.Run(() => Platform.Factory.Last<FakeServerListRootView>().WaitForConnection());
            mView = Platform.Factory.Last<FakeWaitView>();
        }

        private FakeGame ConnectGame(int protocol, string tenantId)
        {
            // The anonymous object takes its tenantId property name from the parameter, so the
            // game reports the tenant under that key.
            return ConnectGame(game => game.Answers["geteduclientinfo"] = r => new { statusCode = 0, companionProtocolVersion = protocol, tenantId, clientuuid = "host-7" });
        }

        [Fact]
        public void GameThatConnectsOpensTheDashboard()
        {
            Assert.Same(mView, Platform.CurrentView);
            // The screen shows /connect followed by the endpoint the API currently reports.
            Assert.Equal("/connect " + App.API.LookupWebsocketEndpoint(), mView.Command);
            Assert.Equal(ConnectState.WSServerWait, mView.LastState);

            FakeGame game = ConnectGame(ClassroomMode.RequiredCompanionProtocol, "tenant-1");
            Platform.WaitUntil(() => Platform.CurrentView is FakeDashboardView);
            Assert.True(game.Encrypted);
            Assert.Contains("geteduclientinfo", game.Commands);
        }

        [Fact]
        public void WrongProtocolsAndTenantsAreRefusedAndACloseShowsAFreshCommand()
        {
            // Protocol 3 asks for a game update, 5 asks for an app update, and another tenant is
            // refused on tenancy. All three end in FailedToConnect.
            var cases = new[]
            {
                (protocol: 3, tenant: "tenant-1", text: Loc.wait_status_updateminecraft),
                (protocol: 5, tenant: "tenant-1", text: Loc.wait_status_updatethis),
                (protocol: 4, tenant: "tenant-2", text: Loc.wait_status_tenancymismatch),
            };
            foreach (var c in cases)
            {
                string command = Platform.Run(() => mView.Command);
                FakeGame game = ConnectGame(c.protocol, c.tenant);
                Platform.WaitUntil(() => mView.States.Last().Value == c.text);
                Assert.Equal(ConnectState.FailedToConnect, mView.LastState);

                // After the close, the screen shows Disconnected and a command that differs from
                // the one before, still built from the endpoint the API reports.
                game.Close();
                Platform.WaitUntil(() => mView.LastState == ConnectState.Disconnected && mView.Command != command);
                Assert.Equal(Loc.error_disconnnected, mView.States.Last().Value);
                Assert.Equal("/connect " + App.API.LookupWebsocketEndpoint(), mView.Command);
            }
            Assert.Same(mView, Platform.CurrentView);
        }

        [Fact]
        public void EmptyTenantWaitsForTheGamesTenancyCheck()
        {
            // An empty tenant puts the screen into CheckingTenancy. Changing the fake's answer to
            // tenant-1 then lets a later query pass and opens the dashboard.
            FakeGame game = ConnectGame(4, "");
            Platform.WaitUntil(() => mView.LastState == ConnectState.CheckingTenancy);
            Assert.Equal(Loc.wait_status_checktenency, mView.States.Last().Value);

            game.Answers["geteduclientinfo"] = r => new { statusCode = 0, companionProtocolVersion = 4, tenantId = "tenant-1", clientuuid = "host-7" };
            Platform.WaitUntil(() => Platform.CurrentView is FakeDashboardView);
        }

        [Fact]
        public void ExitReturnsToTheServerList()
        {
            // Exit returns false and goes back to the server list.
            Assert.False(Platform.Run(() => mView.Exit()));
            Assert.IsType<FakeServerListRootView>(Platform.CurrentView);
        }
    }
}
