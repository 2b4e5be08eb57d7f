/*
 * The game's side of the link, written for the tests: a WebSocket client (from a chosen loopback
 * address) that records every request, answers the commands the test sets, sends events, and does
 * its half of the key exchange with .NET's own ECDH and an AES-CFB8 of its own. A UDP peer answers
 * discovery pings and connect requests as the game does.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CompanionApp.Tests
{
    public class FakeGame : IDisposable
    {
        /// <summary>
        /// The TCP client is kept only so Dispose can release it along with the socket.
        /// </summary>
        private readonly TcpClient mTcp;
        private readonly WebSocket mSocket;
        /// <summary>
        /// Only one send may be in flight on a WebSocket at a time. The lock also keeps the cipher
        /// stream in the same order as the frames on the wire.
        /// </summary>
        private readonly SemaphoreSlim mSendLock = new SemaphoreSlim(1);
        /// <summary>
        /// Both ciphers carry their register across messages, so every message must pass through
        /// them exactly once and in order.
        /// </summary>
        private Cfb8 mEncrypt, mDecrypt;

        public ConcurrentQueue<JObject> Received { get; } = new ConcurrentQueue<JObject>();
        /// <summary>
        /// Answers by the start of the command line: a body object, or null for no answer.
        /// </summary>
        public ConcurrentDictionary<string, Func<JObject, object>> Answers { get; } = new ConcurrentDictionary<string, Func<JObject, object>>();
        public bool Closed { get; private set; }
        public bool Encrypted { get { return mDecrypt != null; } }

        private FakeGame(TcpClient tcp, WebSocket socket, Action<FakeGame> setup)
        {
            mTcp = tcp;
            mSocket = socket;
            // This is set before setup runs, so a test's setup can replace the key exchange
            // answer.
            Answers["enableencryption"] = AnswerKeyExchange;
            setup?.Invoke(this);
            // The receive loop starts last, once every answer is in place.
            Task.Run(ReceiveLoop);
        }

        /// <summary>
        /// Connects and upgrades; setup runs before the first message is read.
        /// </summary>
        public static FakeGame Connect(int port, string localAddress = "127.0.0.1", Action<FakeGame> setup = null)
        {
            // Binding to a chosen local address with port 0 lets a test connect from another
            // loopback address, while the OS picks the port.
            var tcp = new TcpClient(new IPEndPoint(IPAddress.Parse(localAddress), 0));
            tcp.Connect(IPAddress.Loopback, port);
            NetworkStream stream = tcp.GetStream();
            string key = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            byte[] request = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                "Sec-WebSocket-Key: " + key + "\r\nSec-WebSocket-Version: 13\r\nSec-WebSocket-Protocol: com.microsoft.minecraft.wsencrypt\r\n\r\n");
            stream.Write(request, 0, request.Length);

            var answer = new StringBuilder();
            // The reply is read one byte at a time, so no byte of the first WebSocket frame is
            // taken from the stream before CreateFromStream wraps it.
            while (!answer.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                // A negative byte means the server closed the connection before finishing its
                // headers.
                Assert.True(b >= 0, "upgrade refused");
                answer.Append((char)b);
            }
            // The accept value is the base64 SHA-1 of the key joined to the fixed GUID that the
            // WebSocket handshake prescribes.
            string expected = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC11B65")));
            Assert.StartsWith("HTTP/1.1 101", answer.ToString());
            Assert.Contains("Sec-WebSocket-Accept: " + expected, answer.ToString());

            var socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions() { IsServer = false, SubProtocol = "com.microsoft.minecraft.wsencrypt" });
            return new FakeGame(tcp, socket, setup);
        }

        private async Task ReceiveLoop()
        {
            var buffer = new byte[65536];
            try
            {
                // Frames are gathered until EndOfMessage, and each whole message is answered
                // before the next is read. That is why the decrypt cipher set while answering is
                // in place for the very next message.
                while (true)
                {
                    var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await mSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            Closed = true;
                            // The close is returned, and the loop ends for good.
                            await mSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                            return;
                        }
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    byte[] bytes = message.ToArray();
                    string text = mDecrypt != null ? Encoding.UTF8.GetString(mDecrypt.Process(bytes)) : Encoding.UTF8.GetString(bytes);
                    JObject request = JObject.Parse(text);
                    Received.Enqueue(request);
                    await Answer(request);
                }
            }
            catch (Exception)
            {
                // Any failure, including the socket being disposed or a message that is not JSON,
                // ends the loop and marks the link closed.
                Closed = true;
            }
        }

        private async Task Answer(JObject request)
        {
            // Messages without a commandLine, such as the app's own event subscriptions, are
            // recorded but not answered.
            string command = (string)request["body"]?["commandLine"];
            if (command == null)
            {
                return;
            }
            // The longest matching key wins. With keys "ability" and "ability Alex", the command
            // "ability Alex mute True" takes "ability Alex" (12 characters against 7).
            Func<JObject, object> answer = Answers.Where(a => command.StartsWith(a.Key)).OrderByDescending(a => a.Key.Length).Select(a => a.Value).FirstOrDefault();
            object body = answer?.Invoke(request);
            if (body != null)
            {
                string reply = JsonConvert.SerializeObject(new { header = Header((string)request["header"]["requestId"], "commandResponse"), body });
                // The mPendingKey check keeps a replaced enableencryption answer from switching
                // the ciphers on.
                if (command.StartsWith("enableencryption") && mPendingKey != null)
                {
                    // The answer goes out in plain text; all after it is encrypted.
                    mDecrypt = new Cfb8(mPendingKey, false);
                    // Decryption starts before the reply goes out, ready for the app's next
                    // encrypted message. Encryption is set inside the send lock right after the
                    // reply is written, so no other send can slip in between.
                    await SendText(reply, () => mEncrypt = new Cfb8(mPendingKey, true));
                }
                else
                {
                    await SendText(reply);
                }
            }
        }

        private byte[] mPendingKey;

        private object AnswerKeyExchange(JObject request)
        {
            // Splitting on quotes puts the first quoted value at index 1 and the second at index
            // 3: the app's public key and the salt.
            string[] parts = ((string)request["body"]["commandLine"]).Split('"');
            byte[] appKey = Convert.FromBase64String(parts[1]);
            byte[] salt = Convert.FromBase64String(parts[3]);
            using (ECDiffieHellman ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP384))
            using (ECDiffieHellman peer = ECDiffieHellman.Create())
            {
                // The curve comes from the imported key info, not from how peer was created.
                peer.ImportSubjectPublicKeyInfo(appKey, out _);
                byte[] secret = ecdh.DeriveRawSecretAgreement(peer.PublicKey);
                // SHA-256 gives 32 bytes, which makes the Cfb8 ciphers use AES-256.
                mPendingKey = SHA256.HashData(salt.Concat(secret).ToArray());
                return new { statusCode = 0, publicKey = Convert.ToBase64String(ecdh.ExportSubjectPublicKeyInfo()) };
            }
        }

        private static object Header(string requestId, string purpose)
        {
            // Events get this header too, with the purpose changed but messageType unchanged.
            return new { requestId, messagePurpose = purpose, version = 1, messageType = "commandResponse" };
        }

        public Task SendEvent(string eventName, object properties)
        {
            return SendRaw(new { header = Header(Guid.NewGuid().ToString(), "event"), body = new { eventName, properties } });
        }

        public Task SendRaw(object message)
        {
            return SendText(JsonConvert.SerializeObject(message));
        }

        public async Task SendText(string text, Action afterSend = null)
        {
            await mSendLock.WaitAsync();
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                if (mEncrypt != null)
                {
                    // Encrypted messages go out as binary frames, plain ones as text frames.
                    await mSocket.SendAsync(new ArraySegment<byte>(mEncrypt.Process(bytes)), WebSocketMessageType.Binary, true, CancellationToken.None);
                }
                else
                {
                    await mSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                afterSend?.Invoke();
            }
            finally
            {
                mSendLock.Release();
            }
        }

        /// <summary>
        /// The commands received so far, in order.
        /// </summary>
        public List<string> Commands
        {
            // The list is rebuilt from the queue on each read, so it is a snapshot that later
            // arrivals do not change.
            get { return Received.Select(r => (string)r["body"]?["commandLine"]).Where(c => c != null).ToList(); }
        }

        public void WaitForCommand(string prefix, int seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            // This polls every 20 ms and fails the test after the limit, listing what did arrive.
            while (!Commands.Any(c => c.StartsWith(prefix)))
            {
                Assert.True(DateTime.UtcNow < end, "game never got " + prefix + "; got: " + string.Join(", ", Commands));
                Thread.Sleep(20);
            }
        }

        public void Close()
        {
            // Only the close frame is sent; the receive loop then takes the app's close reply and
            // sets Closed.
            mSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
        }

        public void Dispose()
        {
            mSocket.Dispose();
            mTcp.Dispose();
        }

        /// <summary>
        /// AES-256 in CFB8: each byte is XORed with the first byte of the encrypted shift
        /// register, which then takes in the cipher byte.
        /// </summary>
        private class Cfb8
        {
            private readonly Aes mAes = Aes.Create();
            private readonly byte[] mRegister;
            private readonly bool mEncrypting;

            public Cfb8(byte[] key, bool encrypting)
            {
                mAes.Key = key;
                // The first 16 bytes of the key also serve as the starting register, so both sides
                // must start from the same key.
                mRegister = key.Take(16).ToArray();
                mEncrypting = encrypting;
            }

            public byte[] Process(byte[] input)
            {
                byte[] output = new byte[input.Length];
                for (int i = 0; i < input.Length; i++)
                {
                    // One ECB block encryption is made per byte, and only its first byte is used.
                    byte mask = mAes.EncryptEcb(mRegister, PaddingMode.None)[0];
                    output[i] = (byte)(input[i] ^ mask);
                    Array.Copy(mRegister, 1, mRegister, 0, 15);
                    // The register takes in the cipher byte, which is the output when encrypting
                    // and the input when decrypting. That keeps both sides' registers equal.
                    mRegister[15] = mEncrypting ? output[i] : input[i];
                }
                return output;
            }
        }
    }

    /// <summary>
    /// The game's UDP side: it answers discovery pings with a pong naming the world, and connect
    /// requests with the set answer, recording them.
    /// </summary>
    public class FakeGameUdp : IDisposable
    {
        private readonly UdpClient mUdp;
        public string WorldName = "World";
        public string Version = "1.14";
        public int Players = 1, MaxPlayers = 30;
        public bool AnswerPings = true;
        /// <summary>
        /// Null: connect requests get no answer.
        /// </summary>
        public bool? Accept = true;
        public ConcurrentQueue<JObject> ConnectRequests { get; } = new ConcurrentQueue<JObject>();
        public int Port { get; }

        public FakeGameUdp(string address, int port = 0)
        {
            mUdp = new UdpClient(new IPEndPoint(IPAddress.Parse(address), port));
            // Port 0 lets the OS pick, so the port actually bound is read back for tests to use.
            Port = ((IPEndPoint)mUdp.Client.LocalEndPoint).Port;
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (true)
            {
                UdpReceiveResult received;
                try
                {
                    received = await mUdp.ReceiveAsync();
                }
                catch (Exception)
                {
                    // A failed receive, such as after Dispose, stops serving.
                    return;
                }
                byte[] data = received.Buffer;
                // Only 33-byte packets starting 0x01 count as pings; any other packet is parsed as
                // a JSON connect request.
                if (data.Length == 33 && data[0] == 0x01)
                {
                    if (AnswerPings)
                    {
                        byte[] text = Encoding.UTF8.GetBytes("MCPE;" + WorldName + ";100;" + Version + ";" + Players + ";" + MaxPlayers + ";1;Level;Survival");
                        var pong = new List<byte> { 0x1C };
                        // The pong is 0x1C, ping bytes 1 to 8, eight zero bytes, ping bytes 9 to
                        // 24, then the text length as two bytes high first, then the text.
                        pong.AddRange(data.Skip(1).Take(8));
                        pong.AddRange(new byte[8]);
                        pong.AddRange(data.Skip(9).Take(16));
                        pong.Add((byte)(text.Length >> 8));
                        pong.Add((byte)text.Length);
                        pong.AddRange(text);
                        await mUdp.SendAsync(pong.ToArray(), pong.Count, received.RemoteEndPoint);
                    }
                }
                else
                {
                    ConnectRequests.Enqueue(JObject.Parse(Encoding.UTF8.GetString(data)));
                    // A connect request is recorded even when no answer is sent.
                    if (Accept != null)
                    {
                        byte[] answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { accepted = Accept.Value }));
                        await mUdp.SendAsync(answer, answer.Length, received.RemoteEndPoint);
                    }
                }
            }
        }

        public void Dispose()
        {
            mUdp.Dispose();
        }
    }
}
