/*
 * Runs the third objective. It reveals the next Player2 groups, sends the second reinforcements in
 * and marks one attack target. Three deaths counted in the two main defender groups, or three in
 * the secondary group, launch a single counterattack whose path and delayed freelancer target
 * depend on which count got there first. Wiping out both main groups succeeds on the next 20-frame
 * tick, and the end of the commander chatter replaces this objective with the fourth.
 */
using System;

[Serializable]
public class Addon4_AX02_Tobruk_Obj3 : ObjectiveLogic
{
	Addon4_AX02_Tobruk m;
	
	ulong obj3TimerSec = 0;
	bool obj3Success = false;
	//Markers
	Marker obj3Marker1 = new Marker();
	int obj3WipedOut = 0;
	int obj3UnitWipedOut = 0;
	int obj3Sec1UnitWipedOut = 0;
	bool obj3StartAttacker = false;
	/// <summary>
	/// Ticks left before the freelancer group is sent, counted down only while obj3FreelancerTarget
	/// is nonzero.
	/// </summary>
	int obj3FreelancerTargetTimer = 0;
	/// <summary>
	/// 0 means no pending order, 1 sends the freelancers to Loc_Obj3_1, and 2 sends them to
	/// Loc_Obj3_sec.
	/// </summary>
	int obj3FreelancerTarget = 0;

	public override void OnStart()
	{
		m = Mission.instance as Addon4_AX02_Tobruk;
		IncreaseLevelLimits();
		
		ShowUnitGroup("G_player1_reinf2", true);
		
		ShowUnitGroup("G_P2_Obj3_1", true);
		ShowUnitGroup("G_P2_Obj3_2", true);
		ShowUnitGroup("G_P2_Obj3_sec_1", true);
		ShowUnitGroup("G_P2_Obj3_attacker", true);
		ShowUnitGroup("G_P2_Obj3_freelancer", true);
	
		AttackMoveToLocation("G_player1_reinf2", "Loc_Obj3_reinf", MoveMode.EdgeWalk);
		GetLocation("Loc_Obj3_reinf").activeLocation = true;
	
		obj3Marker1 = objective.AddMarker("Loc_Obj3_1", MarkerType.Attack, MarkerSize.Large);
	}

	public override void OnServerUpdate()
	{
		if (m.serverFrameCount % 20 != 0)
			return;
		obj3TimerSec++;
		if (obj3TimerSec == 8)
			MissionChatter(Portrait.GE_Pilot, "A4_AX02_Pilot_03", 2f, 2f, MissionVoiceMode.Normal);
		if (obj3Success)
		{
			obj3Marker1.Destroy();
			SetObjectiveSuccess();
			obj3Success = false;
			MissionChatter(Portrait.GE_Commander_desert, "A4_AX02_Cmdr_05", 2f, 2f, MissionVoiceMode.Normal);
		}
		
		// With the timer set to 50, it is decremented on 49 ticks until it reads 1, so the order
		// goes out on the 50th tick after being set; a value of 30 gives the 30th.
		if (obj3FreelancerTarget > 0 && obj3FreelancerTargetTimer == 1)
		{
			if (obj3FreelancerTarget == 1)
				AttackMoveToLocation("G_P2_Obj3_freelancer", "Loc_Obj3_1");
			if (obj3FreelancerTarget == 2)
				AttackMoveToLocation("G_P2_Obj3_freelancer", "Loc_Obj3_sec");
			obj3FreelancerTarget = 0;
		}
		if (obj3FreelancerTarget > 0)
			obj3FreelancerTargetTimer--;
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (unit.unitGroup == null)
			return;
		if (unit.state.player == PlayerId.Player3)
		{
			SetPlayerForUnitGroup("G_player1_reinf2", PlayerId.Player1);
			SendMinimapWarning(MinimapWarningType.Reinforcement, locationName);
			DisableLocation(locationName);
		}
	}

	public override void OnUnitDied(ServerUnit unit)
	{
		// Once either trigger fires, no further deaths are counted.
		if (obj3StartAttacker)
			return;
		if (unit.unitGroup == null)
			return;
		if (unit.unitGroup.name == "G_P2_Obj3_1" || unit.unitGroup.name == "G_P2_Obj3_2")
		{
			obj3UnitWipedOut++;
			// Deaths from both main groups share one counter, so any three of them trigger the
			// attack.
			if (obj3UnitWipedOut >= 3)
			{
				AttackMoveOnPath("G_P2_Obj3_attacker", "P_P2_attack1");
				obj3StartAttacker = true;
				obj3FreelancerTarget = 1;
				obj3FreelancerTargetTimer = 50;
			}
		}
		if (unit.unitGroup.name == "G_P2_Obj3_sec_1")
		{
			obj3Sec1UnitWipedOut++;
			if (obj3Sec1UnitWipedOut >= 3)
			{
				AttackMoveOnPath("G_P2_Obj3_attacker", "P_P2_attack2");
				obj3StartAttacker = true;
				obj3FreelancerTarget = 2;
				obj3FreelancerTargetTimer = 30;
			}
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		if (wipedGroup.name == "G_P2_Obj3_1" || wipedGroup.name == "G_P2_Obj3_2")
		{
			obj3WipedOut++;
			if (obj3WipedOut == 2)
				obj3Success = true;
		}
	}

	public override void OnChatterEnded()
	{
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "A4_AX02_Cmdr_05")
		{
			HideObjective();
			this.CreateObjective<Addon4_AX02_Tobruk_Obj4>("A4_AX02_Obj_04");
			DestroyObjective();
		}
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "A4_AX02_Pilot_03")
		{
			AddAirSupport(PlayerId.Player1, AircraftType.Recon, 3, 3);
			AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 2);
		}
	}
}
