/*
 * Tests the hub's subscription manager: typed state and pulse subscriptions on wildcard paths, raw
 * subscriptions, and the low-level push messages the manager resolves by path id. State
 * subscriptions first replay matching stored state as Snapshot tokens, then deliver Update and
 * Delete tokens while keeping CurrentState in step. See turns each token into "TokenType path
 * value" in _seen, so each test compares exact delivery order. Other tests cover unsubscribing,
 * moving a subscription to a second hub with Repeat, cancelling on Dispose and logging handler
 * errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using V.DB.Messages;
using V.DB.Payload;
using V.DB.PubSub;
using V.DB.Stubs;
using Xunit;

namespace V.DB.Tests
{
    public class SubscriptionTests
    {
        readonly DataHub _hub = new DataHub();
        readonly List<string> _seen = new List<string>();

        /// <summary>
        /// Describe prints an Item as Name:Count and anything else through string interpolation, so
        /// a null value prints as nothing and delete lines end with a space.
        /// </summary>
        void See<T>(Token<T> token) => _seen.Add($"{token.Type} {string.Join("/", token.Path)} {Describe(token.Value)}");

        static string Describe(object value) => value is Item item ? $"{item.Name}:{item.Count}" : $"{value}";

        /// <summary>
        /// "*" matches one level under "items", so state under "other" is never delivered.
        /// </summary>
        Task<IVSubscription<Item>> SubscribeItems(VTypes type = VTypes.State) => _hub.Subscribe.ToValue<Item>(type, See, "items", "*");

        [Fact]
        public async Task StateSubscriptionGetsItsSnapshotThenUpdates()
        {
            _hub.State(new Item { Name = "a", Count = 1 }, "items", "a");
            _hub.State(new Item { Name = "x" }, "other", "x");

            var sub = await SubscribeItems();
            // Awaiting the snapshot before writing b is what makes a arrive as Snapshot and b as
            // Update.
            await sub.SnapshotComplete();
            _hub.State(new Item { Name = "b", Count = 2 }, "items", "b");

            Assert.Equal(new[] { "Snapshot items/a a:1", "Update items/b b:2" }, _seen);
            Assert.True(sub.IsSnapshotComplete);
            // CurrentState is looked up with a new array, so its keys match by path content.
            Assert.Equal(2, sub.CurrentState[new[] { "items", "b" }].Value.Count);
        }

        [Fact]
        public async Task DeeperUpdatesMergeAndDeletesRemove()
        {
            var sub = await SubscribeItems();
            _hub.State(new Item { Name = "a", Count = 1 }, "items", "a");
            // A write to a deeper path merges into the stored item at items/a, while the token
            // carries the deeper path.
            _hub.State(5, "items", "a", "Count");
            Assert.Equal(5, sub.CurrentState[new[] { "items", "a" }].Value.Count);

            // Deleting the field resets Count to 0 and keeps the item; deleting the item then
            // removes its entry.
            _hub.DeleteState("items", "a", "Count");
            Assert.Equal(0, sub.CurrentState[new[] { "items", "a" }].Value.Count);
            _hub.DeleteState("items", "a");
            Assert.Empty(sub.CurrentState);

            Assert.Equal(new[] { "Update items/a a:1", "Update items/a/Count a:5", "Delete items/a/Count a:0", "Delete items/a " }, _seen);
        }

        [Fact]
        public async Task DeleteAboveTheRouteReachesEachKey()
        {
            var sub = await SubscribeItems();
            _hub.State(new Item { Name = "a" }, "items", "a");
            _hub.State(new Item { Name = "b" }, "items", "b");
            _seen.Clear();

            // A delete above the subscribed route yields one Delete per stored key, in no fixed
            // order, so the result is sorted before comparing.
            _hub.DeleteState("items");

            Assert.Equal(new[] { "Delete items/a ", "Delete items/b " }, _seen.OrderBy(x => x));
            Assert.Empty(sub.CurrentState);
        }

        [Fact]
        public async Task StateAsPulseKeepsNoState()
        {
            _hub.State(new Item { Name = "a", Count = 1 }, "items", "a");
            var sub = await SubscribeItems(VTypes.StateAsPulse);
            _hub.State(5, "items", "a", "Count");
            _hub.DeleteState("items", "a");

            // StateAsPulse reports its type as State but keeps no CurrentState.
            Assert.Equal(VTypes.State, sub.Type);
            Assert.Empty(sub.CurrentState);
            // The deeper update arrives as an Item with only Count set, not merged with a, hence
            // ":5".
            Assert.Equal(new[] { "Snapshot items/a a:1", "Update items/a/Count :5", "Delete items/a " }, _seen);
        }

        [Fact]
        public async Task ToAsyncValueTakesSubscriptionOptions()
        {
            _hub.State(new Item { Name = "a" }, "items", "a");
            var options = new SubscriptionOptions { Type = VTypes.State, Path = new[] { "items", "*" } };
            var sub = await _hub.Subscribe.ToAsyncValue<Item>(options, token =>
            {
                See(token);
                return Task.CompletedTask;
            });
            _hub.State(new Item { Name = "b" }, "items", "b");

            // Count prints 0 because these items were stored without a Count.
            Assert.Equal(new[] { "Snapshot items/a a:0", "Update items/b b:0" }, _seen);
            Assert.Equal(2, sub.CurrentState.Count);
        }

        [Fact]
        public async Task ToValueRefusesAnAsyncLambda()
        {
            // ToValue throws an ArgumentException for an async lambda; ToAsyncValue is the
            // overload for those.
            var error = await Assert.ThrowsAsync<ArgumentException>(() => _hub.Subscribe.ToValue<Item>(VTypes.State, async token => await Task.Yield(), "items"));
            Assert.Contains("Async overload", error.Message);
        }

        [Fact]
        public async Task UnsubscribeStopsDelivery()
        {
            var sub = await SubscribeItems();
            await sub.Unsubscribe();
            _hub.State(new Item { Name = "a" }, "items", "a");

            Assert.Empty(_seen);
            Assert.False(sub.IsActive);
            // After Unsubscribe the state is dropped to null, not just emptied.
            Assert.Null(sub.CurrentState);
            await sub.UnsubscribeComplete();
        }

        [Fact]
        public async Task RepeatMovesTheSubscriptionAndItsStateToAnotherHub()
        {
            _hub.State(new Item { Name = "a" }, "items", "a");
            var sub = await SubscribeItems();
            var other = new DataHub("other");

            // Repeat moves the subscription onto the other hub's manager and keeps the state
            // already collected, so a from the first hub sits beside b from the second.
            await ((IVSubscriptionHandler)sub).Repeat(other.Subscribe);
            other.State(new Item { Name = "b" }, "items", "b");
            Assert.Equal(new[] { "a", "b" }, sub.CurrentState.Values.Select(x => x.Value.Name).OrderBy(x => x));

            await sub.Unsubscribe();
            other.State(new Item { Name = "c" }, "items", "c");
            // Nothing arrives after Unsubscribe, and the second hub's empty snapshot adds no
            // lines.
            Assert.Equal(new[] { "Snapshot items/a a:0", "Update items/b b:0" }, _seen);
        }

        [Fact]
        public async Task DisposeCancelsAPendingSnapshot()
        {
            var done = await SubscribeItems();
            _hub.State(new Item { Name = "a" }, "items", "a");
            // This handler disposes the hub on its first snapshot token, so this subscription's
            // snapshot is cancelled, while the one whose snapshot has already completed stays
            // active.
            var pending = await _hub.Subscribe.ToValue<Item>(VTypes.State, token => _hub.Dispose(), "items", "*");

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => pending.SnapshotComplete());
            Assert.False(pending.IsActive);
            Assert.True(done.IsActive);
            await done.SnapshotComplete();
        }

        [Fact]
        public async Task RawSubscriptionHandsOnEachPush()
        {
            _hub.State(1, "raw", "a");
            var sub = await _hub.Subscribe.ToRaw(VTypes.State, (type, tokenType, path, payload) =>
                _seen.Add($"{type} {tokenType} {string.Join("/", path)} {payload?.ToString()}"), "raw", "*");
            _hub.State(2, "raw", "b");
            _hub.DeleteState("raw", "a");
            await sub.Unsubscribe();
            _hub.State(3, "raw", "c");

            Assert.Equal(new[] { "State Snapshot raw/a 1", "State Update raw/b 2", "State Delete raw/a " }, _seen);
            Assert.False(sub.IsActive);
        }

        [Fact]
        public async Task RawHandlerErrorIsLogged()
        {
            var console = Console.Out;
            var output = new StringWriter();
            // Console output is captured to check the logged error and is restored in the finally
            // block, so a failing test still puts the console back.
            Console.SetOut(output);
            try
            {
                // The handler's exception does not escape Pulse; it is written to the console with
                // the hub and token type.
                await _hub.Subscribe.ToRaw(VTypes.Pulse, (type, tokenType, path, payload) => throw new InvalidOperationException("boom"), "raw");
                _hub.Pulse(1, "raw");
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("hub - Pulse SubError", output.ToString());
            Assert.Contains("boom", output.ToString());
        }

        [Fact]
        public async Task ReceiveAsyncResolvesStoredPathIds()
        {
            // Cast to the concrete manager to reach ReceiveAsync and the subscription table.
            var manager = (VSubscriptionManager)_hub.Subscribe;
            await manager.ToValue<int>(VTypes.Pulse, See, "ids", "*");
            // The hub is new, so the subscription just made is the only one.
            var id = manager.Subscriptions.Keys.Single();

            // A PushPath registers path parts under a PathId for that subscription, and later
            // PushData or PushDelete messages name only the id; a negative id works too.
            await manager.ReceiveAsync(new PushPath { PathId = 5, SubscriptionId = id, PathParts = new[] { "ids", "five" } });
            await manager.ReceiveAsync(new PushData { PathId = 5, SubscriptionId = id, Payload = BytePayload.FromObject(5) });
            await manager.ReceiveAsync(new PushPath { PathId = -2, SubscriptionId = id, PathParts = new[] { "ids", "two" } });
            await manager.ReceiveAsync(new PushData { PathId = -2, SubscriptionId = id, Payload = BytePayload.FromObject(2) });
            // A path with no data after it delivers nothing.
            await manager.ReceiveAsync(new PushPath { PathId = 0, SubscriptionId = id, PathParts = new[] { "ids", "zero" } });
            // The delete's value is the int default, 0.
            await manager.ReceiveAsync(new PushDelete { PathId = 5, SubscriptionId = id });
            Assert.Equal(new[] { "Update ids/five 5", "Update ids/two 2", "Delete ids/five 0" }, _seen);

            // Data for a PathId that was never registered throws.
            var error = await Assert.ThrowsAsync<Exception>(() => manager.ReceiveAsync(new PushData { PathId = 9, SubscriptionId = id, Payload = BytePayload.FromObject(9) }));
            Assert.StartsWith("Path was not known", error.Message);
        }

        [Fact]
        public async Task PushForAnUnknownSubscriptionIsIgnored()
        {
            var manager = (VSubscriptionManager)_hub.Subscribe;
            // IgnoredCount is static and shared with other tests, so this checks growth from a
            // baseline.
            var ignored = VSubscriptionManager.IgnoredCount;

            await manager.ReceiveAsync(new PushPath { PathId = 0, SubscriptionId = 99, PathParts = new[] { "x" } });
            await manager.ReceiveAsync(new PushData { PathId = 0, SubscriptionId = 99, Payload = BytePayload.FromObject(1) });
            await manager.ReceiveAsync(new PushDelete { PathId = 0, SubscriptionId = 99 });

            // Of the three pushes for a subscription id nobody holds, none throws and the count
            // rises by exactly two.
            Assert.Equal(ignored + 2, VSubscriptionManager.IgnoredCount);
        }
    }
}
