/*
 * Exercises SocketServer on its own, without the app. Incoming messages land in the synchronized
 * queue as UTF-8 bytes, RegisterShouldAccept filters clients by remote address, Broadcast sends to
 * accepted clients, and OnClose reports a dropped client's endpoint. The test also checks that
 * losing a client restarts the listener on a new port and leaves no connections.
 */
using System;
using System.Collections;
using System.Text;
using System.Threading;
using Xunit;

namespace CompanionApp.Tests
{
    public class SocketServerTests
    {
        /// <summary>
        /// Polls up to 250 times at 20 ms, about five seconds, and returns quietly on timeout. The
        /// asserts after each call catch a condition that never came true.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 250 && !condition(); i++)
            {
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void AcceptsAllowedClientQueuesItsMessageAndClosesRefusedOne()
        {
            Queue messages = Queue.Synchronized(new Queue());
            var server = new SocketServer();
            // The dispatch callback runs each action at once on the calling thread, and the log
            // callback discards every message.
            server.Init(messages, action => action(), message => { });
            server.RegisterShouldAccept(address => address == "127.0.0.1");
            string closed = null;
            server.OnClose = endpoint => closed = endpoint;
            try
            {
                using (FakeGame allowed = FakeGame.Connect(server.BoundPort, "127.0.0.1"))
                using (FakeGame refused = FakeGame.Connect(server.BoundPort, "127.0.0.2"))
                using (FakeGame other = FakeGame.Connect(server.BoundPort, "127.0.0.1"))
                {
                    allowed.SendText("{\"hello\":1}").Wait();
                    // Waits for both the allowed client's message and the refused client's close.
                    WaitFor(() => messages.Count > 0 && refused.Closed);
                    Assert.Equal("{\"hello\":1}", Encoding.UTF8.GetString((byte[])messages.Dequeue()));
                    Assert.True(refused.Closed);
                    Assert.False(allowed.Closed);

                    // Broadcast returns true here, where accepted clients are connected; only the
                    // allowed client's copy is checked.
                    Assert.True(server.Broadcast("{\"to\":\"game\"}"));
                    WaitFor(() => !allowed.Received.IsEmpty);
                    Assert.True(allowed.Received.TryDequeue(out var received));
                    Assert.Equal("game", (string)received["to"]);

                    other.SendText("{\"hello\":2}").Wait();
                    WaitFor(() => messages.Count > 0);

                    // A game that drops without a close frame is reported as closed too. The
                    // restart, on a new port, ends the other game's link, which leaves the list too.
                    int port = server.BoundPort;
                    allowed.Dispose();
                    WaitFor(() => closed != null);
                    Assert.StartsWith("127.0.0.1:", closed);
                    WaitFor(() => !server.HasConnections && server.BoundPort != port);
                    Assert.False(server.HasConnections);
                }
            }
            finally
            {
                server.UnInit();
            }
        }
    }
}
