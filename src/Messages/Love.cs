/*
 * A message carrying any payload, tagged with the Love message type.
 */
using V.DB;
using V.DB.Messages;
using V.DB.Payload;

namespace V.DB.Messages
{
	public struct Love : IPayloadMessage
	{
		public IPayload Payload { get; set; }
		public MessageTypes GetMessageType() => MessageTypes.Love;
	}
}
