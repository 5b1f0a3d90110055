/*
 * Tests a request monitor that sends orders over an in-memory hub and matches the results pulsed
 * back, using a fake back end that answers only requests under "orders". The Monitor helper must
 * run first in each test: it subscribes the back end, builds the monitor and calls Setup. Async
 * calls await the matched result or a timeout. Sync calls return at once and report through the
 * pulse handler, which here appends to _pulsed. xUnit builds a new instance per test, so the hub
 * and both lists start empty each time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using V.DB.Execution;
using V.DB.Stubs;
using Xunit;

namespace V.DB.Tests
{
    public class PulseExecutionMonitorTests
    {
        /// <summary>
        /// RId is the request id the monitor keys on; the tests expect Verb to be PUT for create,
        /// PATCH for update and DELETE for delete.
        /// </summary>
        public class Order
        {
            public long RId { get; set; }
            public string Verb { get; set; }
        }

        readonly DataHub _hub = new DataHub();
        /// <summary>
        /// One "Verb RId" entry per order that reached the back end.
        /// </summary>
        readonly List<string> _backEnd = new List<string>();
        /// <summary>
        /// One "RId Result" entry per pulse handler call.
        /// </summary>
        readonly List<string> _pulsed = new List<string>();

        // A back end that takes the orders under "orders" and pulses Success to `resultPath`.
        async Task<PulseExecutionMonitor<Order>> Monitor(PulseMonitorOptions options, Func<Order, Token<RequestResult>, Task> pulseHandler = null, string resultPath = "created")
        {
            // Only requests sent under "orders" get an answer, so any other path, such as
            // "nowhere", never gets a result and is how timeouts are produced.
            await _hub.Subscribe.ToValue<Order>(VTypes.Request, token =>
            {
                _backEnd.Add($"{token.Value.Verb} {token.Value.RId}");
                // The result carries the order's RId and is pulsed on resultPath, which the
                // options must list for that kind of request, e.g. "created" for creates.
                _hub.Pulse(new RequestResult { RId = token.Value.RId, Result = RequestResultTypes.Success, ResourceURI = new[] { "orders", $"{token.Value.RId}" } }, resultPath);
            }, "orders");
            var monitor = new PulseExecutionMonitor<Order>(_hub, options);
            // Setup has to run before any request; a monitor that skips it throws, as the
            // duplicate-id test shows.
            await monitor.Setup(pulseHandler);
            return monitor;
        }

        Task Pulsed(Order request, Token<RequestResult> token)
        {
            // Locked because sync results and timeouts reach the handler outside the test's flow.
            lock (_pulsed)
            {
                _pulsed.Add($"{request.RId} {token.Value.Result}");
            }
            return Task.CompletedTask;
        }

        [Fact]
        public async Task CreateAsyncGetsTheResultPulsedBack()
        {
            var monitor = await Monitor(new PulseMonitorOptions(new[] { "created" }));

            var result = await monitor.CreateAsync(new Order { RId = 1 }, 5000, "orders");

            Assert.Equal((1L, RequestResultTypes.Success), (result.RId, result.Result));
            // TTT is expected to be a positive time taken.
            Assert.True(result.TTT > 0);
            Assert.Equal(new[] { "PUT 1" }, _backEnd);
            // Without the persist option a successful result is not kept after it is returned.
            Assert.False(monitor.TryGetResult(1, out _));
        }

        [Fact]
        public async Task CreateAsyncTimesOutWhenNothingAnswers()
        {
            var monitor = await Monitor(new PulseMonitorOptions(new[] { "created" }));

            // Nothing answers under "nowhere", so after 50 ms the result is Timeout, and that
            // result stays retrievable by id.
            var result = await monitor.CreateAsync(new Order { RId = 2 }, 50, "nowhere");

            Assert.Equal((2L, RequestResultTypes.Timeout), (result.RId, result.Result));
            Assert.True(monitor.TryGetResult(2, out var kept));
            Assert.Equal(RequestResultTypes.Timeout, kept.Result);
        }

        [Fact]
        public async Task SyncCreateReportsThroughThePulseHandler()
        {
            var monitor = await Monitor(new PulseMonitorOptions(new[] { "created" }), Pulsed);

            monitor.Create(new Order { RId = 3 }, 5000, "orders");
            monitor.Create(new Order { RId = 4 }, 50, "nowhere");
            // Create does not wait, so this polls every 50 ms for at most 100 rounds (5 seconds)
            // until both handler calls arrive.
            for (int i = 0; i < 100 && _pulsed.Count < 2; i++)
            {
                await Task.Delay(50);
            }

            Assert.Equal(new[] { "3 Success", "4 Timeout" }, _pulsed);
            // Once its timeout has been reported, request 4 is no longer tracked.
            Assert.False(monitor.TryGetRequest(4, out _));
        }

        [Fact]
        public async Task SyncCreateNeedsAPulseHandler()
        {
            var monitor = await Monitor(new PulseMonitorOptions(new[] { "created" }));

            // A sync Create without a pulse handler throws straight away rather than returning.
            var error = Assert.Throws<Exception>(() => monitor.Create(new Order { RId = 5 }, 50, "orders"));
            Assert.StartsWith("Synchronous requests", error.Message);
        }

        [Fact]
        public async Task UpdateAndDeleteUseTheirOwnResultPath()
        {
            // The second list holds the result paths for update and delete; the back end pulses on
            // "changed" to match it.
            var monitor = await Monitor(new PulseMonitorOptions(new[] { "created" }, new[] { "changed" }), Pulsed, "changed");

            Assert.Equal(RequestResultTypes.Success, (await monitor.UpdateAsync(new Order { RId = 6 }, 5000, "orders")).Result);
            Assert.Equal(RequestResultTypes.Success, (await monitor.DeleteAsync(new Order { RId = 7 }, 5000, "orders")).Result);
            monitor.Update(new Order { RId = 8 }, 5000, "orders");
            monitor.Delete(new Order { RId = 9 }, 5000, "orders");

            Assert.Equal(new[] { "PATCH 6", "DELETE 7", "PATCH 8", "DELETE 9" }, _backEnd);
            Assert.Equal(new[] { "6 Success", "7 Success", "8 Success", "9 Success" }, _pulsed);
        }

        [Fact]
        public async Task UpdateAndDeleteNeedTheirResultPath()
        {
            var monitor = await Monitor(new PulseMonitorOptions(new[] { "created" }), Pulsed);

            // With no update or delete result path, all four calls throw, and _backEnd stays
            // empty, so nothing was sent.
            await Assert.ThrowsAsync<Exception>(() => monitor.UpdateAsync(new Order { RId = 10 }, 50, "orders"));
            await Assert.ThrowsAsync<Exception>(() => monitor.DeleteAsync(new Order { RId = 10 }, 50, "orders"));
            Assert.Throws<Exception>(() => monitor.Update(new Order { RId = 10 }, 50, "orders"));
            Assert.Throws<Exception>(() => monitor.Delete(new Order { RId = 10 }, 50, "orders"));
            Assert.Empty(_backEnd);
        }

        [Fact]
        public async Task RefusesADuplicateIdAndACallBeforeSetup()
        {
            var monitor = await Monitor(new PulseMonitorOptions(new[] { "created" }));
            // Not awaited; with no answer it stays pending and keeps id 11 registered.
            var pending = monitor.CreateAsync(new Order { RId = 11 }, 5000, "nowhere");

            var error = await Assert.ThrowsAsync<Exception>(() => monitor.CreateAsync(new Order { RId = 11 }, 5000, "nowhere"));
            Assert.StartsWith("Request Id was Duplicated", error.Message);
            // Clear cancels the pending task, which then faults with an
            // OperationCanceledException.
            monitor.Clear();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => pending);

            // This overload takes the result paths directly, and Setup is never called.
            var notSetUp = new PulseExecutionMonitor<Order>(_hub, new[] { "created" });
            error = await Assert.ThrowsAsync<Exception>(() => notSetUp.CreateAsync(new Order { RId = 12 }, 50, "orders"));
            Assert.StartsWith("Monitor must be initilialized", error.Message);
        }

        [Fact]
        public async Task PersistRequestsKeepsTheirResults()
        {
            // The third argument turns on persisting, so unlike the first test the success result
            // is still there afterwards.
            var monitor = await Monitor(new PulseMonitorOptions(new[] { "created" }, null, true));

            await monitor.CreateAsync(new Order { RId = 13 }, 5000, "orders");

            Assert.True(monitor.TryGetResult(13, out var result));
            Assert.Equal(RequestResultTypes.Success, result.Result);
        }

        [Fact]
        public async Task RequestsAreFoundByIdAndUriUntilCleared()
        {
            var monitor = await Monitor(new PulseMonitorOptions(new[] { "created" }));
            var first = monitor.CreateAsync(new Order { RId = 14 }, 5000, "nowhere");
            var second = monitor.CreateAsync(new Order { RId = 15 }, 5000, "nowhere");

            Assert.True(monitor.TryGetRequest(14, out var request));
            Assert.Equal("PUT", request.Verb);
            Assert.True(monitor.TryRequestsByUri(new[] { "nowhere" }, out var requests));
            Assert.Equal(2, requests.Length);
            Assert.Contains("14", monitor.PrintReqById());

            // ClearByRId returns the removed request's URI, and null for an id it no longer holds.
            Assert.Equal(new[] { "nowhere" }, monitor.ClearByRId(14));
            Assert.Null(monitor.ClearByRId(14));
            Assert.False(monitor.TryGetRequest(14, out _));
            monitor.ClearByRId(15);
            // The lookup by URI fails once both requests under it are removed.
            Assert.False(monitor.TryRequestsByUri(new[] { "nowhere" }, out _));
            monitor.Clear();
        }

        [Fact]
        public async Task DisposeCancelsWhatIsPending()
        {
            var monitor = await Monitor(new PulseMonitorOptions(new[] { "created" }));
            var pending = monitor.CreateAsync(new Order { RId = 16 }, 5000, "nowhere");

            // Dispose cancels the pending call, resets Initialized and forgets the request.
            monitor.Dispose();

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => pending);
            Assert.False(monitor.Initialized);
            Assert.False(monitor.TryGetRequest(16, out _));
        }

        [Fact]
        public async Task PulseHandlerErrorIsThrownByTheNextCall()
        {
            // The handler's exception does not fail CreateAsync; it is rethrown by the next call
            // on the monitor, and only once.
            var monitor = await Monitor(new PulseMonitorOptions(new[] { "created" }), (request, token) => throw new InvalidOperationException("handler failed"));

            await monitor.CreateAsync(new Order { RId = 17 }, 5000, "orders");

            Assert.Throws<InvalidOperationException>(() => monitor.TryGetRequest(17, out _));
            Assert.False(monitor.TryGetRequest(17, out _));
        }
    }
}
