/*
 * Stand-in for the vtortola.WebSockets listener package, which no registry here serves. It holds
 * only the members that SocketServer.cs uses and does the real work: a TcpListener on the
 * endpoint, the RFC 6455 HTTP upgrade (Sec-WebSocket-Accept, and the first of the listener's
 * sub-protocols that the client also asks for), then framing by the served package
 * System.Net.WebSockets.WebSocketProtocol. Per-message deflate can be registered but is never
 * negotiated: the upgrade answer declines it, as a server always may.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace vtortola.WebSockets
{
    public enum WebSocketMessageType
    {
        Text,
        Binary,
    }

    public class WebSocketException : Exception
    {
        public WebSocketException(string message, Exception inner) : base(message, inner) { }
    }

    public class WebSocketListenerOptions
    {
        public string[] SubProtocols { get; set; } = new string[0];
        public TimeSpan PingTimeout { get; set; } = TimeSpan.FromSeconds(5);
        public TimeSpan NegotiationTimeout { get; set; } = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Neither ParallelNegotiations, NegotiationQueueCapacity nor BufferManager is read
        /// anywhere in this stub. Each handshake runs inside AcceptWebSocketAsync, one at a time.
        /// vtortola uses these options for concurrent negotiation and pooled buffers.
        /// </summary>
        public int ParallelNegotiations { get; set; }
        public int NegotiationQueueCapacity { get; set; }
        public int TcpBacklog { get; set; } = 100;
        public System.ServiceModel.Channels.BufferManager BufferManager { get; set; }
    }

    public class WebSocketFactoryCollection
    {
        internal readonly List<Rfc6455.WebSocketFactoryRfc6455> Factories = new List<Rfc6455.WebSocketFactoryRfc6455>();

        public void RegisterStandard(Rfc6455.WebSocketFactoryRfc6455 factory)
        {
            Factories.Add(factory);
        }
    }

    public class WebSocketMessageExtensionCollection
    {
        /// <summary>
        /// This stub ignores the extension, and the upgrade answer never offers per-message
        /// deflate. vtortola negotiates a registered deflate extension with clients that ask for
        /// it.
        /// </summary>
        public void RegisterExtension(Deflate.WebSocketDeflateExtension extension)
        {
        }
    }

    public class WebSocketListener
    {
        private const string sAcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC11B65";
        private readonly TcpListener mListener;
        private readonly WebSocketListenerOptions mOptions;

        public WebSocketFactoryCollection Standards { get; } = new WebSocketFactoryCollection();

        public WebSocketListener(IPEndPoint endpoint, WebSocketListenerOptions options)
        {
            mListener = new TcpListener(endpoint);
            mOptions = options;
        }

        public void Start()
        {
            mListener.Start(mOptions.TcpBacklog);
        }

        public void Stop()
        {
            mListener.Stop();
        }

        /// <summary>
        /// Waits for the next client and upgrades it. A client whose upgrade request is not a valid
        /// WebSocket handshake gets a 400 answer and null is returned.
        /// </summary>
        public async Task<WebSocket> AcceptWebSocketAsync(CancellationToken token)
        {
            TcpClient client;
            using (token.Register(() => mListener.Stop()))
            {
                client = await mListener.AcceptTcpClientAsync().ConfigureAwait(false);
            }

            NetworkStream stream = client.GetStream();
            try
            {
                Dictionary<string, string> headers;
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    timeout.CancelAfter(mOptions.NegotiationTimeout);
                    headers = await ReadRequestHeaders(stream, timeout.Token).ConfigureAwait(false);
                }

                if (headers == null || !headers.TryGetValue("sec-websocket-key", out string key) ||
                    !headers.TryGetValue("upgrade", out string upgrade) || !upgrade.Equals("websocket", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteAscii(stream, "HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n").ConfigureAwait(false);
                    client.Dispose();
                    return null;
                }

                string subProtocol = null;
                if (headers.TryGetValue("sec-websocket-protocol", out string requested))
                {
                    var asked = requested.Split(',').Select(p => p.Trim());
                    subProtocol = mOptions.SubProtocols.FirstOrDefault(p => asked.Contains(p));
                }

                string accept;
                using (SHA1 sha = SHA1.Create())
                {
                    accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key.Trim() + sAcceptGuid)));
                }

                await WriteAscii(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                    "Sec-WebSocket-Accept: " + accept + "\r\n" +
                    (subProtocol != null ? "Sec-WebSocket-Protocol: " + subProtocol + "\r\n" : "") + "\r\n").ConfigureAwait(false);

                var socket = System.Net.WebSockets.WebSocketProtocol.CreateFromStream(stream, true, subProtocol, mOptions.PingTimeout);
                return new WebSocket(client, socket);
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }

        private static Task WriteAscii(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads byte by byte up to the blank line, so nothing of the first frame is consumed.
        /// Returns null for a request that is not a GET or that ends early.
        /// </summary>
        private static async Task<Dictionary<string, string>> ReadRequestHeaders(Stream stream, CancellationToken token)
        {
            var text = new StringBuilder();
            byte[] one = new byte[1];
            while (!text.ToString().EndsWith("\r\n\r\n"))
            {
                if (text.Length > 16384 || await stream.ReadAsync(one, 0, 1, token).ConfigureAwait(false) == 0)
                {
                    return null;
                }
                text.Append((char)one[0]);
            }

            string[] lines = text.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0 || !lines[0].StartsWith("GET "))
            {
                return null;
            }

            var headers = new Dictionary<string, string>();
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    headers[line.Substring(0, colon).Trim().ToLowerInvariant()] = line.Substring(colon + 1).Trim();
                }
            }
            return headers;
        }
    }

    public class WebSocket : IDisposable
    {
        private readonly TcpClient mClient;
        private readonly System.Net.WebSockets.WebSocket mSocket;
        private volatile bool mReading;
        private volatile bool mDropped;

        internal WebSocket(TcpClient client, System.Net.WebSockets.WebSocket socket)
        {
            mClient = client;
            mSocket = socket;
            RemoteEndpoint = client.Client.RemoteEndPoint as IPEndPoint;
        }

        public IPEndPoint RemoteEndpoint { get; }

        public bool IsConnected
        {
            get { return !mDropped && mSocket.State == System.Net.WebSockets.WebSocketState.Open; }
        }

        public void WriteString(string text)
        {
            Send(Encoding.UTF8.GetBytes(text), System.Net.WebSockets.WebSocketMessageType.Text);
        }

        public WebSocketMessageWriteStream CreateMessageWriter(WebSocketMessageType type)
        {
            return new WebSocketMessageWriteStream(bytes => Send(bytes, type == WebSocketMessageType.Text ?
                System.Net.WebSockets.WebSocketMessageType.Text : System.Net.WebSockets.WebSocketMessageType.Binary));
        }

        /// <summary>
        /// Gives the next whole message, or null once the peer has closed (its close is answered)
        /// or the connection has dropped.
        /// </summary>
        public async Task<WebSocketMessageReadStream> ReadMessageAsync(CancellationToken token)
        {
            mReading = true;
            try
            {
                var message = new MemoryStream();
                byte[] buffer = new byte[8192];
                while (true)
                {
                    var result = await mSocket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                    if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                    {
                        if (mSocket.State == System.Net.WebSockets.WebSocketState.CloseReceived)
                        {
                            await mSocket.CloseOutputAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "", token).ConfigureAwait(false);
                        }
                        return null;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        message.Position = 0;
                        return new WebSocketMessageReadStream(message);
                    }
                }
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                mDropped = true;
                return null;
            }
            finally
            {
                mReading = false;
            }
        }

        /// <summary>
        /// Sends the close frame. A read loop then receives the peer's answer; without one, the
        /// answer is awaited here for a few seconds before the connection is dropped.
        /// </summary>
        public void Close()
        {
            try
            {
                if (mSocket.State == System.Net.WebSockets.WebSocketState.Open && !mReading)
                {
                    Task.Run(async () =>
                    {
                        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                        {
                            try
                            {
                                await mSocket.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "", timeout.Token).ConfigureAwait(false);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        Dispose();
                    });
                }
                else if (mSocket.State == System.Net.WebSockets.WebSocketState.Open || mSocket.State == System.Net.WebSockets.WebSocketState.CloseReceived)
                {
                    mSocket.CloseOutputAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(TimeSpan.FromSeconds(5));
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            mSocket.Dispose();
            mClient.Dispose();
        }

        private void Send(byte[] bytes, System.Net.WebSockets.WebSocketMessageType type)
        {
            try
            {
                mSocket.SendAsync(new ArraySegment<byte>(bytes), type, true, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception e) when (e is System.Net.WebSockets.WebSocketException || e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                throw new WebSocketException(e.Message, e);
            }
        }
    }

    /// <summary>
    /// One whole received message.
    /// </summary>
    public class WebSocketMessageReadStream : MemoryStream
    {
        internal WebSocketMessageReadStream(MemoryStream message) : base(message.ToArray(), false)
        {
        }
    }

    /// <summary>
    /// Gathers what is written and sends it as one message when disposed.
    /// </summary>
    public class WebSocketMessageWriteStream : MemoryStream
    {
        private Action<byte[]> mSend;

        internal WebSocketMessageWriteStream(Action<byte[]> send)
        {
            mSend = send;
        }

        protected override void Dispose(bool disposing)
        {
            Action<byte[]> send = mSend;
            mSend = null;
            send?.Invoke(ToArray());
            base.Dispose(disposing);
        }
    }
}

namespace vtortola.WebSockets.Rfc6455
{
    public class WebSocketFactoryRfc6455
    {
        public WebSocketFactoryRfc6455(WebSocketListener listener)
        {
        }

        public WebSocketMessageExtensionCollection MessageExtensions { get; } = new WebSocketMessageExtensionCollection();
    }
}

namespace vtortola.WebSockets.Deflate
{
    public class WebSocketDeflateExtension
    {
    }
}
