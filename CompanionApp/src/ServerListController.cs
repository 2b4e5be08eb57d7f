/*
 * Drives the server list: the saved servers with their live status, the LAN servers as they come
 * and go, adding and removing saved servers, and connecting to a selected one. Each connect status
 * is shown with its text, and Connected replaces the screen with the dashboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using CompanionApp.Properties;

namespace CompanionApp
{
    /// <summary>
    /// Keeps the saved servers in the model and the LAN hosts in mLanServers, both keyed by
    /// hostname, and feeds the saved list to the finder, which reports back through the callbacks
    /// wired in Init.
    /// </summary>
    public class ServerListController : ViewController
    {
        /// <summary>
        /// Validation flags combine, so an empty name with port "0" gives InvalidName |
        /// InvalidPort, value 5; AlreadyAdded is returned only alone, after the input has passed,
        /// and None means the server was added.
        /// </summary>
        [Flags]
        public enum ServerAddStatusFlags
        {
            None = 0,
            InvalidName = 1,
            InvalidAddress = 2,
            InvalidPort = 4,
            AlreadyAdded = 8,
        }

        public class ServerAddStatus
        {
            public ServerAddStatusFlags Flags { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Target used only when the controller is built with connectToLocalGame set.
        /// </summary>
        private const string sLocalGameAddress = "127.0.0.1";
        private const int sLocalGamePort = 19132;

        /// <summary>
        /// Cleared on the first Init so that a later Init does not connect to the local game again.
        /// </summary>
        private bool mConnectToLocalGame;
        private IServerListView mServerListView;
        private ServerListModel mListModel;
        private ServerFinder mFinder;
        /// <summary>
        /// LAN hosts that have a row of their own; a host that gets saved is removed here, and the
        /// finder's update and remove callbacks then ignore it.
        /// </summary>
        private Dictionary<string, ServerFinder.Server> mLanServers;

        /// <summary>
        /// True from a selection until its connect request ends.
        /// </summary>
        public bool ActiveConnectionRequest { get; private set; }

        public ServerListController(bool connectToLocalGame)
        {
            mConnectToLocalGame = connectToLocalGame;
        }

        public override void Init(IView view, RootViewController root)
        {
            // The model and the LAN dictionary must exist before the saved servers are loaded,
            // since AddExternalServer writes to both and to the view.
            base.Init(view, root);
            mServerListView = view as IServerListView;
            mListModel = new ServerListModel();
            mLanServers = new Dictionary<string, ServerFinder.Server>();

            foreach (ExternalServersFile.ExternalServer saved in ExternalServersFile.Load())
            {
                AddExternalServer(saved);
            }

            mServerListView.RegisterOnServerSelect(OnServerSelect);
            mServerListView.RegisterOnRemoveExternalServerClick(OnRemoveExternalServer);

            mFinder = new ServerFinder()
            {
                OnLanServerAdded = server => { mLanServers[server.Hostname] = server; mServerListView?.AddServer(server); },
                // A LAN host that has since been saved has its saved row instead.
                OnLanServerUpdated = server => { if (mLanServers.ContainsKey(server.Hostname)) mServerListView?.UpdateServer(server); },
                OnLanServerRemoved = server => { if (mLanServers.Remove(server.Hostname)) mServerListView?.RemoveServer(server); },
                OnSavedServerPong = OnSavedServerPong,
                OnSavedServerSilent = OnSavedServerSilent,
            };
            // The finder calls this lambda each round, so servers added or removed later are
            // pinged, or no longer pinged, from the next round without a restart.
            mFinder.Start(() => mListModel.ExternalServers.Select(s => s.Server));

            if (mConnectToLocalGame)
            {
                mConnectToLocalGame = false;
                // An empty server name is passed, and the MapRootController receives it if this
                // connect succeeds.
                Connect(sLocalGameAddress, sLocalGamePort, "");
            }
        }

        public override void UnInit()
        {
            // Stopping the finder ends its rounds; clearing the view makes late finder callbacks
            // and connect statuses skip all view updates.
            mFinder.Stop();
            mServerListView = null;
            base.UnInit();
        }

        public ServerAddStatus OnAddServerListClick(string name, string ip, string port)
        {
            ServerAddStatusFlags flags = ServerAddStatusFlags.None;
            // All three checks run, so every bad field is flagged at once.
            if (string.IsNullOrWhiteSpace(name))
            {
                flags |= ServerAddStatusFlags.InvalidName;
            }
            // Only an IP literal parses here; a host name is reported as InvalidAddress.
            if (!IPAddress.TryParse(ip, out IPAddress address))
            {
                flags |= ServerAddStatusFlags.InvalidAddress;
            }
            if (!int.TryParse(port, out int portNumber) || portNumber < 1 || portNumber > 65535)
            {
                flags |= ServerAddStatusFlags.InvalidPort;
            }
            if (flags != ServerAddStatusFlags.None)
            {
                return new ServerAddStatus() { Flags = flags, Message = Loc.serverlist_invalidinput };
            }
            // Duplicates are found by the address string alone, so the same IP with another port
            // is AlreadyAdded.
            if (mListModel.ExternalServers.Any(s => s.Server.Hostname == ip))
            {
                return new ServerAddStatus() { Flags = ServerAddStatusFlags.AlreadyAdded, Message = Loc.serverlist_alreadyadded };
            }

            AddExternalServer(new ExternalServersFile.ExternalServer() { ServerName = name, Hostname = ip, Port = portNumber });
            // The whole list is written each time, not just the new entry.
            SaveExternalServers();
            return new ServerAddStatus() { Flags = ServerAddStatusFlags.None, Message = "" };
        }

        private void AddExternalServer(ExternalServersFile.ExternalServer server)
        {
            var status = new ServerListModel.ExternalServerStatus(server);
            mListModel.ExternalServers.Add(status);
            // The view drops a LAN row of the same host in favour of the saved one.
            mLanServers.Remove(server.Hostname);
            mServerListView.AddExternalServer(status);
        }

        private void OnRemoveExternalServer(ExternalServersFile.ExternalServer server)
        {
            // Every saved entry with that host is removed, whatever its port; ToList copies the
            // matches so the list can be changed inside the loop.
            foreach (ServerListModel.ExternalServerStatus status in mListModel.ExternalServers.Where(s => s.Server.Hostname == server.Hostname).ToList())
            {
                mListModel.ExternalServers.Remove(status);
                mServerListView.RemoveExternalServer(status);
            }
            SaveExternalServers();
        }

        private void SaveExternalServers()
        {
            ExternalServersFile.Save(mListModel.ExternalServers.Select(s => s.Server));
        }

        private void OnSavedServerPong(ServerFinder.Server server)
        {
            // A pong marks the saved entry active and copies its live player counts, network name
            // and app version.
            UpdateSavedServer(server.Hostname, status =>
            {
                status.Active = true;
                status.Players = server.Players;
                status.MaxPlayers = server.MaxPlayers;
                status.NetworkName = server.Name;
                status.AppVersion = server.AppVersion;
            });
        }

        private void OnSavedServerSilent(string hostname)
        {
            // Only Active changes, so the last counts and names heard stay on the entry.
            UpdateSavedServer(hostname, status => status.Active = false);
        }

        private void UpdateSavedServer(string hostname, Action<ServerListModel.ExternalServerStatus> update)
        {
            // Every saved entry with that host is updated; the view may already be gone, hence the
            // null check.
            foreach (ServerListModel.ExternalServerStatus status in mListModel.ExternalServers.Where(s => s.Server.Hostname == hostname))
            {
                update(status);
                mServerListView?.UpdateExternalServer(status);
            }
        }

        private void OnServerSelect(string hostname)
        {
            // A saved entry wins over a LAN entry for the same host, and a host in neither list is
            // ignored.
            ServerListModel.ExternalServerStatus saved = mListModel.ExternalServers.FirstOrDefault(s => s.Server.Hostname == hostname);
            if (saved != null)
            {
                Connect(hostname, saved.Server.Port, saved.Server.ServerName);
            }
            else if (mLanServers.TryGetValue(hostname, out ServerFinder.Server server))
            {
                Connect(hostname, server.Port, server.Name);
            }
        }

        private void Connect(string hostname, int port, string serverName)
        {
            // Only one request runs at a time; a selection made during one is dropped until a
            // final status arrives.
            if (ActiveConnectionRequest)
            {
                return;
            }
            ActiveConnectionRequest = true;

            ClassroomMode app = CompanionApp.Get() as ClassroomMode;
            // Statuses may come from any thread, so each is moved to the main thread before it
            // touches the flag or the view.
            app.Credentials.RequestConnection(mFinder, hostname, port, status =>
            {
                app.Platform.CallOnMainThread(() => OnConnectStatus(status, serverName));
            });
        }

        private void OnConnectStatus(ServerFinder.ConnectStatus status, string serverName)
        {
            if (status != ServerFinder.ConnectStatus.Connecting)
            {
                // Any status but Connecting is final, so the guard is released here, before the
                // view check, which lets a request that ends after UnInit still free it.
                ActiveConnectionRequest = false;
            }
            if (mServerListView == null)
            {
                return;
            }

            mServerListView.ShowConnectProgress(status, GetStatusText(status));
            if (status == ServerFinder.ConnectStatus.Connected)
            {
                // Connected replaces this controller with a MapRootController given the selected
                // server's name.
                CompanionApp.Get().ReplaceController(new MapRootController("", serverName));
            }
        }

        private static string GetStatusText(ServerFinder.ConnectStatus status)
        {
            // ClientOutOfDate and ServerOutOfDate share one text; Rejected, Unspecified and any
            // other status fall through to the rejected text.
            switch (status)
            {
                case ServerFinder.ConnectStatus.Connecting:
                    return Loc.serverlist_status_connecting;
                case ServerFinder.ConnectStatus.Connected:
                    return Loc.serverlist_status_connected;
                case ServerFinder.ConnectStatus.FailedToRequest:
                    return Loc.serverlist_status_failedtorequest;
                case ServerFinder.ConnectStatus.TimeOut:
                    return Loc.serverlist_status_timeout;
                case ServerFinder.ConnectStatus.FailedGetInfo:
                    return Loc.serverlist_status_failedgetinfo;
                case ServerFinder.ConnectStatus.ClientOutOfDate:
                case ServerFinder.ConnectStatus.ServerOutOfDate:
                    return Loc.serverlist_status_minecraftoutofdate;
                case ServerFinder.ConnectStatus.AppOutOfDate:
                    return Loc.serverlist_status_thisoutofdate;
                case ServerFinder.ConnectStatus.UserDisconnect:
                    return Loc.error_disconnnected;
                default:
                    return Loc.serverlist_status_rejected;
            }
        }
    }
}
