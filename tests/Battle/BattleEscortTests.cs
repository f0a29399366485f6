using System.Reflection;
using Kite;
using UnityEngine;
using Xunit;

namespace Tests
{
	public class BattleEscortTests
	{
		// Escort.UpdateDefenseQuadrant: "Only the first two living nemeses are used, and the second is
		// weighted by 0.25 when averaging." The quadrant faces the weighted threat around the protege.
		static float EscortRotation(params Vector3[] nemesisPositions)
		{
			BattleFixture.Level();
			var protege = BattleFixture.Unit(UnitType.Vehicle);
			var host = BattleFixture.Unit(UnitType.Vehicle, position: new Vector3(0f, 0f, -100f));
			var nemeses = new ServerUnit[nemesisPositions.Length];
			for (int i = 0; i < nemeses.Length; i++)
				nemeses[i] = BattleFixture.Unit(UnitType.Armor, position: nemesisPositions[i]);
			var escort = new Escort();
			escort.Initialize(host, protege, nemeses, Angle.FromDegrees(0f), 50f, 50f, 5f);
			var update = typeof(Escort).GetMethod("UpdateDefenseQuadrant", BindingFlags.Instance | BindingFlags.NonPublic);
			return ((Angle)update.Invoke(escort, null)).degrees;
		}

		[Fact]
		public void EscortWeighsTheSecondNemesisByAQuarter()
		{
			// A lone threat at 100° (behind right) moves the escort to the back-right quadrant (+90°).
			Vector3 behindRight = (Vector3)(Angle.FromDegrees(100f).ToDir() * 10f);
			Assert.Equal(90f, EscortRotation(behindRight), 3);
			// A second threat 40 ahead adds (0, 10): the weighted threat lies near 50°, so the
			// escort keeps its front-right quadrant.
			Assert.Equal(0f, EscortRotation(behindRight, new Vector3(0f, 0f, 40f)), 3);
		}
	}
}
