/*
 * A push message whose path segments are stored serialized in its payload, plus a static matcher
 * that compares a message path with a subscription path.
 */
using V.DB;
using V.DB.Messages;
using V.DB.Payload;

namespace V.DB.Messages
{
	public struct PushPath : IPushMessage
	{
		public PushMatchTypes MatchType => PushMatchTypes.ExactOrSmaller;
		public IPayload Payload { get; set; }

		public int PathId { get; set; }
		public int SubscriptionId { get; set; }

		public string[] PathParts
		{
			get => Payload.Deserialize<string[]>();
			set { Payload = BytePayload.FromObject(value, false); Payload.Hook(); }
		}

		public MessageTypes GetMessageType() => MessageTypes.PushPath;

		public int GetSubscriptionId() => SubscriptionId;

		/// <summary>
		/// Checks segments from startIndex to the end of the subscription path, with wildcards
		/// matching any segment. For subscription [a,*,c], message [a,b] gives NeedsFilter, [a,b,d]
		/// gives None, and [a,b,c,x] gives ExactOrSmaller.
		/// </summary>
		public static PushMatchTypes TryMatch(int startIndex, string[] messagePath, string[] subscriptionPath)
		{
			for (int i = startIndex; i < subscriptionPath.Length; i++)
			{
				//if client path ends before subscription then it needs filter
				if (messagePath.Length <= i)
					return PushMatchTypes.NeedsFilter;

				//check for wildcord or equality
				if (subscriptionPath[i] != FlexObject.Wildcard && subscriptionPath[i] != messagePath[i])
					return PushMatchTypes.None;
			}
			return PushMatchTypes.ExactOrSmaller;
		}
	}
}
