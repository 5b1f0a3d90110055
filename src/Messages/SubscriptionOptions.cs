/*
 * Subscription settings: the value type and path to watch, sort keys and direction, and a result
 * cap.
 */
using System;

namespace V.DB.Messages
{
	public struct SubscriptionOptions
	{
		public VTypes Type { get; set; }
		public string[] Path { get; set; }
		public string[] OrderBy { get; set; }
		public OrderDirection OrderDirection { get; set; }
		public int MaxCount { get; set; }
	}
}
