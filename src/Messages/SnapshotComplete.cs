/*
 * A push message with no payload that marks a completed snapshot for the stored SubscriptionId.
 */
using V.DB;
using V.DB.Messages;
using V.DB.Payload;

namespace V.DB.Messages
{
	public struct SnapshotComplete : IPushMessage
	{
		public IPayload Payload => null;
		public int PathId { get; set; }
		public string[] PathParts { get; set; }
		public int SubscriptionId { get; set; }

		public MessageTypes GetMessageType() => MessageTypes.SnaphotComplete;

		public int GetSubscriptionId() => SubscriptionId;
	}
}
