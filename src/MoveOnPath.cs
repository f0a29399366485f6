/*
 * Runs a convoy test: OnStart creates an Obj1 objective, sends the unit named Lead along TestPath,
 * and chains three followers so each trails the unit before it. On every location entry, Obj1
 * logs, calls Test and increments the mission's counter; Obj2 only logs.
 */
using System;
using UnityEngine;

public class MoveOnPath : Mission
{
	internal int counter = 0;

	internal override void OnStart()
	{
		this.CreateObjective<Obj1>("Capture Location 1", new object[0]);

		// GameObject.Find returns null when no object has the given name, so this throws unless
		// all four named objects exist.
		ServerUnit
			lead = GameObject.Find("Lead").GetComponent<ServerUnit>(),
				f1 = GameObject.Find("Follow1").GetComponent<ServerUnit>(),
				f2 = GameObject.Find("Follow2").GetComponent<ServerUnit>(),
				f3 = GameObject.Find("Follow3").GetComponent<ServerUnit>();

		MoveOnPath(lead, "TestPath", MoveMode.Normal, null);
		FollowUnit(f1, lead);
		FollowUnit(f2, f1);
		FollowUnit(f3, f2);
	}

	internal void Test()
	{
		Debug.Log ("Test\n");
	}

	internal void OnPathFinished(){
		Debug.Log ("OnPathFinished()");
	}

	internal override void OnUnitDied(ServerUnit unit){
		Debug.Log ("OnUnitDied() 1" + unit + "\n");
	}
}

[System.Serializable]
public class Obj1 : ObjectiveLogic
{
		public int b;

		private MoveOnPath mission;

		public override void OnStart(){
				mission = (MoveOnPath)(MonoBehaviourSingleton<Mission>.instance);
		}

		public override void OnUnitEnteredLocation(string locationName, ServerUnit unit){
				Debug.Log ("Obj1 OnUnitEnteredLocation() " + locationName + "\n");

				mission.Test ();
				mission.counter++;
		}

		public override void OnUnitDied(ServerUnit unit){
				Debug.Log ("OnUnitDied() 2" + unit + "\n");
		}

		public override void OnServerUpdate(){}
}

[System.Serializable]
public class Obj2 : ObjectiveLogic
{
	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit){
		Debug.Log ("Obj1 OnUnitEnteredLocation() " + locationName + "\n");
	}

	public override void OnUnitDied(ServerUnit unit){}
}
