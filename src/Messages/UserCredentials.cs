/*
 * Login data read from an Auth payload: user, password, connection and hub names, a version, and
 * connection options.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using V.DB;
using V.DB.Messages;
using V.DB.Payload;

namespace V.DB.Messages
{
	public class ConnectionOptions
	{
		/// <summary>
		/// Off unless set.
		/// </summary>
		public bool ReadByWebSockets { get; set; } = false;
	}

	public struct UserCredentials
	{
		public string User { get; set; }
		public string Password { get; set; }
		public string ConnectionName { get; set; }
		public string TargetHubName { get; set; }
		public uint Version { get; set; }
		public ConnectionOptions Options { get; set; }
	}
}
