/*
 * Tests the request path between the app and a fake game: replies, errors, telemetry
 * subscriptions, link closing, encryption, and the queue's ordering and timing. StartWithGame
 * starts an app that accepts any address and connects a game that answers time queries. Probe is a
 * message whose SendRequest only appends its name to a shared list. The queue tests can therefore
 * read the dispatch order without any link. Requests are sent inside Platform.Run, and outcomes
 * are awaited with Platform.WaitUntil.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using CompanionApp.MCJson;
using Xunit;

namespace CompanionApp.Tests
{
    public class RequestQueueTests : AppTest
    {
        private FakeGame StartWithGame()
        {
            StartApp(new CompanionApp(Platform));
            App.API.RegisterShouldAccept(address => true);
            FakeGame game = ConnectGame();
            // The reply body is text, and the time read from it is the 1234 asserted in the tests.
            game.Answers["time query"] = request => new { statusCode = 0, body = "Day is 1234" };
            return game;
        }

        /// <summary>
        /// Appends its name at the moment the queue dispatches it, so the list holds dispatch
        /// order.
        /// </summary>
        private class Probe : MCMessage
        {
            private readonly string mName;
            private readonly List<string> mSent;
            public Probe(string name, List<string> sent) { mName = name; mSent = sent; }
            public override void SendRequest() { mSent.Add(mName); }
        }

        [Fact]
        public void RequestsRepliesErrorsEventsAndCloseTravelTheLink()
        {
            FakeGame game = StartWithGame();
            var subscriber = Platform.Run(() => new MCAPISubscriber(App.API, Platform.DebugLog));
            var replies = new List<KeyValuePair<TimeResponse, TimeRequest>>();
            var errors = new List<KeyValuePair<MCMessage, MCAPI.MessageError>>();
            var joins = new List<PlayerJoin>();
            subscriber.OnTimeResponse += (response, request) => replies.Add(new KeyValuePair<TimeResponse, TimeRequest>(response, request));
            subscriber.OnMessageError += (request, error) => errors.Add(new KeyValuePair<MCMessage, MCAPI.MessageError>(request, error));
            subscriber.OnPlayerJoin += joins.Add;

            var timeRequest = new TimeRequest(MCTimeType.Daytime);
            // The reply must come back paired with this very request object.
            Platform.Run(() => MCMessage.Send(timeRequest, MCRequestPriority.High));
            Platform.WaitUntil(() => replies.Count == 1);
            Assert.Equal(1234, replies[0].Key.Time);
            Assert.Same(timeRequest, replies[0].Value);
            // Single also proves that no other command went to the game.
            Assert.Equal("time query daytime", game.Commands.Single());

            // This status code must reach OnMessageError as the error's ErrorCode, together with
            // the failed request.
            game.Answers["say"] = request => new { statusCode = MCAPI.MessageError.CheatsDisabled, statusMessage = "no cheats" };
            Platform.Run(() => MCMessage.Send(new SayRequest("hi"), MCRequestPriority.Medium));
            Platform.WaitUntil(() => errors.Count == 1);
            Assert.IsType<SayRequest>(errors[0].Key);
            Assert.Equal(MCAPI.MessageError.CheatsDisabled, errors[0].Value.ErrorCode);

            Platform.Run(() => subscriber.Subscribe(MCAPI.TelemetryType.PlayerJoin));
            // The null-conditional lets messages that have no body fail the check instead of
            // throwing.
            Platform.WaitUntil(() => game.Received.Any(r => (string)r["body"]?["eventName"] == "PlayerJoin"));
            game.SendEvent("PlayerJoin", new { PlayerId = "p1", PlayerName = "Alex", PosX = 1, PosY = 2, PosZ = 3, PlayerYRot = 90, PlayerColor = "ff0000", Dimension = 0 }).Wait();
            Platform.WaitUntil(() => joins.Count == 1);
            Assert.Equal("Alex", joins[0].JoinedPlayer.Name);
            // The colour string is read as hex, so "ff0000" gives 0xff0000.
            Assert.Equal(0xff0000, joins[0].JoinedPlayer.Color);
            // UnInit must send an unsubscribe for the event that was subscribed.
            Platform.Run(() => subscriber.UnInit());
            Platform.WaitUntil(() => game.Received.Any(r => (string)r["header"]["messagePurpose"] == "unsubscribe" && (string)r["body"]["eventName"] == "PlayerJoin"));

            // Text that is not JSON makes the app close the link.
            game.SendText("this is not json").Wait();
            game.WaitForCommand("closewebsocket");

            // With the link closed, a Low request delayed by 60 seconds stays queued; below, 0.5
            // means at least 500 ms, so the unit is seconds. game.Close must then empty both the
            // queued and the pending counts.
            Platform.Run(() => MCMessage.Send(new PlayersRequest(), MCRequestPriority.Low, 60));
            Assert.Equal(1, App.Requests.QueuedRequests);
            Assert.True(App.Requests.PendingRequests > 0);
            game.Close();
            Platform.WaitUntil(() => App.Requests.QueuedRequests == 0 && App.Requests.PendingRequests == 0);
        }

        [Fact]
        public void EncryptionCoversBothDirections()
        {
            FakeGame game = StartWithGame();
            var subscriber = Platform.Run(() => new MCAPISubscriber(App.API, Platform.DebugLog));
            var times = new List<int>();
            subscriber.OnTimeResponse += (response, request) => times.Add(response.Time);

            bool? enabled = null;
            Platform.Run(() => App.EnableEncryption(ok => enabled = ok));
            Platform.WaitUntil(() => enabled != null);
            Assert.True(enabled);
            Assert.True(game.Encrypted);

            Platform.Run(() => MCMessage.Send(new TimeRequest(MCTimeType.Daytime), MCRequestPriority.High));
            Platform.WaitUntil(() => times.Count == 1);
            Assert.Equal(1234, times[0]);
            // The enableencryption command carries more words after its name, so only that first
            // word is compared. The time query must come after it.
            Assert.Equal(new[] { "enableencryption", "time query daytime" }, game.Commands.Select(c => c.Split(' ')[0] == "enableencryption" ? "enableencryption" : c));
        }

        [Fact]
        public void UnreadableGameKeyFailsTheExchangeAndClosesTheLink()
        {
            FakeGame game = StartWithGame();
            // The game answers with a publicKey that the app cannot use as a key.
            game.Answers["enableencryption"] = request => new { statusCode = 0, publicKey = "bm90IGEga2V5" };

            bool? enabled = null;
            Platform.Run(() => App.EnableEncryption(ok => enabled = ok));
            Platform.WaitUntil(() => enabled != null);
            Assert.False(enabled);
            // A failed exchange must also close the link.
            game.WaitForCommand("closewebsocket");
        }

        [Fact]
        public void QueueSendsHighThenMediumThenLowEachInOrder()
        {
            StartApp(new CompanionApp(Platform));
            var sent = new List<string>();
            Platform.Run(() =>
            {
                MCMessage.Send(new Probe("low1", sent), MCRequestPriority.Low);
                MCMessage.Send(new Probe("medium", sent), MCRequestPriority.Medium);
                MCMessage.Send(new Probe("low2", sent), MCRequestPriority.Low);
                MCMessage.Send(new Probe("high", sent), MCRequestPriority.High);
            });
            Platform.WaitUntil(() => sent.Count == 4);
            // Priority decides first. Within one priority, order of sending decides, so low1 goes
            // before low2.
            Assert.Equal(new[] { "high", "medium", "low1", "low2" }, sent);
        }

        [Fact]
        public void QueueHoldsDelayedRequestsDropsRefusedOnesAndClears()
        {
            StartApp(new CompanionApp(Platform));
            var sent = new List<string>();
            var watch = Stopwatch.StartNew();
            long delayedAt = 0;
            Platform.Run(() =>
            {
                // After the priority come a delay in seconds and a check that runs before sending.
                // "delayed" waits half a second and its check returns true. "refused" has a check
                // that returns false, so it is dropped and never sent.
                MCMessage.Send(new Probe("delayed", sent), MCRequestPriority.High, 0.5f, () => { delayedAt = watch.ElapsedMilliseconds; return true; });
                MCMessage.Send(new Probe("refused", sent), MCRequestPriority.High, 0, () => false);
                MCMessage.Send(new Probe("now", sent), MCRequestPriority.Low);
            });
            Platform.WaitUntil(() => sent.Count == 2);
            // "now" goes first despite being Low, because both High requests are held back or
            // dropped.
            Assert.Equal(new[] { "now", "delayed" }, sent);
            // The check ran only after the half-second delay had passed.
            Assert.True(delayedAt >= 500);

            // Queued with a 0.3 s delay, then removed by Clear before it is due. The 600 ms sleep
            // outlasts the delay, so the count staying at 2 shows it never went out.
            Platform.Run(() => MCMessage.Send(new Probe("cleared", sent), MCRequestPriority.High, 0.3f));
            App.Requests.Clear();
            Thread.Sleep(600);
            Platform.WaitUntil(() => App.Requests.QueuedRequests == 0);
            Assert.Equal(2, sent.Count);
        }
    }
}
