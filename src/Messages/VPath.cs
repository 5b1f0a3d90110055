/*
 * A path reference that pairs a numeric id with its optional parts, plus two reserved id constants
 * marked for JSON to skip.
 */
using Newtonsoft.Json;
using V.DB;
using V.DB.Messages;
using V.DB.Payload;

namespace V.DB.Messages
{
	public class VPath
	{
		[JsonIgnore]
		public const int TempId = 1;
		[JsonIgnore]
		public const int NoCacheId = 0;
		public int PathId;
		public string[] PathParts;

		/// <summary>
		/// The parts may stay null when only the id is known.
		/// </summary>
		public VPath(int pathId, string[] pathPart = null)
		{
			PathId = pathId;
			PathParts = pathPart;
		}
	}
}
