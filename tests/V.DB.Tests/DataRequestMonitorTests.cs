/*
 * Tests DataRequestMonitor.Execute against the in-memory DataHub. Each test's Execute helper first
 * subscribes a fake back end to requests on "rows". That back end answers a request by pulsing the
 * DataResponsePart values the test supplies, on the same path, and only then does the helper await
 * the monitor. Failures surface as an AggregateException, and the tests look at its InnerException
 * for the lost-rows message or a TimeoutException.
 */
using System;
using System.Threading.Tasks;
using V.DB.DataRequests;
using V.DB.Stubs;
using Xunit;

namespace V.DB.Tests
{
    public class DataRequestMonitorTests
    {
        readonly DataHub _hub = new DataHub();

        // A back end that answers each request under "rows" with the parts `answer` makes of it.
        async Task<string[]> Execute(Func<string, DataResponsePart<string>[]> answer, int timeout = 5000)
        {
            // This subscription must exist before Execute publishes the request, because the hub
            // pushes a write only to the subscriptions already in its list.
            await _hub.Subscribe.ToValue<DataRequest<string>>(VTypes.Request, token =>
            {
                // The request's ClientId is handed to `answer` so each part can echo it back;
                // parts carrying another client id are what the monitor must skip.
                foreach (var part in answer(token.Value.ClientId))
                {
                    _hub.Pulse(part, "rows");
                }
            }, "rows");
            return await DataRequestMonitor.Execute<string, string>(_hub, "query", timeout, "rows");
        }

        /// <summary>
        /// Each row's text is "row N", so an assertion on the gathered rows also checks their
        /// order; every part defaults to response id 1.
        /// </summary>
        static DataResponsePart<string> Part(string clientId, int row, int count, int responseId = 1) =>
            new DataResponsePart<string> { ClientId = clientId, ResponseId = responseId, CurrentRow = row, RowCount = count, Row = $"row {row}" };

        [Fact]
        public async Task ExecuteGathersTheRowsInOrder()
        {
            var rows = await Execute(id => new[] { Part(id, 1, 3), Part(id, 2, 3), Part(id, 3, 3) });

            Assert.Equal(new[] { "row 1", "row 2", "row 3" }, rows);
        }

        [Fact]
        public async Task ExecuteTakesZeroRows()
        {
            Assert.Empty(await Execute(id => new[] { Part(id, 0, 0) }));
        }

        [Fact]
        public async Task RepliesForAnotherClientOrResponseAreIgnored()
        {
            // "other" is dropped for its client id, and Part(id, 2, 2, 9) is dropped because its
            // response id 9 is not the 1 of the accepted parts, leaving rows 1 and 2 of 2.
            var rows = await Execute(id => new[] { Part("other", 1, 1), Part(id, 1, 2), Part(id, 2, 2, 9), Part(id, 2, 2) });

            Assert.Equal(new[] { "row 1", "row 2" }, rows);
        }

        [Theory]
        [InlineData(2, 3)]
        [InlineData(1, 3)]
        public async Task LostRowsFailTheRequest(int first, int second)
        {
            var error = await Assert.ThrowsAsync<AggregateException>(() => Execute(id => new[] { Part(id, first, 3), Part(id, second, 3) }));

            Assert.StartsWith("The firts records were lost", error.InnerException.Message);
        }

        [Fact]
        public async Task ExecuteTimesOutWhenNothingAnswers()
        {
            // No parts are sent, and the 50 limit keeps this test short compared with the 5000
            // default.
            var error = await Assert.ThrowsAsync<AggregateException>(() => Execute(id => new DataResponsePart<string>[0], 50));

            Assert.IsType<TimeoutException>(error.InnerException);
        }
    }
}
