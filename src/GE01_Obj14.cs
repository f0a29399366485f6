/*
 * Teaches a skill action. OnStart picks the first tip from m.controlMethod: true starts the hedge
 * menu tip, whose tutorial event chains to the skill tip, and false starts the skill tip directly.
 * Completing the skill tip marks success, locks input and queues a commander line whose end
 * creates GE01_Obj15. If the skill tip is still unfinished 20 timer units after start, a popup
 * shows once.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

[Serializable]
public class GE01_Obj14 : ObjectiveLogic
{
	GE01 m;
	ulong tutorialStart = 0;

	bool tutorialDisable = false;

	public GE01_Obj14 ( )
	{
	}

	public override void OnStart ( )
	{
		m = ( GE01 ) Mission.instance;

		if ( m.controlMethod == true )
			MissionHelper.instance.StartTutorial ( TutorialType.TipHedgeMenuHardcore, true, 7f );
		else
			MissionHelper.instance.StartTutorial ( TutorialType.TipSkillHardcore, true, 7f );

		tutorialStart = m.missionTimerSec;

		MissionHelper.instance.LockGameInput ( false );
	}

	internal override void OnTutorialEvent ( TutorialType type )
	{
		if ( type == TutorialType.TipSkillHardcore )
		{
			MissionHelper.instance.StopTutorial ( );

			// Stops the delayed popup once the skill has been used.
			tutorialDisable = true;

			SetObjectiveSuccess ( );
			MissionHelper.instance.LockGameInput ( true );
			MissionChatter ( Portrait.GE_Commander, "ge01_cmdr10" );
		}

		if ( type == TutorialType.TipHedgeMenuHardcore )
		{
			MissionHelper.instance.StopTutorial ( );
			MissionHelper.instance.StartTutorial ( TutorialType.TipSkillHardcore, true, 7f );
		}
	}

	public override void OnServerUpdate ( )
	{
		if ( ( tutorialDisable == false ) && ( tutorialStart != 0 ) && ( ( tutorialStart + 20 ) <= m.missionTimerSec ) )
		{
			tutorialDisable = true;
			MissionHelper.instance.StartTutorialPopup ( "TipSkillHardcore", "tut_openhatch" );
		}
	}

	public override void OnUnitEnteredLocation ( string locationName, ServerUnit unit )
	{
		// Retreating enemy tanks are still deactivated while this step runs.
		if ( ( locationName == "L_Retreat" ) && ( (UnityEngine.Object)unit.unitGroup != null ) && ( unit.unitGroup.name == "G_p2_TankAttack" ) )
		{
			unit.SetActive ( false );
		}
	}

	public override void OnChatterEnded ( )
	{
		if ( MissionHelper.instance.lastChatter.chatterCode == "ge01_cmdr10" )
		{
			HideObjective();
			CreateObjective<GE01_Obj15> ( "ge01_obj16" );
			DestroyObjective ( );
		}
	}
}
