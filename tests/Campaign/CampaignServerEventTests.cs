using System;
using System.Reflection;
using UnityEngine;
using Xunit;
using Engine = UnityEngine.StandIn.Player;

namespace Tests
{
	// Review of first-commit rules in the Review3 range (MissionHelper, Mission, InGameUI, ...).
	public class CampaignServerEventTests : IDisposable
	{
		public void Dispose() { Engine.Reset(); }

		// MissionHelper.EnableServerEvent grows currentServerEvents to the enum's length when the event
		// lies past its end, as an array restored from a save made before newer events existed does.
		[Fact]
		public void EnableServerEventGrowsAShortArrayFromAnOlderSave()
		{
			var helper = new GameObject("MissionHelper").AddComponent<MissionHelper>();
			var field = typeof(MissionHelper).GetField("currentServerEvents", BindingFlags.Instance | BindingFlags.NonPublic);
			field.SetValue(helper, new bool[] { true });   // the saved state: only AmmoLow known, and on
			var last = (TutorialServerEventType)(Enum.GetValues(typeof(TutorialServerEventType)).Length - 1);

			helper.EnableServerEvent(last);

			Assert.True(helper.IsServerEventActive(last));
			Assert.True(helper.IsServerEventActive(TutorialServerEventType.AmmoLow));   // earlier state kept
			Assert.False(helper.IsServerEventActive(TutorialServerEventType.CombatEnded));
		}
	}
}
