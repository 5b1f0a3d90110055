/*
 * A message whose payload holds user credentials, decoded again on each read of Credentials.
 */
using V.DB;
using V.DB.Messages;
using V.DB.Payload;

namespace V.DB.Messages
{
	public struct Auth : IPayloadMessage
	{
		public IPayload Payload { get; set; }
		public UserCredentials Credentials { get { return Payload.Deserialize<UserCredentials>(); } }
		public MessageTypes GetMessageType() => MessageTypes.Auth;
	}
}
