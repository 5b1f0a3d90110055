/*
 * A message with no payload that only reports the Logoff type.
 */
using V.DB;
using V.DB.Messages;
using V.DB.Payload;

namespace V.DB.Messages
{
	public struct Logoff : IMessage
	{
		public MessageTypes GetMessageType() => MessageTypes.Logoff;
	}
}
