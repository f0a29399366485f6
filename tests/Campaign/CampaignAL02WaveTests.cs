using System;
using UnityEngine;
using Xunit;

namespace Tests
{
	// AL02's enemy waves: a wiped wave group schedules that spawn point's next wave 180 mission seconds later.
	public class CampaignAL02WaveTests : IDisposable
	{
		public void Dispose() { UnityEngine.StandIn.Player.Reset(); }

		static UnitGroup Group(string name)
		{
			var g = new GameObject(name).AddComponent<UnitGroup>();
			g.name = name;
			return g;
		}

		[Fact]
		public void WipedWaveSchedulesNextWave180SecondsLaterAtEverySpawnPoint()
		{
			var m = new GameObject("AL02").AddComponent<AL02>();
			m.missionTimerSec = 400;
			// Names as AL02.Spawn builds them: "G_p2_spawn" + point + "_" + wave number.
			m.OnUnitGroupWipedOut(Group("G_p2_spawn1_1"));
			m.OnUnitGroupWipedOut(Group("G_p2_spawn6_2"));
			Assert.Equal(580UL, m.spawn1Time);   // "wiped at second 400, next wave at 580"
			Assert.Equal(580UL, m.spawn6Time);
		}
	}
}
