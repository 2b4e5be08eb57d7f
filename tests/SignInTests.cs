/*
 * Checks the sign-in screen of classroom mode. TestAuthenticator stands in for the directory
 * login, and FakeService for the classroom service's /signin and /telemetry endpoints. Start boots
 * the app, which shows the authentication view and begins one login. Each test then calls Answer
 * to finish the login and waits on the view's recorded statuses. The shutdown tests check that
 * UnInit calls back both after telemetry is posted and when the service takes the connection but
 * never replies.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CompanionApp.Properties;
using Newtonsoft.Json.Linq;
using Xunit;
using LoginStatus = CompanionApp.AuthenticationViewController.LoginStatus;

namespace CompanionApp.Tests
{
    public class SignInTests : AppTest
    {
        private readonly TestAuthenticator mAuthenticator = new TestAuthenticator();
        private readonly FakeService mService = new FakeService();

        public SignInTests()
        {
            Disposables.Add(mService);
            SharedConstants.ServiceUrl = mService.Url;
        }

        private ClassroomMode Start()
        {
            return StartApp(new ClassroomMode(Platform, mAuthenticator));
        }

        /// <summary>
        /// Read fresh on each use, so it always names the newest authentication view the factory
        /// recorded.
        /// </summary>
        private FakeAuthenticationView View { get { return Platform.Factory.Last<FakeAuthenticationView>(); } }

        private void WaitForStatus(LoginStatus status, string message)
        {
            // Only the last status counts, so the wait passes once the screen has settled on that
            // status and text, not on an earlier match.
            Platform.WaitUntil(() => View.Statuses.Last().Key == status && View.Statuses.Last().Value == message);
        }

        [Fact]
        public void StartShowsSignInAndStartsTheLogin()
        {
            Start();
            Assert.Same(View, Platform.CurrentView);
            // Starting alone begins exactly one login before any answer is given.
            Assert.Equal(1, mAuthenticator.Logins);
            WaitForStatus(LoginStatus.PendingLogin, Loc.ad_status_loggingin);
        }

        [Fact]
        public void TeacherReachesTheServerList()
        {
            mService.Answers["/signin"] = "{\"role\":\"Teacher\",\"tenantId\":\"tenant-1\"}";
            ClassroomMode app = Start();
            // A successful answer lets the app post both tokens to /signin. A Teacher role leads
            // on to the server list, and the tenant is kept in Credentials.
            mAuthenticator.Answer(true);
            Platform.WaitUntil(() => Platform.CurrentView is FakeServerListRootView);

            Assert.Contains(View.Statuses, s => s.Key == LoginStatus.PendingLogin && s.Value == Loc.ad_status_servicelogin);
            Assert.Equal("tenant-1", app.Credentials.TenantId);
            JObject body = JObject.Parse(mService.Requests.Single(r => r.Key == "/signin").Value);
            Assert.Equal("id-token", (string)body["identityToken"]);
            Assert.Equal("access-token", (string)body["accessToken"]);
        }

        [Fact]
        public void EachFailureStopsWithItsTextAndTheButtonTriesAgain()
        {
            Start();
            // Failure routes run in turn: the directory login fails; it succeeds but /signin is
            // unset, so the fake returns 404; the role is Student; the body is not JSON. Each
            // press of the login button starts a new login, and the screen stays on sign-in
            // throughout.
            mAuthenticator.Answer(false);
            WaitForStatus(LoginStatus.Failed, Loc.ad_status_loginfailed);

            Platform.Run(() => View.Login());
            Assert.Equal(2, mAuthenticator.Logins);
            mAuthenticator.Answer(true);
            WaitForStatus(LoginStatus.Failed, Loc.ad_status_serviceloginfailed);

            mService.Answers["/signin"] = "{\"role\":\"Student\",\"tenantId\":\"tenant-1\"}";
            Platform.Run(() => View.Login());
            mAuthenticator.Answer(true);
            WaitForStatus(LoginStatus.NotAllowed, Loc.ad_status_notallowed);

            mService.Answers["/signin"] = "not json";
            Platform.Run(() => View.Login());
            mAuthenticator.Answer(true);
            WaitForStatus(LoginStatus.Failed, Loc.ad_status_serviceloginfailed);
            Assert.IsType<FakeAuthenticationView>(Platform.CurrentView);
        }

        [Fact]
        public void CloseSendsTelemetryThenCallsBack()
        {
            mService.Answers["/signin"] = "{\"role\":\"Teacher\",\"tenantId\":\"tenant-1\"}";
            mService.Answers["/telemetry"] = "{}";
            ClassroomMode app = Start();
            mAuthenticator.Answer(true);
            Platform.WaitUntil(() => Platform.CurrentView is FakeServerListRootView);
            // Waiting over a second lets the close telemetry report an activeSeconds of at least
            // 1.
            Thread.Sleep(1100);

            var closed = new ManualResetEventSlim();
            Platform.Run(() => app.UnInit(closed.Set));
            // App is cleared because this test has already uninitialised it itself.
            App = null;
            Assert.True(closed.Wait(TimeSpan.FromSeconds(10)));

            JObject body = JObject.Parse(mService.Requests.Single(r => r.Key == "/telemetry").Value);
            Assert.Equal("close", (string)body["event"]);
            Assert.Equal("Teacher", (string)body["role"]);
            Assert.True((int)body["activeSeconds"] >= 1);
            Assert.Equal("Classroom Mode", (string)body["appName"]);
            Assert.Equal("TestOS 1.0", (string)body["os"]);
        }

        [Fact]
        public void CloseCallsBackWhenTheServiceNeverAnswers()
        {
            // The listener is started but never accepted from or read, so it stands for a service
            // that takes the connection and never answers. Port 0 picks a free port.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            SharedConstants.ServiceUrl = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port;
            ClassroomMode app = Start();

            var closed = new ManualResetEventSlim();
            Platform.Run(() => app.UnInit(closed.Set));
            App = null;
            try
            {
                // UnInit must still call back within 15 seconds, so closing cannot hang waiting on
                // the service.
                Assert.True(closed.Wait(TimeSpan.FromSeconds(15)));
            }
            finally
            {
                // Stopped in finally so the port is freed even when the wait fails.
                silent.Stop();
            }
        }
    }
}
