/*
 * Defines an echo pair of an id and TS, and a ping push message that stores the pair as a
 * serialized payload. The pair is deserialized again on each read.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using V.DB;
using V.DB.Messages;
using V.DB.Payload;

namespace V.DB.Messages
{
	public readonly struct Echo
	{
		public readonly int Id;
		public readonly long TS;

		/// <summary>
		/// Lets Json.NET fill the readonly fields through this constructor.
		/// </summary>
		[JsonConstructor]
		public Echo(int id, long tS)
		{
			Id = id;
			TS = tS;
		}
	}

	public struct Ping : IPushMessage
	{
		public Echo Echo
		{
			get => Payload.Deserialize<Echo>();
			set { Payload = BytePayload.FromObject(value, false); Payload.Hook(); }
		}

		public IPayload Payload { get; set; }
		public int SubscriptionId => 0;
		public int PathId { get; set; }
		public string[] PathParts { get; set; }
		public MessageTypes GetMessageType() => MessageTypes.Ping;

		public int GetSubscriptionId() => 0;
	}
}
