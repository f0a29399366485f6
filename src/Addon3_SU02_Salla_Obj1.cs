/*
 * Runs the first Salla objective: recover two stuck vehicles, a supply unit and a T-26. Each
 * vehicle goes from state 1 to 2 once HasMasterUnit reports it attached, as in towing, which
 * removes its marker and gives its crew group to Player1, then to 3 once its sink state is None,
 * which raises the 0-of-2 counter. With both recovered the objective succeeds, and the end of the
 * following commander chatter starts Obj2. A towing tutorial shows after 18 seconds if neither
 * vehicle has been attached yet.
 */
using UnityEngine;

public class Addon3_SU02_Salla_Obj1 : ObjectiveLogic 
{
  Addon3_SU02_Salla m;

  int stateObj1 = 0;
  int stateUnit1 = 0;
  int stateUnit2 = 0;
  int nofRecovered = 0;

  Marker marker1;
  Marker marker2;

  ServerUnit stuckUnit1 = null;
  ServerUnit stuckUnit2 = null;

  public override void OnStart()
  {
    stateObj1 = 1;
    m = (Addon3_SU02_Salla)MonoBehaviourSingleton<Mission>.instance;

    stuckUnit1 = GetUnitByName("SU_supply_stuck");
    stuckUnit2 = GetUnitByName("SU_T-26_stuck");

    stateUnit1 = 1;
    stateUnit2 = 1;

    marker1 = objective.AddMarker("L_obj1a", MarkerType.Normal, MarkerSize.Small);
    marker2 = objective.AddMarker("L_obj1b", MarkerType.Normal, MarkerSize.Small);

    StartTimer("tutorial_delayed", 18.0f);

    m.ChangeToNextWeather(120.0f);
  }

  public override void OnTimerEnded(string timerName)
  {
    //Show the towing tutorial if no unit has been towed yet
    if (timerName == "tutorial_delayed")
    {
      if (stateUnit1 == 1 && stateUnit2 == 1)
      {
        MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipTowFromMud", "a3_su02_recovery");
      }
    }
  }

  public override void OnServerUpdate()
  {
    if (m.serverFrameCount % 20 != 0)
      return;

    if (stateUnit1 == 1 && stuckUnit1.HasMasterUnit())
    {
      marker1.Destroy();
      SetPlayerForUnitGroup("G_supplyCrew", PlayerId.Player1);
      stateUnit1 = 2;
    }

    else if (stateUnit1 == 2 && stuckUnit1.state.sinkState == UnitState.SinkState.None)
    {
      // The else if puts this check on a later tick than the attach, and moving to state 3 counts
      // each vehicle once.
      stateUnit1 = 3;
      nofRecovered++;
      UpdateObjectiveText(objective, "a3_su02_obj1", nofRecovered, 2);
    }

    if (stateUnit2 == 1 && stuckUnit2.HasMasterUnit())
    {
      marker2.Destroy();
      SetPlayerForUnitGroup("G_t26Crew", PlayerId.Player1);
      stateUnit2 = 2;
    }

    else if (stateUnit2 == 2 && stuckUnit2.state.sinkState == UnitState.SinkState.None)
    {
      stateUnit2 = 3;
      nofRecovered++;
      UpdateObjectiveText(objective, "a3_su02_obj1", nofRecovered, 2);
    }

    if (stateObj1 == 1 && nofRecovered == 2)
    {
      SetObjectiveSuccess();
      stateObj1 = 2;
      MissionChatter(Portrait.SU_Commander, "a3_su02_cmdr04", 0f, 2f, MissionVoiceMode.Normal);
    }
  }

  public override void OnChatterEnded()
  {
    // State 2 means success was already set, so only a chatter ending after that creates Obj2 and
    // ends this objective.
    if (stateObj1 == 2)
    {
      stateObj1 = 3;
      CreateObjective<Addon3_SU02_Salla_Obj2>("a3_su02_obj2", 0, 2);
      DestroyObjective();
    }
  }
}
