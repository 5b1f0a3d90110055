/*
 * Holds the fixed settings for a pulse monitor: the path for create requests, an optional path for
 * update and delete requests, and whether requests are persisted.
 */
using V.DB;
using V.DB.Execution;
using V.DB.Messages;
using V.DB.PubSub;

namespace V.DB.Execution
{
	public class PulseMonitorOptions
	{
		/// <summary>
		/// Chains to the full constructor with no update/delete path and persistence off.
		/// </summary>
		public PulseMonitorOptions(string[] createRequestPath) : this(createRequestPath, null, false) { }
		public PulseMonitorOptions(string[] createRequestPath, string[] updateDeleteRequestPath, bool persistRequests = false)
		{
			CreateRequestPath = createRequestPath;
			UpdateDeleteRequestPath = updateDeleteRequestPath;
			PersistRequests = persistRequests;
		}

		public string[] CreateRequestPath { get; }
		public string[] UpdateDeleteRequestPath { get; }
		public bool PersistRequests { get; }
	}

}
