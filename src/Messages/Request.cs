/*
 * Defines the author record attached to requests and the request message. That message is sent as
 * MessageTypes.Queue, with its data serialized into a byte payload at construction.
 */
using V.DB;
using V.DB.Messages;
using V.DB.Payload;

namespace V.DB.Messages
{
	public readonly struct RequestAuthor
	{
		/// <summary>
		/// The name includes the surrounding double quotes, as a key appears in JSON text.
		/// </summary>
		public static readonly string PropertyName = "\"_Author\"";

		public readonly string IpAddress;
		public readonly string UserId;
		public readonly SessionModes Mode;

		public RequestAuthor(string ipAddress, string userId, SessionModes mode)
		{
			IpAddress = ipAddress;
			UserId = userId;
			Mode = mode;
		}
	}

	public struct Request : IClientWriteMessage
	{
		public Request(object data, params string[] path)
		{
			PathId = VPath.TempId;
			PathParts = path;
			Payload = BytePayload.FromObject(data, false);
			ClientId = 0;
		}

		public Request(object data, bool once, params string[] path)
		{
			// Only the PathId choice depends on once; PathParts is assigned in both cases.
			if (once)
				PathId = VPath.NoCacheId; else PathId = VPath.TempId; PathParts = path;
			Payload = BytePayload.FromObject(data, false);
			ClientId = 0;
		}
		public Request(object data, VPath path)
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

		public MessageTypes GetMessageType() => MessageTypes.Queue;

		public int GetSubscriptionId() => 0;
	}
}
