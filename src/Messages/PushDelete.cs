/*
 * A push message announcing a deletion at a path for one subscription.
 */
using V.DB;
using V.DB.Messages;
using V.DB.Payload;

namespace V.DB.Messages
{
	public struct PushDelete : IPushMessage
	{
		public int PathId { get; set; }
		public string[] PathParts { get; set; }
		public int SubscriptionId { get; set; }

		public int GetSubscriptionId() => SubscriptionId;

		/// <summary>
		/// Always null, since a delete carries no data.
		/// </summary>
		public IPayload Payload => null;

		public MessageTypes GetMessageType() => MessageTypes.PushDelete;
	}
}
