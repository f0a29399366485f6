using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;
using Engine = UnityEngine.StandIn.Player;

namespace Tests
{
	// VehicleFeedback.UpdateStoredUnits seats visible gunners on the vehicle's gunner_NN points in crew order;
	// a point left null by a gap in the numbering is skipped, so the next gunner takes the next real point.
	public class UnitsVehicleSeatTests : IDisposable
	{
		public void Dispose() => Engine.Reset();

		[Fact]
		public void GunnersSkipAGapInTheGunnerPoints()
		{
			var logic = UnitsKit.World();
			var crewProto = UnitsKit.Prototype(UnitType.Infantry);
			var vehicle = logic.clientUnitByIndex[UnitsKit.Create(UnitsKit.Prototype(UnitType.Armor), Vector3.zero).unitIdx];
			var crew = new[] { UnitsKit.Create(crewProto, new Vector3(5, 0, 0)), UnitsKit.Create(crewProto, new Vector3(8, 0, 0)) };
			var feedback = vehicle.gameObject.AddComponent<VehicleFeedback>();
			feedback.unit = vehicle;
			// gunner_01 and gunner_03, as ClientStart collects them: slot 1 stays null.
			var points = new List<GameObject> { new GameObject("gunner_01"), null, new GameObject("gunner_03") };
			typeof(VehicleFeedback).GetField("gunners", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(feedback, points);
			for (int i = 0; i < crew.Length; i++)
				vehicle.state.crewState[i] = new UnitState.CrewManagerState { seatType = SeatType.Gunner, visible = true, unit = crew[i].unitIdx };

			feedback.UpdateStoredUnits();

			Assert.Same(points[0].transform, logic.clientUnitByIndex[crew[0].unitIdx].transform.parent);
			Assert.Same(points[2].transform, logic.clientUnitByIndex[crew[1].unitIdx].transform.parent);
		}
	}
}
