/*
 * Checks how MessageFactory builds client and server messages from a message type, path id,
 * subscription id and payload. It also covers PushPath.TryMatch path matching, Ping's echo payload
 * and the path ids that State.Create and CreateOnce assign.
 */
using System;
using V.DB.Messages;
using V.DB.Payload;
using Xunit;

namespace V.DB.Tests
{
    public class MessageTests
    {
        [Fact]
        public void CreateClientMessageBuildsEachPushType()
        {
            var payload = BytePayload.FromObject(new[] { "a", "b" });

            // PushData keeps the given payload object itself, not a copy.
            var data = (PushData)MessageFactory.CreateClientMessage(MessageTypes.PushData, 3, 4, payload);
            Assert.Equal((3, 4), (data.PathId, data.SubscriptionId));
            Assert.Same(payload, data.Payload);
            // PushPath reads its path parts out of the payload, here the array ["a","b"].
            var path = (PushPath)MessageFactory.CreateClientMessage(MessageTypes.PushPath, 5, 6, payload);
            Assert.Equal(new[] { "a", "b" }, path.PathParts);
            Assert.Equal(6, path.GetSubscriptionId());
            // The message types that carry no data accept a null payload.
            var delete = (PushDelete)MessageFactory.CreateClientMessage(MessageTypes.PushDelete, 7, 8, null);
            Assert.Equal((7, 8), (delete.PathId, delete.SubscriptionId));
            Assert.Equal(9, ((SnapshotComplete)MessageFactory.CreateClientMessage(MessageTypes.SnaphotComplete, 0, 9, null)).SubscriptionId);
            Assert.Equal(10, ((UnsubscribeComplete)MessageFactory.CreateClientMessage(MessageTypes.UnsubscribeComplete, 0, 10, null)).SubscriptionId);
            Assert.IsType<Ping>(MessageFactory.CreateClientMessage(MessageTypes.Ping, 0, 0, null));
            Assert.IsType<Love>(MessageFactory.CreateClientMessage(MessageTypes.Love, 0, 0, null));
        }

        [Fact]
        public void CreateMessageReadsAuthCredentialsAndRefusesUnknownTypes()
        {
            var credentials = BytePayload.FromObject(new UserCredentials { User = "u", Password = "p", Version = 2 });

            // The credentials are read from the payload; Version comes back as the unsigned 2u.
            var auth = (Auth)MessageFactory.CreateMessage(MessageTypes.Auth, credentials);
            Assert.Equal(("u", "p", 2u), (auth.Credentials.User, auth.Credentials.Password, auth.Credentials.Version));
            Assert.IsType<Logoff>(MessageFactory.CreateMessage(MessageTypes.Logoff, null));
            Assert.IsType<NoLove>(MessageFactory.CreateMessage(MessageTypes.NoLove, null));
            // State is not a type that CreateClientMessage builds, so it throws a plain Exception
            // that names the type.
            var error = Assert.Throws<Exception>(() => MessageFactory.CreateClientMessage(MessageTypes.State, 0, 0, null));
            Assert.Equal("Message type not ok => State", error.Message);
        }

        [Fact]
        public void TryMatchComparesPathsWithWildcards()
        {
            // The first path is the message's and the second the subscriber's. "*" matches c's
            // parent b, a message path shorter than the subscription gives NeedsFilter, and a
            // start index of 1 skips the mismatched first element. The DataHub stub delivers on
            // ExactOrSmaller, and for deletes on NeedsFilter too.
            Assert.Equal(PushMatchTypes.ExactOrSmaller, PushPath.TryMatch(0, new[] { "a", "b", "c" }, new[] { "a", "*" }));
            Assert.Equal(PushMatchTypes.NeedsFilter, PushPath.TryMatch(0, new[] { "a" }, new[] { "a", "b" }));
            Assert.Equal(PushMatchTypes.None, PushPath.TryMatch(0, new[] { "a", "c" }, new[] { "a", "b" }));
            Assert.Equal(PushMatchTypes.ExactOrSmaller, PushPath.TryMatch(1, new[] { "x", "b" }, new[] { "a", "b" }));
        }

        [Fact]
        public void PingCarriesItsEcho()
        {
            var ping = new Ping { Echo = new Echo(3, 99L) };

            Assert.Equal(3, ping.Echo.Id);
            // Round trip: the Echo's TS value survives serialization to bytes and back.
            Assert.Equal(99L, BytePayload.FromBytes(ping.Payload.ToArray()).Deserialize<Echo>().TS);
        }

        [Fact]
        public void StateCreateGivesPathIds()
        {
            // Create assigns path id 1 and CreateOnce assigns 0, for both objects and payloads,
            // while the VPath overload keeps the VPath's own id, 7.
            var state = State.Create(5, "a", "b");
            Assert.Equal(1, state.PathId);
            Assert.Equal(new[] { "a", "b" }, state.PathParts);
            Assert.Equal(5, state.Payload.Deserialize<int>());

            Assert.Equal(0, State.CreateOnce(5, "a").PathId);
            Assert.Equal(0, State.CreateOnce(BytePayload.FromObject(5), "a").PathId);
            Assert.Equal(1, State.Create(BytePayload.FromObject(5), "a").PathId);
            Assert.Equal(7, State.Create(6, new VPath(7, new[] { "a" })).PathId);
        }
    }
}
