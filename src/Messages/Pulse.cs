/*
 * A message sent as MessageTypes.Pipe whose data is serialized into a byte payload when it is
 * constructed.
 */
using V.DB;
using V.DB.Messages;
using V.DB.Payload;

namespace V.DB.Messages
{
	public struct Pulse : IClientWriteMessage
	{
		public Pulse(object data, params string[] path)
		{
			PathId = VPath.TempId;
			PathParts = path;
			Payload = BytePayload.FromObject(data, false);
			ClientId = 0;
		}
		/// <summary>
		/// When once is true, the path id is VPath.NoCacheId; otherwise it is VPath.TempId, as in
		/// the first constructor.
		/// </summary>
		public Pulse(object data, bool once, params string[] path)
		{
			if (once)
				PathId = VPath.NoCacheId; else PathId = VPath.TempId;
			PathParts = path;
			Payload = BytePayload.FromObject(data, false);
			ClientId = 0;
		}
		public Pulse(object data, VPath path)
		{
			PathId = path.PathId;
			PathParts = path.PathParts;
			Payload = BytePayload.FromObject(data, false);
			ClientId = 0;
		}

		public int ClientId { get; set; }
		public int PathId { get; set; }
		public string[] PathParts { get; set; }
		public IPayload Payload { get; set; }

		public MessageTypes GetMessageType() => MessageTypes.Pipe;

		public int GetSubscriptionId() => 0;
	}
}
