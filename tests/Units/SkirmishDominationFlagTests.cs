using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Tests
{
	// The domination (Normal) skirmish AI as GameLogic makes and runs it: each group goes for the flag
	// nearest to it that its team lacks and no other group goes for, defenders hold the flag next to them.
	public class SkirmishDominationFlagTests
	{
		static UnitGroup Group(string name, UnitGroup.UnitGroupType type, Vector3 at)
		{
			var g = new GameObject(name).AddComponent<UnitGroup>();
			g.name = name;
			g.type = type;
			g.transform.position = at;
			g.AddUnit(UnitsKit.Create(UnitsKit.Prototype(UnitType.Infantry), at, PlayerId.Player2), false);
			return g;
		}

		static ServerUnit Flag(UnitPrototype proto, float x, float z, PlayerId owner)
		{
			var flag = UnitsKit.Create(proto, new Vector3(x, 0, z), owner);
			flag.state.captureState = 1f;
			return flag;
		}

		// Server ticks of 0.05 s, as GameLogic.ServerUpdate runs every skirmish AI.
		static void Run(SkirmishAI ai, int ticks)
		{
			for (int i = 0; i < ticks; i++)
				UnitsKit.InTick(ai.ServerUpdate);
		}

		[Fact]
		public void GroupsGoForTheNearestFlagTheTeamLacksThatNoOtherGroupTakesAndDefendersHoldTheirs()
		{
			var logic = UnitsKit.LiveWorld();
			Multiplayer.instance.lobbySettings.gameType = GameType.Normal;
			var proto = UnitsKit.Prototype(UnitType.Dummy, subtype: Subtype.Captureable);
			proto.drivers = new DriverInfo[0];
			var west = Flag(proto, -40, 0, PlayerId.Player1);
			var east = Flag(proto, 50, 0, PlayerId.Player1);
			var north = Flag(proto, 0, 60, PlayerId.Player2);
			var main = Group("Main", UnitGroup.UnitGroupType.Freelancer, new Vector3(-10, 0, 0));
			var second = Group("Second", UnitGroup.UnitGroupType.Freelancer, new Vector3(-5, 0, 0));
			var guard = Group("Guard", UnitGroup.UnitGroupType.Defender, new Vector3(0, 0, 50));
			var ai = (NormalSkirmishAI)logic.GetCreateNormalSkirmishAI(TeamId.Team2, new List<UnitGroup> { main, second, guard });
			ai.ServerStart();

			// Team 2's first choice comes 0.2 + 2 s after the start.
			Run(ai, 40);
			Assert.Null(ai.allGroups[0].targetCapturable);
			Run(ai, 10);
			Assert.Same(west, ai.allGroups[0].targetCapturable.unit);
			Assert.Equal(UnitGroup.GroupAICommandType.CaptureFlagWithMove, main.GetCurrentCommandType());
			// West is nearer to the second group too, but the main group goes for it first.
			Assert.Same(east, ai.allGroups[1].targetCapturable.unit);
			Assert.Equal(UnitGroup.GroupAICommandType.CaptureFlagWithMove, second.GetCurrentCommandType());
			Assert.Same(north, ai.allGroups[2].targetCapturable.unit);
			Assert.Equal(UnitGroup.GroupAICommandType.DefendFlagWithMove, guard.GetCurrentCommandType());

			// West taken: a second later the main group goes on to the only flag still lacking, though
			// another group goes for it; once every flag is held it holds the nearest.
			west.state.player = PlayerId.Player2;
			Run(ai, 20);
			Assert.Same(east, ai.allGroups[0].targetCapturable.unit);
			Assert.Same(east, ai.allGroups[1].targetCapturable.unit);
			east.state.player = PlayerId.Player2;
			Run(ai, 20);
			Assert.Same(west, ai.allGroups[0].targetCapturable.unit);
			Assert.Equal(UnitGroup.GroupAICommandType.DefendFlagWithMove, main.GetCurrentCommandType());
			Assert.Equal(3, ai.NumOfOwnedRealFlags);
		}
	}
}
