using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
	// The classic skirmish AI (ClassicSkirmishAI) sorting a minimal level's groups when it takes them over.
	public class SkirmishClassicTests
	{
		static UnitGroup Group(string name, UnitGroup.UnitGroupType type, Vector3 at, UnitPrototype proto, int count)
		{
			var g = new GameObject(name).AddComponent<UnitGroup>();
			g.name = name;
			g.type = type;
			g.transform.position = at;
			for (int i = 0; i < count; i++)
				g.AddUnit(UnitsKit.Create(proto, at + new Vector3(3 * i, 0, 3), PlayerId.Player2), false);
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
	}
}
