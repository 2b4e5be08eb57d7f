/*
 * The screen that waits for a game to connect by its own chat command, "/connect <ip:port>".
 * While it is up the API accepts a connection from any address. Once a game connects it turns on
 * encryption, asks client info and checks the protocol version and, with sign-in, the tenant;
 * then it either shows the failing state with its text or opens the dashboard. A closed link
 * shows Disconnected and a fresh command, since the server listens on a new port after each close.
 */
using System;
using System.Threading.Tasks;
using CompanionApp.Properties;

namespace CompanionApp
{
    public class WSServerWaitRootController : RootViewController
    {
        public enum ConnectState
        {
            WSServerWait,
            FailedToConnect,
            MissingClient,
            ClientNotWaitingForConnection,
            FailedToConfigureTports,
            Disconnected,
            CheckingTenancy,
        }

        /// <summary>
        /// How long the game is given to finish its tenancy check before client info is asked
        /// again.
        /// </summary>
        private const float sTenancyRetrySeconds = 2f;
        /// <summary>
        /// The socket server restarts on a new port right after it reports a close.
        /// </summary>
        private const int sRestartMilliseconds = 1000;

        private IWSServerWaitRootView mView;
        private MCAPISubscriber mSubscriber;

        public override void Init()
        {
            CompanionApp app = CompanionApp.Get();
            mView = CreateRootView(RootViewType.WSServerWaitRootView) as IWSServerWaitRootView;
            mView.RegisterOnExitButton(OnExit);

            mSubscriber = new MCAPISubscriber(app.API, app.Platform.DebugLog);
            mSubscriber.OnClientInfoResponse += OnClientInfo;
            mSubscriber.OnWebSocketClose += OnClosed;
            app.API.RegisterShouldAccept(AcceptAny);
            app.API.ClientConnected += OnClientConnected;

            ShowWaiting();
        }

        public override void UnInit()
        {
            CompanionApp app = CompanionApp.Get();
            app.API.UnregisterShouldAccept(AcceptAny);
            app.API.ClientConnected -= OnClientConnected;
            mSubscriber.UnInit();
            mView = null;
        }

        private static bool AcceptAny(string address)
        {
            return true;
        }

        private void ShowWaiting()
        {
            MCAPI api = CompanionApp.Get().API;
            if (api.LookupMyIPv4() == null)
            {
                ShowState(ConnectState.FailedToConfigureTports, Loc.wait_status_nothost);
                return;
            }
            mView?.SetWaitCommandText(WaitCommand());
            ShowState(ConnectState.WSServerWait, Loc.wait_status_notconnected);
        }

        /// <summary>
        /// The game's own chat command for joining this app's WebSocket server.
        /// </summary>
        private static string WaitCommand()
        {
            return "/connect " + CompanionApp.Get().API.LookupWebsocketEndpoint();
        }

        private void ShowState(ConnectState state, string message)
        {
            mView?.ShowConnectState(state, message);
        }

        /// <summary>
        /// Raised on a pool thread; the rest runs on the main thread.
        /// </summary>
        private void OnClientConnected(object sender, MCAPI.ClientConnectedEventArgs args)
        {
            CompanionApp.Get().Platform.CallOnMainThread(() =>
            {
                if (mView != null)
                {
                    CompanionApp.Get().EnableEncryption(OnEncryptionEnabled);
                }
            });
        }

        private void OnEncryptionEnabled(bool enabled)
        {
            if (mView == null)
            {
                return;
            }
            if (!enabled)
            {
                ShowState(ConnectState.FailedToConnect, Loc.serverlist_status_rejected);
                return;
            }
            MCMessage.Send(new ClientInfoRequest(), MCRequestPriority.High);
        }

        private void OnClientInfo(ClientInfoResponse response, ClientInfoRequest request)
        {
            ClassroomMode app = CompanionApp.Get() as ClassroomMode;
            if (response.CompanionProtocolVersion < ClassroomMode.RequiredCompanionProtocol)
            {
                ShowState(ConnectState.FailedToConnect, Loc.wait_status_updateminecraft);
            }
            else if (response.CompanionProtocolVersion > ClassroomMode.RequiredCompanionProtocol)
            {
                ShowState(ConnectState.FailedToConnect, Loc.wait_status_updatethis);
            }
            else if (SharedConstants.UseAdal && string.IsNullOrEmpty(response.TenantId))
            {
                ShowState(ConnectState.CheckingTenancy, Loc.wait_status_checktenency);
                MCMessage.Send(new ClientInfoRequest(), MCRequestPriority.High, sTenancyRetrySeconds);
            }
            else if (SharedConstants.UseAdal && response.TenantId != app.Credentials.TenantId)
            {
                ShowState(ConnectState.FailedToConnect, Loc.wait_status_tenancymismatch);
            }
            else
            {
                app.ReplaceController(new MapRootController(response.HostId, ""));
            }
        }

        private void OnClosed(string closedEndpoint)
        {
            ShowState(ConnectState.Disconnected, Loc.error_disconnnected);
            Task.Delay(sRestartMilliseconds).ContinueWith(t => CompanionApp.Get()?.Platform.CallOnMainThread(() =>
            {
                if (mView != null)
                {
                    mView.SetWaitCommandText(WaitCommand());
                }
            }));
        }

        /// <summary>
        /// Returns to the server list instead of closing the window.
        /// </summary>
        private bool OnExit()
        {
            CompanionApp.Get().ReplaceController(new ServerListRootController());
            return false;
        }
    }
}
