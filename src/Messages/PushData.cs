/*
 * A push message that delivers a payload for one path, named by numeric id and by parts, to the
 * subscription in SubscriptionId.
 */
using V.DB;
using V.DB.Messages;
using V.DB.Payload;

namespace V.DB.Messages
{
	public struct PushData : IPushMessage
	{
		public IPayload Payload { get; set; }
		public int PathId { get; set; }
		public int SubscriptionId { get; set; }
		public string[] PathParts { get; set; }
		public MessageTypes GetMessageType() => MessageTypes.PushData;

		public int GetSubscriptionId() => SubscriptionId;
	}
}
