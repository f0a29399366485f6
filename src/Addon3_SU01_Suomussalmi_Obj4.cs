/*
 * Runs the paratrooper stage of the Suomussalmi mission. It shows the enemy defence, village and
 * artillery groups, marks three drop points once the opening commander chatter ends, and counts
 * wipe-outs of the three point defender groups. Each wipe-out stores that point as the paratrooper
 * target and starts a pilot or commander chatter; when that chatter ends, OnChatterEnded grants
 * and calls in one paratrooper plane on the stored point. OnServerUpdate runs on every 20th server
 * frame and keeps a tick counter that brings in player reinforcements and, while their defenders
 * still stand, two enemy village reinforcement waves. The stage passes to Obj5 ten mission seconds
 * after all three points fall, or at once if the village freelancer group is wiped out.
 */
using UnityEngine;

[System.Serializable]
public class Addon3_SU01_Suomussalmi_Obj4 : ObjectiveLogic
{
  Addon3_SU01_Suomussalmi m;

  /// <summary>
  /// Counts wiped defender groups of the three drop points; reaching 3 marks success and, after a
  /// delay, triggers the hand-over.
  /// </summary>
  int wipedOutObj4_def = 0;
  /// <summary>
  /// Mission second after which the hand-over to Obj5 may run; set to the current second plus 10
  /// when the third point falls, and the count check stops it firing before that.
  /// </summary>
  ulong timerParatroopersDone = 0;
  /// <summary>
  /// Counts update ticks since this objective started, not server frames; the reinforcement events
  /// below match exact values of it.
  /// </summary>
  ulong obj4Timer;
  bool artilleryChatterDone = false;

  Marker markerParatrooperPoint1 = new Marker();
  Marker markerParatrooperPoint2 = new Marker();
  Marker markerParatrooperPoint3 = new Marker();

  bool unHideReinf2 = false;
  bool unHideReinf3 = false;
  /// <summary>
  /// Stay true until the defenders of points 2 and 3 are wiped; while true, village reinforcement
  /// waves 2 and 3 still arrive.
  /// </summary>
  bool blockade2 = true;
  bool blockade3 = true;

  bool chatterDone1 = false;
  bool chatterDone2 = false;
  bool chatterDone3 = false;
  /// <summary>
  /// Holds 1 to 3 for the drop point whose defenders fell most recently, and 0 before any fall; it
  /// is read when the pilot or commander chatter ends.
  /// </summary>
  ulong targetForParatroopers = 0;

  public override void OnStart()
  {
    m = (Addon3_SU01_Suomussalmi) MonoBehaviourSingleton<Mission>.instance;

    MissionChatter(Portrait.SU_Commander, "a3_su01_cmdr_04", 0f, 2f, MissionVoiceMode.Normal);

    ShowUnitGroup("G_p2_obj4_def1", true);
    ShowUnitGroup("G_p2_obj4_def2", true);
    ShowUnitGroup("G_p2_obj4_def3", true);
    ShowUnitGroup("G_p2_village_def1", true);
    ShowUnitGroup("G_p2_village_def2", true);
    ShowUnitGroup("G_p2_village_def3", true);
    ShowUnitGroup("G_p2_village_def4", true);
    ShowUnitGroup("G_p2_village_def5", true);
    ShowUnitGroup("G_p2_village_def6", true);
    ShowUnitGroup("G_p2_village_def7", true);
    ShowUnitGroup("G_p2_village_def8", true);
    ShowUnitGroup("G_p2_village_def9", true);
    ShowUnitGroup("G_p2_village_freelancer", true);
    ShowUnitGroup("G_p2_artillery", true);

    IncreaseLevelLimits();
    m.ChangeToNextWeather(60.0f);

    if (m.GetCurrentChallenge() == ChallengeType.First)
    {
      ShowUnitGroup("G_challenge_mode_3", true);
      ShowUnitGroup("G_challenge_mode_4", true);
      ShowUnitGroup("G_challenge_mode_5", true);
    }
  }

  public override void OnServerUpdate()
  {
    // Only every 20th server frame does any work, so obj4Timer advances once per such frame.
    if (m.serverFrameCount % 20 != 0)
      return;

    obj4Timer++;

    // obj4Timer is raised before the checks, so the first tick sees 1 and this fires on the tenth.
    if (obj4Timer == 10)
    {
      ShowUnitGroup("G_player1_reinf2", true);
      MoveToLocation("G_player1_reinf2", "loc_PlayerReinf2", MoveMode.EdgeWalk, null, -1);
    }

    // Example: the third group is wiped at mission second 100, the limit becomes 110, and this
    // fires on the first tick where missionTimerSec is above 110.
    if (wipedOutObj4_def == 3 && timerParatroopersDone < m.missionTimerSec)
    {
      CreateObjective<Addon3_SU01_Suomussalmi_Obj5>("a3_su01_obj_05");
      HideObjective();
      DestroyObjective();
    }

    // Wave 2 appears at tick 160 only if point 2's defenders are still alive; unHideReinf2 then
    // lets the attack order go out one tick later, so a group that was never shown is never
    // ordered.
    if (obj4Timer == 160 && blockade2)
    {
      ShowUnitGroup("G_p2_village_reinf2", true);
      unHideReinf2 = true;
    }
    if (obj4Timer == 161 && unHideReinf2)
      AttackMoveOnPath("G_p2_village_reinf2", "P_p2_reinf_2", MoveMode.EdgeWalk);


    if (obj4Timer == 210 && blockade3)
    {
      ShowUnitGroup("G_p2_village_reinf3", true);
      unHideReinf3 = true;
    }
    if (obj4Timer == 211 && unHideReinf3)
      AttackMoveOnPath("G_p2_village_reinf3", "P_p2_reinf_3", MoveMode.EdgeWalk);
  }

  public override void OnChatterEnded()
  {
    // The three drop-point markers are placed only after the commander chatter started in OnStart
    // has ended.
    if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a3_su01_cmdr_04")
    {
      markerParatrooperPoint1 = objective.AddMarker("loc_paratrooper1", MarkerType.Attack, MarkerSize.Large);
      SendMinimapWarning(MinimapWarningType.POI, "loc_paratrooper1");

      markerParatrooperPoint2 = objective.AddMarker("loc_paratrooper2", MarkerType.Attack, MarkerSize.Large);
      SendMinimapWarning(MinimapWarningType.POI, "loc_paratrooper2");

      markerParatrooperPoint3 = objective.AddMarker("loc_paratrooper3", MarkerType.Attack, MarkerSize.Large);
      SendMinimapWarning(MinimapWarningType.POI, "loc_paratrooper3");
    }

    // Both pilot chatters and the final commander chatter lead here; the point in
    // targetForParatroopers gets one paratrooper plane granted and called in, and a value of 0
    // calls nothing.
    if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a3_su01_pilot_01" || MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a3_su01_cmdr_06")
    {
      if (targetForParatroopers == 1)
      {
        AddAirSupport(PlayerId.Player1, AircraftType.ParatrooperPlane, 1, 1);
        CallAirStrike(AircraftType.ParatrooperPlane, "loc_paratrooper1", PlayerId.Player1, null, null);
      }
      if (targetForParatroopers == 2)
      {
        AddAirSupport(PlayerId.Player1, AircraftType.ParatrooperPlane, 1, 1);
        CallAirStrike(AircraftType.ParatrooperPlane, "loc_paratrooper2", PlayerId.Player1, null, null);
      }
      if (targetForParatroopers == 3)
      {
        AddAirSupport(PlayerId.Player1, AircraftType.ParatrooperPlane, 1, 1);
        CallAirStrike(AircraftType.ParatrooperPlane, "loc_paratrooper3", PlayerId.Player1, null, null);
      }
    }
  }

  public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
  {
    // Each defender group adds one to the count, removes its drop-point marker and becomes the
    // paratrooper target.
    if (wipedGroup.name == "G_p2_obj4_def1")
    {
      wipedOutObj4_def++;
      markerParatrooperPoint1.Destroy();
      targetForParatroopers = 1;
    }

    if (wipedGroup.name == "G_p2_obj4_def2")
    {
      wipedOutObj4_def++;
      markerParatrooperPoint2.Destroy();
      targetForParatroopers = 2;
      blockade2 = false;
    }

    if (wipedGroup.name == "G_p2_obj4_def3")
    {
      wipedOutObj4_def++;
      markerParatrooperPoint3.Destroy();
      targetForParatroopers = 3;
      blockade3 = false;
    }

    // The chatterDone flags let each count's chatter play once; counts 1 and 2 use the pilot line
    // and count 3 the commander line.
    if (wipedOutObj4_def == 1 && chatterDone1 == false)
    {
      chatterDone1 = true;
      MissionChatter(Portrait.SU_Pilot, "a3_su01_pilot_01", 0f, 2f, MissionVoiceMode.Normal);
    }

    if (wipedOutObj4_def == 2 && chatterDone2 == false)
    {
      chatterDone2 = true;
      MissionChatter(Portrait.SU_Pilot, "a3_su01_pilot_01", 0f, 2f, MissionVoiceMode.Normal);
    }

    if (wipedOutObj4_def == 3 && chatterDone3 == false)
    {
      chatterDone3 = true;
      MissionChatter(Portrait.SU_Commander, "a3_su01_cmdr_06", 0f, 2f, MissionVoiceMode.Normal);
      // Sets the earliest hand-over second checked in OnServerUpdate, ten seconds from now.
      timerParatroopersDone = m.missionTimerSec + 10;

      SetObjectiveSuccess();
    }

    // Wiping the freelancer group ends this stage at once without marking success: markers go, the
    // three defender groups attack-move to the village and Obj5 starts.
    if (wipedGroup.name == "G_p2_village_freelancer")
    {
      markerParatrooperPoint1.Destroy();
      markerParatrooperPoint2.Destroy();
      markerParatrooperPoint3.Destroy();

      HideObjective();
      AttackMoveToLocation("G_p2_obj4_def1", "loc_village", MoveMode.Normal, null);
      AttackMoveToLocation("G_p2_obj4_def2", "loc_village", MoveMode.Normal, null);
      AttackMoveToLocation("G_p2_obj4_def3", "loc_village", MoveMode.Normal, null);
      CreateObjective<Addon3_SU01_Suomussalmi_Obj5>("a3_su01_obj_05");
      DestroyObjective();
    }
  }

  public override void OnUnitDied(ServerUnit unit)
  {
    if (artilleryChatterDone == true)
      return;

    // Only the first dead unit whose name contains "_art" triggers the soldier chatter and the
    // artillery warning; artilleryChatterDone then makes later deaths return early.
    if (unit.name.Contains("_art"))
    {
      artilleryChatterDone = true;
      MissionChatter(Portrait.SU_Rifleman, "a3_su01_soldier_01", 0f, 2f, MissionVoiceMode.Normal);
      SendMinimapWarning(MinimapWarningType.POI, "loc_artillery");
    }
  }
}
