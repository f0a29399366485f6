/*
 * Spawns one m.reinf unit for Player2 at L_spawn and attack-moves it to L_freelance_base, where
 * any ungrouped Player2 unit that arrives joins G_freelance; Victory waits for stateObj1 to reach
 * 2.
 */
using UnityEngine;

[System.Serializable]
public class group_test_Obj1 : ObjectiveLogic
{
		private int stateObj1;
		private Marker markerObj1;
		private ServerUnit unitTemp;

		private group_test m;

		public override void OnStart()
		{
				m = (group_test)(MonoBehaviourSingleton<Mission>.instance);
			
				stateObj1 = 1;
				markerObj1 = objective.AddMarker("L_start", MarkerType.Normal, MarkerSize.Large);
				unitTemp = CreateUnit (m.reinf, "L_spawn", PlayerId.Player2);
				AttackMoveToLocation (unitTemp, "L_freelance_base", MoveMode.Normal, null);
	}



	public override void OnServerUpdate()
	{
				if (stateObj1 == 2) {
						markerObj1.Destroy ();
						Victory ();
				}
	}


	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
				if (locationName == "L_freelance_base" && unit.state.player == PlayerId.Player2) {
						// Only units without a group are reassigned, so units that already belong
						// to a group keep it.
						if (unit.unitGroup == null) {							
								SetUnitGroup (unit, "G_freelance");
						}
				}
	}	
}
