/*
 * Runs a bridge-attack step as a state machine held in stateObj3. A Player1 unit entering the
 * bridge sensor sends G_GEbridgeAttack forward. That group entering combat clears the attack
 * marker and starts a dialogue. Each chatter that ends then advances the dialogue until AL04_Obj4
 * is created. Every handler acts only in its own state, so events arriving in the wrong state do
 * nothing.
 */
using System;
using UnityEngine;

[Serializable]
public class AL04_Obj3 : ObjectiveLogic
{
	private int stateObj3;

	private Marker markerObj3;

	private AL04 m;

	public override void OnStart()
	{
		stateObj3 = 1;
		m = (AL04)MonoBehaviourSingleton<Mission>.instance;
		IncreaseLevelLimits();
		markerObj3 = objective.AddMarker("L_obj3goal", MarkerType.Attack, MarkerSize.Small);
		m.ChangeToNextWeather(300f);
		ShowUnitGroup(m.reinfGroup, true);
		AttackMoveToLocation("G_P1reinf1", "L_P1reinf1", MoveMode.EdgeWalk, null);
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// Only state 1 reacts, and only to a Player1 unit, so enemy or allied units passing the
		// sensor are ignored.
		if (stateObj3 == 1 && unit.state.player == PlayerId.Player1 && locationName == "L_onBridgeSensor")
		{
			stateObj3 = 2;
			DisableLocation("L_onBridgeSensor");
			AttackMoveToLocation("G_GEbridgeAttack", "L_GEvehiclesHere", MoveMode.Normal, null);
		}
	}

	public override void OnUnitGotInCombat(ServerUnit unit)
	{
		if (stateObj3 == 2 && unit.unitGroup != null && unit.unitGroup.name == "G_GEbridgeAttack")
		{
			stateObj3 = 3;
			markerObj3.Destroy();
			MissionChatter(Portrait.GB_Captain, "al04_ltnt04", 0f, 2f, MissionVoiceMode.Normal);
			DeleteObjective();
		}
	}

	public override void OnChatterEnded()
	{
		// States 3 and 4 are used up by two successive chatter endings: the first plays the radio
		// operator line, and the second plays the captain line and hands over to AL04_Obj4.
		if (stateObj3 == 3)
		{
			stateObj3 = 4;
			MissionChatter(Portrait.GB_AirbSld, "al04_radioman01", 0f, 2f, MissionVoiceMode.Normal);
		}
		else if (stateObj3 == 4)
		{
			stateObj3 = 5;
			MissionChatter(Portrait.GB_Captain, "al04_ltnt05", 0f, 2f, MissionVoiceMode.Normal);
			this.CreateObjective<AL04_Obj4>("al04_obj04", new object[0]);
			DestroyObjective();
		}
	}
}
