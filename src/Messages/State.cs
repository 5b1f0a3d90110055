/*
 * A state message sent as MessageTypes.State. Its static factories set the path id, path parts and
 * payload, plus a FlexObjectToken derived from the path.
 */
using Newtonsoft.Json;
using V.DB;
using V.DB.Messages;
using V.DB.Payload;

namespace V.DB.Messages
{
	public struct State : IClientWriteMessage
	{
		/// <summary>
		/// The CreateOnce overloads use VPath.NoCacheId, while the Create overloads that take path
		/// segments use VPath.TempId.
		/// </summary>
		static public State CreateOnce(IPayload payload, params string[] path)
		{
			return Create(payload, new VPath(VPath.NoCacheId, path));
		}

		static public State CreateOnce<T>(T data, params string[] path)
		{
			return Create<T>(data, new VPath(VPath.NoCacheId, path), true);
		}

		static public State Create(IPayload payload, params string[] path)
		{
			return new State { PathId = VPath.TempId, PathParts = path, Payload = payload, Token = FlexObjectTokenizer<IPayload>.GetToken(new VPath(VPath.TempId, path)) };
		}

		static public State Create<T>(T data, params string[] path)
		{
			return Create<T>(data, new VPath(VPath.TempId, path), true);
		}

		static public State Create(IPayload payload, VPath path)
		{
			return new State { PathId = path.PathId, PathParts = path.PathParts, Payload = payload, Token = FlexObjectTokenizer<IPayload>.GetToken(path) };
		}

		/// <summary>
		/// delaySerialization defaults to true and is passed to BytePayload.FromObject. The token
		/// is built for T here, and for IPayload in the payload overloads.
		/// </summary>
		static public State Create<T>(T data, VPath path, bool delaySerialization = true)
		{
			return new State { PathId = path.PathId, PathParts = path.PathParts, Payload = BytePayload.FromObject(data, delaySerialization), Token = FlexObjectTokenizer<T>.GetToken(path) };
		}

		public int ClientId { get; set; }
		public int PathId { get; set; }
		public string[] PathParts { get; set; }
		public IPayload Payload { get; set; }

		/// <summary>
		/// Token and HasToken are excluded from JSON serialization.
		/// </summary>
		[JsonIgnore]
		internal FlexObjectToken Token { get; set; }

		/// <summary>
		/// False for a default token, as on a State built with an initializer instead of a factory.
		/// </summary>
		[JsonIgnore]
		internal bool HasToken { get => Token.Path != null && Token.Path.PathParts != null; }

		public MessageTypes GetMessageType() => MessageTypes.State;

		public int GetSubscriptionId() => 0;
	}
}
