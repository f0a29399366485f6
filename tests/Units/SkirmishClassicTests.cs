using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
	// The classic skirmish AI (ClassicSkirmishAI) sorting a minimal level's groups when it takes them over.
	public class SkirmishClassicTests
	{
		static UnitGroup Group(string name, UnitGroup.UnitGroupType type, Vector3 at, UnitPrototype proto, int count, PlayerId player = PlayerId.Player2)
		{
			var g = new GameObject(name).AddComponent<UnitGroup>();
			g.name = name;
			g.type = type;
			g.transform.position = at;
			for (int i = 0; i < count; i++)
				g.AddUnit(UnitsKit.Create(proto, at + new Vector3(3 * i, 0, 3), player), false);
			return g;
		}

		[Fact]
		public void ScoutsJoinTheMainGroupAndDefendersGuardTheFlagTheyStandOn()
		{
			UnitsKit.LiveWorld();
			var flagProto = UnitsKit.Prototype(UnitType.ClassicZeppelin);
			flagProto.drivers = new DriverInfo[0];
			var flag = UnitsKit.Create(flagProto, new Vector3(40, 0, 40), PlayerId.Player2);
			var rifle = UnitsKit.Prototype(UnitType.Infantry);
			var main = Group("Main", UnitGroup.UnitGroupType.Freelancer, new Vector3(-40, 0, -40), rifle, 1);
			var scouts = Group("Scouts", UnitGroup.UnitGroupType.Scout, new Vector3(-20, 0, -40), rifle, 2);
			var defenders = Group("Defenders", UnitGroup.UnitGroupType.Defender, new Vector3(40.5f, 0, 40), rifle, 1);
			var far = Group("Far", UnitGroup.UnitGroupType.Defender, new Vector3(42f, 0, 40), rifle, 1);
			var support = Group("Support", UnitGroup.UnitGroupType.Support, new Vector3(0, 0, -40), rifle, 1);
			var scoutUnits = scouts.units.ToArray();

			var ai = new ClassicSkirmishAI(TeamId.Team2, new System.Collections.Generic.List<UnitGroup> { main, scouts, defenders, far, support });

			// The flag on the map is known; scouts go into the main group of their player, which will use vehicles.
			Assert.Same(flag, ai.zeppelins.Single().unit);
			Assert.Equal(3, main.units.Count);
			Assert.All(scoutUnits, u => Assert.Contains(u, main.units));
			Assert.True(main.vehicleUsage);
			// A defender group within 1 m of a flag guards it; one farther off guards nothing.
			var guards = ai.allGroups.Where(g => g.groupType == ClassicSkirmishAI.SkirmishGroupType.Guard).ToList();
			Assert.Equal(2, guards.Count);
			Assert.Same(flag, guards.Single(g => g.unitGroup == defenders).TargetZeppelin.unit);
			Assert.Null(guards.Single(g => g.unitGroup == far).TargetZeppelin);
			// Every group but support is the AI's to steer: freelancers that neither call nor give help.
			foreach (var g in new[] { main, scouts, defenders, far })
			{
				Assert.Equal(UnitGroup.UnitGroupType.Freelancer, g.type);
				Assert.Equal(UnitGroup.CourageLevel.Fanatic, g.helpAskingCourage);
				Assert.Equal(0f, g.helpGivingRadius);
			}
			Assert.Equal(UnitGroup.UnitGroupType.Support, support.type);
			Assert.Equal(4, ai.allGroups.Count); // main, two guards, support: the scout group is not one of its own
		}

		[Fact]
		public void AnEasyComputerOnOneTeamLeavesTheHardOneOnTheOtherItsFourCapturerGroups()
		{
			var logic = UnitsKit.LiveWorld();
			logic.multiplayerPrototype = ScriptableObject.CreateInstance<MultiplayerPrototype>();
			logic.multiplayerPrototype.capturerUnitGroupPrefab = new GameObject("Capturers", typeof(UnitGroup));
			ClassicSkirmishAI.numberOfCapturerGroups = 4; // as a classic match sets it at its start
			logic.OnCreatePlayer(PlayerId.Player3);
			var (hard, easy) = (logic.players[1], logic.players[2]);
			(hard.aiStrength, easy.aiStrength, easy.team) = (Player.AIStrength.Hard, Player.AIStrength.Easy, TeamId.Team1);
			var rifle = UnitsKit.Prototype(UnitType.Infantry);
			var easyAI = new ClassicSkirmishAI(TeamId.Team1, new System.Collections.Generic.List<UnitGroup> { Group("EasyMain", UnitGroup.UnitGroupType.Freelancer, new Vector3(-40, 0, -40), rifle, 1, easy.ident) });
			var hardAI = new ClassicSkirmishAI(TeamId.Team2, new System.Collections.Generic.List<UnitGroup> { Group("HardMain", UnitGroup.UnitGroupType.Freelancer, new Vector3(40, 0, 40), rifle, 1) });

			easyAI.ServerStart();
			hardAI.ServerStart();

			int Capturers(ClassicSkirmishAI ai) => ai.allGroups.Count(g => g.groupType == ClassicSkirmishAI.SkirmishGroupType.Capturer);
			Assert.Equal((Player.AIStrength.Easy, 2), (easyAI.AIStrength, Capturers(easyAI)));
			Assert.Equal((Player.AIStrength.Hard, 4), (hardAI.AIStrength, Capturers(hardAI)));
		}
	}
}
