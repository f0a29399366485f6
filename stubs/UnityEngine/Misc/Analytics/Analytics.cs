// Stand-in for the Unity engine: Analytics; no analytics service is reachable, so events are dropped and NotInitialized is answered.
using System.Collections.Generic;

namespace UnityEngine.Analytics
{
	public static class Analytics
	{
		public static bool enabled { get; set; }
		public static AnalyticsResult CustomEvent(string customEventName) => AnalyticsResult.NotInitialized;
		public static AnalyticsResult CustomEvent(string customEventName, IDictionary<string, object> eventData) => AnalyticsResult.NotInitialized;
	}
}
