/*
 * A delete message for a path that carries no payload. Its PathId always reads VPath.NoCacheId,
 * and setting it has no effect.
 */
using V.DB;
using V.DB.Messages;
using V.DB.Payload;

namespace V.DB.Messages
{
	public struct Delete : IClientWriteMessage
	{
		public Delete(params string[] path) { PathParts = path; ClientId = 0; }

		public int ClientId { get; set; }
		public int PathId { get { return VPath.NoCacheId; } set { } }
		public string[] PathParts { get; set; }

		public IPayload Payload => null;

		public MessageTypes GetMessageType() => MessageTypes.Delete;

		public int GetSubscriptionId() => 0;
	}
}
