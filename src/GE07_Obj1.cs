/*
 * Runs the first objective. It waits for a Player1 unit to leave L_starter, then counts mission
 * seconds in attackTimerObj1 and launches an enemy air strike and three attack groups at staged
 * times, marking each group's target location. Each attack group is redirected to L_p1_HQ when it
 * reaches its location. After the third attack has started and all three groups are wiped out, the
 * objective succeeds, and the end of its chatter creates GE07_Obj2.
 */
using System;
using UnityEngine;

[Serializable]
public class GE07_Obj1 : ObjectiveLogic
{
	public override void OnStart()
	{
		this.stateObj1 = 1;
		// This marker is removed as soon as the player leaves L_starter, and L_obj1_2 is marked
		// again later in slot 1 for the second attack.
		this.markerObj1[0] = objective.AddMarker("L_obj1_2", MarkerType.Normal, MarkerSize.Large);
		this.m = (GE07)MonoBehaviourSingleton<Mission>.instance;
		this.attackGr1 = GetUnitGroup("G_obj1_attack1");
		this.attackGr2 = GetUnitGroup("G_obj1_attack2");
		this.attackGr3 = GetUnitGroup("G_obj1_attack3");
	}

	public override void OnUnitLeftLocation(string locationName, ServerUnit unit)
	{
		if (this.stateObj1 == 1 && locationName == "L_starter" && unit.state.player == PlayerId.Player1)
		{
			this.stateObj1 = 2;
			DisableLocation("L_starter");
			MissionChatter(Portrait.GE_Commander, "ge07_cmdr02", 0f, 2f, MissionVoiceMode.Normal);
			this.markerObj1[0].Destroy();
			// Starting at 1 switches on per-second counting in OnServerUpdate.
			this.attackTimerObj1 = 1U;
		}
	}

	public override void OnServerUpdate()
	{
		if (this.m.serverFrameCount % 20UL == 0UL)
		{
			if (0U < this.attackTimerObj1)
			{
				this.attackTimerObj1 += 1U;
			}
			// Trace: the timer is 1 on leaving and rises by 1 each second, so the strike fires
			// when it reaches 11 (about 10 s), the second attack at 81 and the third at 151. Each
			// stage requires the state set by the one before.
			if (this.stateObj1 == 2 && 10U < this.attackTimerObj1)
			{
				ServerUnit serverUnit = CallAirStrike(AircraftType.TacBomber, "L_airStrike1", PlayerId.Player2, null, null, null, null);
				// The strike unit returned by CallAirStrike has its AP ammo set to 2.
				serverUnit.state.resources.ammoAP = 2f;
				this.stateObj1 = 3;
				UpdateObjectiveText(objective, "ge07_obj01_2", new object[0]);
				this.markerObj1[0] = objective.AddMarker("L_obj1_1", MarkerType.Normal, MarkerSize.Large);
				AttackMoveToLocation("G_obj1_attack1", "L_obj1_1", MoveMode.Normal, null);
				AttackMoveToLocation("G_ht1", "L_obj1_1", MoveMode.Normal, null);
			}
			if (this.stateObj1 == 3 && 80U < this.attackTimerObj1)
			{
				this.stateObj1 = 4;
				this.markerObj1[1] = objective.AddMarker("L_obj1_2", MarkerType.Normal, MarkerSize.Large);
				AttackMoveToLocation("G_obj1_attack2", "L_obj1_2", MoveMode.Normal, null);
				AttackMoveToLocation("G_ht2", "L_obj1_2", MoveMode.Normal, null);
			}
			if (this.stateObj1 == 4 && 150U < this.attackTimerObj1)
			{
				this.stateObj1 = 5;
				// Zeroing the timer stops the counting, since increments happen only while it is
				// positive.
				this.attackTimerObj1 = 0U;
				this.markerObj1[2] = objective.AddMarker("L_obj1_3", MarkerType.Normal, MarkerSize.Large);
				AttackMoveToLocation("G_obj1_attack3", "L_obj1_3", MoveMode.Normal, null);
				AttackMoveToLocation("G_ht3", "L_obj1_3", MoveMode.Normal, null);
			}
			// The wiped flags can be set before state 5, but success waits until all three attacks
			// have been launched.
			if (this.stateObj1 == 5 && this.attacker1wiped && this.attacker2wiped && this.attacker3wiped)
			{
				this.stateObj1 = -1;
				SetObjectiveSuccess();
				MissionChatter(Portrait.GE_Commander, "ge07_cmdr03", 0f, 2f, MissionVoiceMode.Normal);
			}
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		// Groups are compared to the instances cached in OnStart, not by name.
		if (wipedGroup == this.attackGr1)
		{
			this.attacker1wiped = true;
			if (this.markerObj1[0] != null)
			{
				this.markerObj1[0].Destroy();
				return;
			}
		}
		else if (wipedGroup == this.attackGr2)
		{
			this.attacker2wiped = true;
			if (this.markerObj1[1] != null)
			{
				this.markerObj1[1].Destroy();
				return;
			}
		}
		else if (wipedGroup == this.attackGr3)
		{
			this.attacker3wiped = true;
			if (this.markerObj1[2] != null)
			{
				this.markerObj1[2].Destroy();
			}
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// Reaching its staging location sends each attack group on to the player HQ, and the
		// disabled location cannot trigger again.
		if (unit.unitGroup)
		{
			if (unit.unitGroup == this.attackGr1 && locationName == "L_obj1_1")
			{
				DisableLocation("L_obj1_1");
				AttackMoveToLocation("G_obj1_attack1", "L_p1_HQ", MoveMode.Normal, null);
				return;
			}
			if (unit.unitGroup == this.attackGr2 && locationName == "L_obj1_2")
			{
				DisableLocation("L_obj1_2");
				AttackMoveToLocation("G_obj1_attack2", "L_p1_HQ", MoveMode.Normal, null);
				return;
			}
			if (unit.unitGroup == this.attackGr3 && locationName == "L_obj1_3")
			{
				DisableLocation("L_obj1_3");
				AttackMoveToLocation("G_obj1_attack3", "L_p1_HQ", MoveMode.Normal, null);
			}
		}
	}

	public override void OnChatterEnded()
	{
		// Moving to -2 makes the hand-off to Obj2 happen once.
		if (this.stateObj1 == -1)
		{
			this.stateObj1 = -2;
			this.CreateObjective<GE07_Obj2>("ge07_obj02", new object[0]);
			DestroyObjective();
		}
	}

	internal const uint OBJ1_ATTACK_DELAY1 = 10U;

	internal const uint OBJ1_ATTACK_DELAY2 = 80U;

	internal const uint OBJ1_ATTACK_DELAY3 = 150U;

	private int stateObj1;

	private GE07 m;

	private bool attacker1wiped;

	private bool attacker2wiped;

	private bool attacker3wiped;

	private Marker[] markerObj1 = new Marker[3];

	private uint attackTimerObj1;

	private UnitGroup attackGr1;

	private UnitGroup attackGr2;

	private UnitGroup attackGr3;
}
