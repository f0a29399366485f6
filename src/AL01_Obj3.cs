/*
 * Runs the town-capture objective. OnStart places an attack marker, reveals and dispatches squads
 * and starts a vegetation tutorial. Success then waits until G_townDefA, G_townDefB and G_townDefC
 * have each been wiped out. Chatter endings step stateObj3 from 2 to 5, playing two commander
 * lines before AL01_Obj4 is created and this objective is destroyed.
 */
using UnityEngine;
using System;


[Serializable]
public class AL01_Obj3 : ObjectiveLogic
{
	private int		stateObj3;
	private Marker	markerObj3;
	private bool	steppedInTown;

	/// <summary>
	/// Each flag stays set once raised, so the three groups can fall in any order.
	/// </summary>
	private bool	wipedA;
	private bool	wipedB;
	private bool	wipedC;

	AL01 	m;

    public override void OnStart()
    {

		m = (AL01)MonoBehaviourSingleton<Mission>.instance;

		// state/progress of objective 3
		stateObj3 = 1;

		// increase level limits
		IncreaseLevelLimits();

		// add marker
		markerObj3 = objective.AddMarker("L_town", MarkerType.Attack, MarkerSize.Large);

		// clear
		m.ChangeToNextWeather(100f);

		// actions/commands
		AttackMoveOnPath("G_townDefC", "P_townPatLoop1", MoveMode.Patrol);

		ShowUnitGroup("G_southGeAttack", true);
		ShowUnitGroup("G_northParaSquad", true);
		ShowUnitGroup("G_southParaSquad", true);

		AttackMoveToLocation("G_southGeAttack", "L_southSquadFound", MoveMode.Normal);

		MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.LightVegetationMidcore, false, 15f);
    }



    /// <summary>
    /// ThereDefA and BackDefA pass each other as the path-end callback, so G_townDefA patrols
    /// P_townPat1b, then P_townPat1a, and then back again.
    /// </summary>
    void ThereDefA(UnitGroup unitGroup)
    {
                    AttackMoveOnPath("G_townDefA", "P_townPat1b", MoveMode.Patrol, BackDefA);
    }
	
	
    void BackDefA(UnitGroup unitGroup)
    {
                    AttackMoveOnPath("G_townDefA", "P_townPat1a", MoveMode.Patrol, ThereDefA);
    }



	// player unit gets near the town
    public override void OnUnitEnteredLocation(string  locationName, ServerUnit  unit)
	{
		// Both the flag and disabling L_nearTown keep the house tutorial from starting twice.
		if (!steppedInTown && unit.state.player == PlayerId.Player1 && locationName == "L_nearTown")
		{
		    steppedInTown = true;
		    DisableLocation("L_nearTown");

			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.SendSoldierIntoHouseMidcore, false, 15f);
		}
	}


	// wipeout
	public override void OnUnitGroupWipedOut(UnitGroup  unitgroup)
	{

		// main group a
	    if (unitgroup.name == "G_townDefA") 
		    wipedA = true;

		// main group b
	    if (unitgroup.name == "G_townDefB") 
		    wipedB = true;

		// main group c
	    if (unitgroup.name == "G_townDefC") 
		    wipedC = true;


		// The check for stateObj3 == 1 stops a later wipeout from repeating the success and the
		// chatter.
		if (stateObj3 == 1 && wipedA && wipedB && wipedC)
		{

			// set state and progress
			stateObj3 = 2;

			// clear marker
			markerObj3.Destroy();

			// success
			SetObjectiveSuccess();

			// tell player to continue
			MissionChatter(Portrait.US_Commander, "cmd_generic04", 0f, 2f, MissionVoiceMode.Normal);
		}
	}


	// chatter ended
    public override void OnChatterEnded()
    {

		// Advances one step per finished chatter: cmd_generic04 ending plays al01_cmdr03, that
		// ending plays al01_cmdr04, and that ending hands over to AL01_Obj4.
		if (stateObj3 == 2)
		{
			stateObj3 = 3;
			MissionChatter(Portrait.US_Commander, "al01_cmdr03", 0f, 2f, MissionVoiceMode.Normal);
		}
		else if (stateObj3 == 3)
		{
			stateObj3 = 4;
			MissionChatter(Portrait.US_Commander, "al01_cmdr04", 0f, 2f, MissionVoiceMode.Normal);
		}
		else if (stateObj3 == 4)
		{
			stateObj3 = 5;

			// start new objective
			CreateObjective<AL01_Obj4>("al01_obj4");

			// objective done
			DestroyObjective();
		}
	}


}
