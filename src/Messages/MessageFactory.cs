/*
 * Turns a message type into a message value. CreateClientMessage builds the push, snapshot,
 * unsubscribe and ping types, filling path and subscription ids where they apply, and passes any
 * other type to CreateMessage.
 */
using V.DB;
using V.DB.Messages;
using V.DB.Payload;

namespace V.DB.Messages
{
	static public class MessageFactory
	{
		public static IMessage CreateClientMessage(MessageTypes type, int pathId, int subscriptionId, IPayload payload)
		{
			switch (type)
			{
				case MessageTypes.PushDelete: return new PushDelete { PathId = pathId, SubscriptionId = subscriptionId };
				case MessageTypes.PushData: return new PushData { PathId = pathId, SubscriptionId = subscriptionId, Payload = payload };
				case MessageTypes.PushPath: return new PushPath { PathId = pathId, Payload = payload, SubscriptionId = subscriptionId };
				case MessageTypes.SnaphotComplete: return new SnapshotComplete { SubscriptionId = subscriptionId };
				case MessageTypes.UnsubscribeComplete: return new UnsubscribeComplete { SubscriptionId = subscriptionId };
				// Ping gets a default value, so pathId and payload are ignored.
				case MessageTypes.Ping: return default(Ping);
				default: return CreateMessage(type, payload);
			}
		}

		public static IMessage CreateMessage(MessageTypes type, IPayload payload)
		{
			switch (type)
			{
				case MessageTypes.Auth: return new Auth { Payload = payload };
				case MessageTypes.Logoff:
					return default(Logoff);
				case MessageTypes.Love:
					return new Love { Payload = payload };
				case MessageTypes.NoLove:
					return new NoLove { Payload = payload };
			}

			// Reached by every type not listed in either switch, for example Delete.
			throw new System.Exception(string.Format("Message type not ok => {0}", type));
		}
	}
}
