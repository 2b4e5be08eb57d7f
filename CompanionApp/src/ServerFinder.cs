/*
 * Finds games through their LAN discovery answer, and asks one game to connect to this app's
 * WebSocket server.
 *
 * Discovery: a ping is byte 0x01, an int64 big-endian time, the 16 magic bytes and an int64 client
 * id; the game's pong is byte 0x1C, the time, an int64 server id, the magic bytes, a uint16
 * big-endian length and that many UTF-8 bytes "MCPE;name;protocol;version;players;max;...". Every
 * round the finder pings the discovery target (SharedConstants.DiscoveryAddress and
 * DiscoveryPort) and each saved server. A LAN host is added when first heard, updated after, and
 * removed once unheard for three rounds; a saved server is reported on each pong, and as silent
 * after a round without one. Callbacks run on the main thread.
 *
 * Connecting: one UDP datagram to the game holds the JSON { request: "connect", endpoint,
 * roleGuid }, and the game answers { accepted }. This wire form is the project's own. While the
 * request runs the API accepts a WebSocket connection from that host; once the game is connected,
 * encryption is turned on and client and server info are checked against the required protocol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CompanionApp
{
    public class ServerFinder
    {
        public class Server
        {
            public string Hostname { get; set; }
            public int Port { get; set; }
            public string Name { get; set; }
            public string AppVersion { get; set; }
            public int Players { get; set; }
            public int MaxPlayers { get; set; }
        }

        public enum ConnectStatus
        {
            Connecting,
            Connected,
            FailedToRequest,
            TimeOut,
            Rejected,
            Unspecified,
            FailedGetInfo,
            ClientOutOfDate,
            ServerOutOfDate,
            AppOutOfDate,
            UserDisconnect,
        }

        private static readonly byte[] sMagic = { 0x00, 0xFF, 0xFF, 0x00, 0xFE, 0xFE, 0xFE, 0xFE, 0xFD, 0xFD, 0xFD, 0xFD, 0x12, 0x34, 0x56, 0x78 };
        private const byte sPingId = 0x01;
        private const byte sPongId = 0x1C;
        private const int sRoundMilliseconds = 3000;
        private const int sRoundsBeforeRemoval = 3;
        private const int sAnswerTimeoutMilliseconds = 5000;
        private const int sConnectTimeoutMilliseconds = 30000;

        public Action<Server> OnLanServerAdded { get; set; } = (a) => { };
        public Action<Server> OnLanServerUpdated { get; set; } = (a) => { };
        public Action<Server> OnLanServerRemoved { get; set; } = (a) => { };
        public Action<Server> OnSavedServerPong { get; set; } = (a) => { };
        public Action<string> OnSavedServerSilent { get; set; } = (a) => { };

        private UdpClient mUdp;
        private System.Timers.Timer mTimer;
        private Func<IEnumerable<ExternalServersFile.ExternalServer>> mSavedServers;
        private readonly long mClientId = new Random().Next();
        private int mRound;
        private Dictionary<string, Server> mLanServers = new Dictionary<string, Server>();
        private Dictionary<string, int> mLastHeard = new Dictionary<string, int>();

        /// <summary>
        /// Starts the discovery rounds; savedServers is read at every round.
        /// </summary>
        public void Start(Func<IEnumerable<ExternalServersFile.ExternalServer>> savedServers)
        {
            mSavedServers = savedServers;
            mUdp = new UdpClient(0) { EnableBroadcast = true };
            UdpClient udp = mUdp;
            Task.Run(() => ReceivePongs(udp));
            mTimer = Utilities.ConstructTimer((s, e) => CallOnMainThread(Round), sRoundMilliseconds);
            CallOnMainThread(Round);
        }

        public void Stop()
        {
            mTimer?.Dispose();
            mUdp?.Dispose();
            mTimer = null;
            mUdp = null;
        }

        private static void CallOnMainThread(Action action)
        {
            CompanionApp.Get()?.Platform.CallOnMainThread(action);
        }

        private void Round()
        {
            if (mUdp == null)
            {
                return;
            }
            mRound++;

            foreach (Server lost in mLanServers.Values.Where(s => mRound - mLastHeard[s.Hostname] >= sRoundsBeforeRemoval).ToList())
            {
                mLanServers.Remove(lost.Hostname);
                OnLanServerRemoved(lost);
            }

            List<ExternalServersFile.ExternalServer> saved = mSavedServers().ToList();
            foreach (ExternalServersFile.ExternalServer server in saved)
            {
                if (!mLastHeard.TryGetValue(server.Hostname, out int heard) || heard < mRound - 1)
                {
                    OnSavedServerSilent(server.Hostname);
                }
            }

            byte[] ping = CreatePing();
            SendPing(ping, SharedConstants.DiscoveryAddress, SharedConstants.DiscoveryPort);
            foreach (ExternalServersFile.ExternalServer server in saved)
            {
                SendPing(ping, server.Hostname, server.Port);
            }
        }

        private void SendPing(byte[] ping, string host, int port)
        {
            try
            {
                mUdp.Send(ping, ping.Length, host, port);
            }
            catch (SocketException e)
            {
                CompanionApp.Get().Platform.DebugLog("Discovery ping to " + host + " failed: " + e.Message);
            }
        }

        private byte[] CreatePing()
        {
            var ping = new List<byte> { sPingId };
            ping.AddRange(BigEndian(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            ping.AddRange(sMagic);
            ping.AddRange(BigEndian(mClientId));
            return ping.ToArray();
        }

        private static byte[] BigEndian(long value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return bytes;
        }

        private async Task ReceivePongs(UdpClient udp)
        {
            while (true)
            {
                UdpReceiveResult received;
                try
                {
                    received = await udp.ReceiveAsync().ConfigureAwait(false);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    // An unreachable target answers with an error that surfaces here; go on.
                    continue;
                }

                Server server = ReadPong(received.Buffer, received.RemoteEndPoint);
                if (server != null)
                {
                    CallOnMainThread(() => OnPong(server));
                }
            }
        }

        /// <summary>
        /// Gives null for anything that is not a whole pong.
        /// </summary>
        private static Server ReadPong(byte[] data, IPEndPoint from)
        {
            const int headerLength = 1 + 8 + 8 + 16 + 2;
            if (data.Length < headerLength || data[0] != sPongId || !data.Skip(17).Take(16).SequenceEqual(sMagic))
            {
                return null;
            }
            int length = (data[33] << 8) | data[34];
            if (data.Length < headerLength + length)
            {
                return null;
            }

            string[] fields = Encoding.UTF8.GetString(data, headerLength, length).Split(';');
            if (fields.Length < 6 || !int.TryParse(fields[4], out int players) || !int.TryParse(fields[5], out int maxPlayers))
            {
                return null;
            }

            return new Server()
            {
                Hostname = from.Address.ToString(),
                Port = from.Port,
                Name = fields[1],
                AppVersion = fields[3],
                Players = players,
                MaxPlayers = maxPlayers,
            };
        }

        private void OnPong(Server server)
        {
            if (mUdp == null)
            {
                return;
            }
            mLastHeard[server.Hostname] = mRound;

            if (mSavedServers().Any(s => s.Hostname == server.Hostname))
            {
                OnSavedServerPong(server);
            }
            else if (mLanServers.TryGetValue(server.Hostname, out Server known))
            {
                known.Port = server.Port;
                known.Name = server.Name;
                known.AppVersion = server.AppVersion;
                known.Players = server.Players;
                known.MaxPlayers = server.MaxPlayers;
                OnLanServerUpdated(known);
            }
            else
            {
                mLanServers[server.Hostname] = server;
                OnLanServerAdded(server);
            }
        }

        /// <summary>
        /// Reports Connecting at once, then exactly one final status. The callback may run on any
        /// thread.
        /// </summary>
        public void RequestConnection(string hostname, int port, string roleGuid, Action<ConnectStatus> callback)
        {
            callback(ConnectStatus.Connecting);
            MCAPI api = CompanionApp.Get().API;
            string endpoint = api.LookupWebsocketEndpoint();
            // The connect time limit covers the whole attempt, up to the game's info replies.
            Task deadline = Task.Delay(sConnectTimeoutMilliseconds);
            Task.Run(async () =>
            {
                ConnectStatus status = await AskToConnect(api, hostname, port, endpoint, roleGuid, deadline);
                if (status == ConnectStatus.Connected)
                {
                    CallOnMainThread(() => CheckConnectedGame(callback, deadline));
                }
                else
                {
                    callback(status);
                }
            });
        }

        private static async Task<ConnectStatus> AskToConnect(MCAPI api, string hostname, int port, string endpoint, string roleGuid, Task deadline)
        {
            IPAddress address;
            try
            {
                address = (await Dns.GetHostAddressesAsync(hostname)).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (Exception e) when (e is SocketException || e is ArgumentException)
            {
                address = null;
            }
            if (address == null)
            {
                return ConnectStatus.FailedToRequest;
            }

            string ip = address.ToString();
            var connected = new TaskCompletionSource<bool>();
            SocketServer.ShouldAcceptConnection accept = connectingAddress => connectingAddress == ip;
            EventHandler<MCAPI.ClientConnectedEventArgs> onConnected = (sender, args) =>
            {
                if (args.Message.StartsWith(ip + ":"))
                {
                    connected.TrySetResult(true);
                }
            };
            api.RegisterShouldAccept(accept);
            api.ClientConnected += onConnected;
            try
            {
                using (var udp = new UdpClient())
                {
                    udp.Connect(address, port);
                    byte[] request = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { request = "connect", endpoint, roleGuid }));
                    await udp.SendAsync(request, request.Length);

                    Task<UdpReceiveResult> answer = udp.ReceiveAsync();
                    if (await Task.WhenAny(answer, Task.Delay(sAnswerTimeoutMilliseconds)) != answer)
                    {
                        return ConnectStatus.TimeOut;
                    }
                    JObject reply = JObject.Parse(Encoding.UTF8.GetString((await answer).Buffer));
                    if (reply.Value<bool?>("accepted") != true)
                    {
                        return ConnectStatus.Rejected;
                    }
                }

                if (await Task.WhenAny(connected.Task, deadline) != connected.Task)
                {
                    return ConnectStatus.TimeOut;
                }
                return ConnectStatus.Connected;
            }
            catch (SocketException)
            {
                return ConnectStatus.FailedToRequest;
            }
            catch (JsonException)
            {
                return ConnectStatus.Rejected;
            }
            finally
            {
                api.UnregisterShouldAccept(accept);
                api.ClientConnected -= onConnected;
            }
        }

        /// <summary>
        /// Runs on the main thread once the game has connected: encryption, then client and server
        /// info, each protocol version checked against the one this app needs. A game that has not
        /// answered them all by the deadline gives TimeOut.
        /// </summary>
        private static void CheckConnectedGame(Action<ConnectStatus> callback, Task deadline)
        {
            CompanionApp app = CompanionApp.Get();
            var subscriber = new MCAPISubscriber(app.API, app.Platform.DebugLog);
            bool finished = false;
            Action<ConnectStatus> finish = status =>
            {
                if (!finished)
                {
                    finished = true;
                    subscriber.UnInit();
                    callback(status);
                }
            };

            deadline.ContinueWith(t => CallOnMainThread(() => finish(ConnectStatus.TimeOut)));

            ClientInfoResponse clientInfo = null;
            subscriber.OnWebSocketClose += closed => finish(ConnectStatus.UserDisconnect);
            subscriber.OnMessageError += (request, error) =>
            {
                if (request is ClientInfoRequest || request is ServerInfoRequest)
                {
                    finish(ConnectStatus.FailedGetInfo);
                }
            };
            subscriber.OnClientInfoResponse += (response, request) =>
            {
                clientInfo = response;
                MCMessage.Send(new ServerInfoRequest(), MCRequestPriority.High);
            };
            subscriber.OnServerInfoResponse += (response, request) =>
            {
                finish(CheckProtocols(clientInfo.CompanionProtocolVersion, response.CompanionProtocolVersion));
            };

            app.EnableEncryption(enabled =>
            {
                if (enabled)
                {
                    MCMessage.Send(new ClientInfoRequest(), MCRequestPriority.High);
                }
                else
                {
                    finish(ConnectStatus.Unspecified);
                }
            });
        }

        private static ConnectStatus CheckProtocols(int client, int server)
        {
            if (client < ClassroomMode.RequiredCompanionProtocol)
            {
                return ConnectStatus.ClientOutOfDate;
            }
            if (server < ClassroomMode.RequiredCompanionProtocol)
            {
                return ConnectStatus.ServerOutOfDate;
            }
            if (client > ClassroomMode.RequiredCompanionProtocol || server > ClassroomMode.RequiredCompanionProtocol)
            {
                return ConnectStatus.AppOutOfDate;
            }
            return ConnectStatus.Connected;
        }
    }
}
