/*
 * Plain data record for a failure: text lines, connection id and state flags, and a time.
 */
using System;

namespace V.DB.Messages
{
	public struct ExceptionReport
	{
		public string[] Info { get; set; }

		public int ConnectionId { get; set; }
		public bool Connected { get; set; }
		public bool Reconnected { get; set; }
		public bool AutoReconnectEnabled { get; set; }
		public DateTime DateTime { get; set; }
	}
}
