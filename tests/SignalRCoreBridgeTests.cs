/*
 * Drives SignalRCoreBridge against a real hub started in-process from HubServer.Program, with a
 * separate port for each test. The constructor routes the bridge's two callbacks into blocking
 * queues. Tests read those queues back with timeouts through Next and Receive, which turns
 * asynchronous reports into ordered assertions. xUnit builds a new instance for each test, so
 * every test gets a fresh bridge, queues and token source, and Dispose cancels it and stops any
 * hub.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using HexagonUpdater.Models;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace SignalRCore.Tests
{
    public class SignalRCoreBridgeTests : IDisposable
    {
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private readonly BlockingCollection<bool> _states = new BlockingCollection<bool>();
        private readonly BlockingCollection<string> _messages = new BlockingCollection<string>();
        private readonly SignalRCoreBridge _bridge;
        private WebApplication _hub;

        public SignalRCoreBridgeTests()
        {
            _bridge = new SignalRCoreBridge { ConnectionStageChangedAction = _states.Add, MessageReceivedAction = _messages.Add };
        }

        [Fact]
        public async Task ConnectsAsUserAndReceivesOnlyItsMessages()
        {
            _hub = await StartHub(5301);
            await Initialize(5301);

            Assert.True(_bridge.IsConnected);
            Assert.True(Next(_states, 1));
            Assert.Equal("hello", Receive("hello"));
            // Sent to another user: if it reached alice, the next Receive would take "other" first
            // and the equality with "again" would fail.
            await HubServer.Program.SendAsync(_hub, "bob", "other");
            Assert.Equal("again", Receive("again"));
        }

        [Fact]
        public async Task RetriesUntilTheServerIsThere()
        {
            // Not awaited: nothing listens on this port for about a second, so the bridge must
            // keep retrying until the hub below answers.
            Task initialization = Initialize(5302);
            await Task.Delay(1000);
            _hub = await StartHub(5302);

            await initialization.WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Equal("hello", Receive("hello"));
        }

        [Fact]
        public async Task ReconnectsByItselfAfterADrop()
        {
            _hub = await StartHub(5303);
            await Initialize(5303);
            Assert.True(Next(_states, 1));

            await _hub.StopAsync();
            // The drop must be reported as false within 5 seconds, and the restarted hub joined
            // again without another Initialize call.
            Assert.False(Next(_states, 5));
            _hub = await StartHub(5303);

            Assert.True(Next(_states, 20));
            Assert.Equal("again", Receive("again"));
        }

        [Fact]
        public async Task CancellingEndsTheRetriesQuietly()
        {
            Task initialization = Initialize(5304);
            await Task.Delay(500);
            _cancellation.Cancel();

            await initialization.WaitAsync(TimeSpan.FromSeconds(5));
            // A token that is already cancelled connects nothing either.
            await Initialize(5304);
            Assert.False(_bridge.IsConnected);
            // An empty queue shows neither call ever reported a stage change.
            Assert.Empty(_states);
        }

        [Fact]
        public async Task BackoffDelayStaysValidForAVeryLargeAttempt()
        {
            // Math.Pow(2, int.MaxValue) is infinity, so the bound clamps to 60000 and Random.Next
            // gets a valid range; the cancelled token ends the delay at once.
            await Assert.ThrowsAsync<TaskCanceledException>(() => RandomTimer.BackoffDelay(int.MaxValue, new CancellationToken(true), 2000, 60000));
        }

        public void Dispose()
        {
            _cancellation.Cancel();
            // _hub stays null when a test never started a hub; Wait keeps disposal synchronous
            // until the server stops.
            _hub?.StopAsync().Wait();
        }

        private Task Initialize(int i_Port)
        {
            return _bridge.InitializeSignalR(new SignalRConfiguration { SignalRUrl = $"http://127.0.0.1:{i_Port}/hub/" }, "alice", _cancellation.Token);
        }

        private static Task<WebApplication> StartHub(int i_Port)
        {
            return HubServer.Program.StartAsync(new[] { "--urls", $"http://127.0.0.1:{i_Port}" });
        }

        // The hub files a connection just after the handshake that ends StartAsync, so the first
        // sends may find no one.
        private string Receive(string i_Message)
        {
            // At most 5 sends with 1-second waits, so a silent hub yields null after about 5
            // seconds.
            for (int i = 0; i < 5; i++)
            {
                HubServer.Program.SendAsync(_hub, "alice", i_Message).Wait();
                if (_messages.TryTake(out string message, TimeSpan.FromSeconds(1)))
                {
                    return message;
                }
            }

            return null;
        }

        private static T Next<T>(BlockingCollection<T> i_Items, int i_Seconds)
        {
            // A missing report fails the test here instead of yielding default(T).
            Assert.True(i_Items.TryTake(out T item, TimeSpan.FromSeconds(i_Seconds)));
            return item;
        }
    }
}
