/*
 * Runs the final village assault of the Suomussalmi mission. OnStart brings in two friendly
 * reinforcement groups, marks the village and sends the remaining enemy artillery and, in the
 * first challenge, five challenge groups toward it. On every 20th server frame OnServerUpdate
 * checks whether Player2 has no units left, which plays the closing commander chatter and marks
 * success. When that chatter ends its mission second is stored, and six seconds later the ratings
 * and victory screen is requested once.
 */
using UnityEngine;

[System.Serializable]
public class Addon3_SU01_Suomussalmi_Obj5 : ObjectiveLogic 
{
  Addon3_SU01_Suomussalmi m;

  /// <summary>
  /// Latches the victory branch so the closing chatter, success and marker removal happen once.
  /// </summary>
  bool missionEnd = false;
  bool missionEndDelay = false;
  ulong missionEndCounter = 0;

  Marker markerVillage = new Marker();

  public override void OnStart()
  {
    m = (Addon3_SU01_Suomussalmi)MonoBehaviourSingleton<Mission>.instance;

    MissionChatter(Portrait.SU_Commander, "a3_su01_cmdr_05", 0f, 2f, MissionVoiceMode.Normal);
    GetLocation("loc_PlayerReinf1").activeLocation = true;
    GetLocation("loc_PlayerReinf2").activeLocation = true;

    ShowUnitGroup("G_player1_reinf2_a", true);
    MoveToLocation("G_player1_reinf2_a", "loc_PlayerReinf2", MoveMode.EdgeWalk, null);

    ShowUnitGroup("G_player1_reinf1_a", true);
    MoveToLocation("G_player1_reinf1_a", "loc_PlayerReinf1", MoveMode.EdgeWalk, null);

    markerVillage = objective.AddMarker("loc_village", MarkerType.Attack, MarkerSize.Large);
    SendMinimapWarning(MinimapWarningType.POI, "loc_village");

    if (GetUnitGroup("G_p2_artillery").IsWipedOut != true) //if it exists
      AttackMoveToLocation("G_p2_artillery", "loc_village", MoveMode.Normal, null);

    m.ChangeToNextWeather(60.0f);

    if (m.GetCurrentChallenge() == ChallengeType.First)
    {
      AttackMoveToLocation("G_challenge_mode_1", "loc_village", MoveMode.Normal, null);
      AttackMoveToLocation("G_challenge_mode_2", "loc_village", MoveMode.Normal, null);
      AttackMoveToLocation("G_challenge_mode_3", "loc_village", MoveMode.Normal, null);
      AttackMoveToLocation("G_challenge_mode_4", "loc_village", MoveMode.Normal, null);
      AttackMoveToLocation("G_challenge_mode_5", "loc_village", MoveMode.Normal, null);
    }
  }

  public override void OnServerUpdate()
  {
    if (m.serverFrameCount % 20 != 0)
      return;

    if (m.GetPlayerUnitCount(PlayerId.Player2) == 0 && missionEnd == false)
    {
      MissionChatter(Portrait.SU_Commander, "a3_su01_cmdr_07", 0f, 2f, MissionVoiceMode.Normal);
      SetObjectiveSuccess();
      markerVillage.Destroy();
      missionEnd = true;
    }

    // Equality with the stored second plus 6 matches a single second; example: the chatter ends at
    // second 300, victory is requested at 306, and missionEndDelay stops any repeat.
    if (missionEndCounter + 6 == m.missionTimerSec && missionEndDelay == false)
    {
      MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
      missionEndDelay = true;
    }
  }

  public override void OnChatterEnded()
  {
    if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a3_su01_cmdr_07")
      missionEndCounter = m.missionTimerSec;
  }

}
