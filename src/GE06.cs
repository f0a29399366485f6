/*
 * Runs one mission as a chain of objective classes. The mission sets up sides, hides later groups
 * and, after a short delay counted in frames, plays the briefing whose end creates the first
 * objective. Each objective usually creates its successor from OnChatterEnded when a certain voice
 * line finishes, then destroys itself, so the end of a chatter line is the main hand-off point.
 * The mission object holds a 20-frame tick counter and the obj3/obj4/obj5 flags, which objectives
 * reach by casting Mission.instance, because the third and fourth objectives can run at the same
 * time and either may start the fifth. Failure also goes through chatter: a fail line is queued
 * and Defeat is called when it ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


public class GE06 : Mission {
    /// <summary>
    /// Counts server updates and is reset to 0 each time it reaches 20, so objectives that test %
    /// 20 == 0 act once per 20-frame tick without keeping their own frame count.
    /// </summary>
    internal ulong serverFrameCount = 0;
    /// <summary>
    /// Advances once per tick, but only after animationFadingTime has run down, so it trails the
    /// tick count by five.
    /// </summary>
    internal ulong missionTimerSec = 0;
    /// <summary>
    /// Number of ticks used up before missionTimerSec starts to advance.
    /// </summary>
    private int animationFadingTime = 5;

    // Locals for this mission
    internal bool obj3completed = false;
    internal bool obj4completed = false;
    internal bool obj4assigned = false;
    internal bool obj5assigned = false;

    /// <summary>
    /// Callback loop for the hill attackers: each finished attack-move picks a random Player3 core
    /// unit in the defenders' location and issues a new attack-move with this same method as the
    /// callback, so the group keeps hunting until no unit is found and then gets no further orders.
    /// </summary>
    public void OnHillGroupFinishedAttacking(UnitGroup unitGroup) {
        ServerUnit finishedUnit = MissionHelper.instance.GetRandomCoreUnit(PlayerId.Player3, "L_obj4_DefendersLocation");

        if (finishedUnit != null) {
            AttackMoveToPoint(unitGroup.name, finishedUnit.ServerPosition, MoveMode.Normal, OnHillGroupFinishedAttacking);
        }
    }

    #region Mission Overrides

    internal override void OnStart() {

        year = 1943;
        month = 7;
        secondStarThreshold = 33750;
        thirdStarThreshold = 45000;

        // Player2's tactical bombers are added here; Obj3 later calls a strike from them on
        // L_obj3.
        AddAirSupport(PlayerId.Player2, AircraftType.TacBomber, 10, 10);

        // Player1 and Player3 are both German on Team1, so Player3 can hold friendly groups until
        // they are handed to Player1.
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);

        SetPlayerNation(PlayerId.Player1, Nation.German);
        SetPlayerNation(PlayerId.Player2, Nation.Russian);
        SetPlayerNation(PlayerId.Player3, Nation.German);

        SetPlayerCountry(PlayerId.Player1, Country.Germany);
        SetPlayerCountry(PlayerId.Player2, Country.SovietUnion);
        SetPlayerCountry(PlayerId.Player3, Country.Germany);

        // Substring matching hides every numbered variant of these groups; Obj2 reveals the
        // villageDef and leftFlank groups again under the same substrings.
        foreach (var unitGroup in GameLogic.instance.unitGroups.Values) {
            if (unitGroup.name.Contains("villageDef")) {
                unitGroup.ShowUnitGroup(false);
            }
            if (unitGroup.name.Contains("leftFlank")) {
                unitGroup.ShowUnitGroup(false);
            }
            if (unitGroup.name.Contains("obj7_wave")) {
                unitGroup.ShowUnitGroup(false);
            }
        }

        //hitch stuff
        Hitch(GetUnitGroup("G_player1_Support").GetUnitByName("kubelA"), GetUnitGroup("G_player1_Support").GetUnitByName("lefthA"), HitchOptions.TeleportTrailer);
        Hitch(GetUnitGroup("G_player1_Support").GetUnitByName("kubelB"), GetUnitGroup("G_player1_Support").GetUnitByName("lefthB"), HitchOptions.TeleportTrailer);
        Hitch(GetUnitGroup("G_player1_Core").GetUnitByName("transportA"), GetUnitGroup("G_player1_Core").GetUnitByName("pak40a"), HitchOptions.TeleportTrailer);

        SkillSystem.instance.InitSkills();

        // These player groups start under Player3 control. Core returns to Player1 at
        // missionTimerSec 4, midVillage when Obj3 starts, and the 3rd division when it reaches its
        // arrival point in Obj6.
        SetPlayerForUnitGroup("G_player1_3rd_pzg_div", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_midVillage", PlayerId.Player3);

        SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Tank", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Support", PlayerId.Player3);

        // Revealed later: midVillage in Obj2, G_obj4hillAttackers in Obj3, the big hill wave in
        // Obj4, G_attackersVsAA and the 3rd division in Obj5, and G_obj3attackers after Obj3's
        // delay.
        GetUnitGroup("G_player1_midVillage").ShowUnitGroup(false);
        GetUnitGroup("G_obj3attackers").ShowUnitGroup(false);
        GetUnitGroup("G_obj4hillAttackers_big").ShowUnitGroup(false);
        GetUnitGroup("G_obj4hillAttackers").ShowUnitGroup(false);
        GetUnitGroup("G_attackersVsAA").ShowUnitGroup(false);
        GetUnitGroup("G_player1_3rd_pzg_div").ShowUnitGroup(false);
    }


    /// <summary>
    /// Worked timing: ticks 1 to 5 only count animationFadingTime down from 5 to 0. Tick 6 sets
    /// missionTimerSec to 1, tick 7 sets it to 2 and plays the briefing, and tick 9 sets it to 4
    /// and gives Core to Player1. After that the timer rises every tick, so each equality test
    /// fires once.
    /// </summary>
    protected override void OnServerUpdate() {
        ++serverFrameCount;
        if (serverFrameCount % 20 == 0) {
            serverFrameCount = 0;
            if (animationFadingTime > 0) {
                --animationFadingTime;
            } else {
                ++missionTimerSec;
            }

            if (missionTimerSec == 4) {
                SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
            }
            if (missionTimerSec == 2) {
                MissionChatter(Portrait.GE_Commander, "GE06_BriefingObj01", 0f, 2f, MissionVoiceMode.Normal);
            }
        }
    }

    /// <summary>
    /// The briefing's end starts the objective chain; no other code here creates GE06_Obj1.
    /// </summary>
    internal override void OnChatterEnded() {
        string chatter = MissionHelper.instance.lastChatter.chatterCode;

        if (chatter == "GE06_BriefingObj01") {
            CreateObjective<GE06_Obj1>("ge06_obj01");
        }
    }

    #endregion
}

/// <summary>
/// First objective: wipe out every group tagged obj1_left and obj1_right, with a separate marker
/// for each side.
/// </summary>
[Serializable]
public class GE06_Obj1 : ObjectiveLogic {
    Marker leftMarker;
    Marker rightMarker;
    GE06 m;

    /// <summary>
    /// Live target groups for each side; a side is cleared when its list is empty.
    /// </summary>
    private List<UnitGroup> left;
    private List<UnitGroup> right;

    public override void OnStart() {
        left = new List<UnitGroup>();
        right = new List<UnitGroup>();
        m = (GE06)Mission.instance;
        // Player1 gets extra air support on every challenge except the first.
        if (m.GetCurrentChallenge() != ChallengeType.First) {
            AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 1, 1);
            AddAirSupport(PlayerId.Player1, AircraftType.Recon, 2, 2);
        }

        leftMarker = objective.AddMarker("L_obj1a", MarkerType.Attack, MarkerSize.Large);
        rightMarker = objective.AddMarker("L_obj1b", MarkerType.Attack, MarkerSize.Large);

        foreach (var unitGroup in GameLogic.instance.unitGroups.Values) {
            if (unitGroup.name.Contains("obj1_left")) {
                left.Add(unitGroup);
            }
            if (unitGroup.name.Contains("obj1_right")) {
                right.Add(unitGroup);
            }
        }
    }

    /// <summary>
    /// Each side shrinks on its own. When one side empties, its marker is removed. If the other
    /// side is already empty, the objective succeeds and the next briefing is queued; otherwise
    /// generic04 plays. The Count &gt; 0 guards make later wipes of groups on a cleared side do
    /// nothing.
    /// </summary>
    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup) {
        if (left.Count > 0 && left.Contains(wipedGroup)) {
            left.Remove(wipedGroup);

            if (left.Count <= 0) {
                leftMarker.Destroy();
                if (right.Count <= 0) {
                    SetObjectiveSuccess();
                    // The end of GE06_BriefingObj02 is what advances to Obj2 in OnChatterEnded.
                    MissionChatter(Portrait.GE_Commander, "cmd_generic01", 0f, 2f, MissionVoiceMode.Normal);
                    MissionChatter(Portrait.GE_Commander, "GE06_BriefingObj02", 2f, 2f, MissionVoiceMode.Normal);
                } else {
                    MissionChatter(Portrait.GE_Commander, "cmd_generic04", 0f, 2f, MissionVoiceMode.Normal);
                }
            }
        }

        if (right.Count > 0 && right.Contains(wipedGroup)) {
            right.Remove(wipedGroup);

            if (right.Count <= 0) {
                rightMarker.Destroy();
                if (left.Count <= 0) {
                    SetObjectiveSuccess();
                    MissionChatter(Portrait.GE_Commander, "cmd_generic01", 0f, 2f, MissionVoiceMode.Normal);
                    MissionChatter(Portrait.GE_Commander, "GE06_BriefingObj02", 2f, 2f, MissionVoiceMode.Normal);
                } else {
                    MissionChatter(Portrait.GE_Commander, "cmd_generic04", 0f, 2f, MissionVoiceMode.Normal);
                }
            }
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit) {
        // Only a Player1 unit fires this trigger; disabling the location keeps the help group from
        // being ordered again by later entries.
        if (unit.state.player == PlayerId.Player1 && locationName == "L_obj1_smallGroupTrigger") {
            MoveToLocation("G_obj1_help_2", "L_obj1b", MoveMode.Normal);
            DisableLocation("L_obj1_smallGroupTrigger");
        }
    }

    public override void OnChatterEnded() {
        string chatter = MissionHelper.instance.lastChatter.chatterCode;
        if (chatter == "GE06_BriefingObj02") {
            CreateObjective<GE06_Obj2>("ge06_obj02");
            DestroyObjective();
        }
    }
    /// <summary>
    /// Zeroes the hp of every unit in the target groups on both sides that are not yet wiped out.
    /// </summary>
    public override void OnSkipObjective() {
        foreach (var ug in left) {
            if (ug.isWipedOut)
                continue;
            foreach (var u in ug.units) {
                u.state.hp = 0f;
            }
        }
        foreach (var ug in right) {
            if (ug.isWipedOut)
                continue;
            foreach (var u in ug.units) {
                u.state.hp = 0f;
            }
        }
    }
}

/// <summary>
/// Second objective: reveal the village defenders, then wait for a Player1 ground unit to reach
/// L_obj2.
/// </summary>
[Serializable]
public class GE06_Obj2 : ObjectiveLogic {
    Marker northWestVillage;
    private int obj2state;

    public override void OnStart() {
        IncreaseLevelLimits();

        foreach (var unitGroup in GameLogic.instance.unitGroups.Values) {
            if (unitGroup.name.Contains("villageDef")) {
                unitGroup.ShowUnitGroup(true);
            }
            if (unitGroup.name.Contains("leftFlank")) {
                unitGroup.ShowUnitGroup(true);
            }
        }

        GetUnitGroup("G_player1_midVillage").ShowUnitGroup(true);
        northWestVillage = objective.AddMarker("L_northWest_village", MarkerType.Attack, MarkerSize.Large);
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit) {
        // obj2state keeps the trigger to one firing. Airplanes are excluded, so a unit flying over
        // the village does not complete the objective.
        if (obj2state == 0 && unit.state.player == PlayerId.Player1 && locationName == "L_obj2" && unit.prototype.subtype != Subtype.Airplane) {
            obj2state = 1;
            northWestVillage.Destroy();
            MissionChatter(Portrait.GE_Commander, "ge06_cmdr01", 0f, 2f, MissionVoiceMode.Normal);
            DisableLocation("L_obj2");
        }
    }

    public override void OnChatterEnded() {
        string chatter = MissionHelper.instance.lastChatter.chatterCode;
        // Hands off to Obj3, then gives Player3 one recon flight and calls it on the recon target
        // at once.
        if (chatter == "ge06_cmdr01") {
            HideObjective();
            CreateObjective<GE06_Obj3>("ge06_obj03");
            AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
            CallAirStrike(AircraftType.Recon, "L_obj3_reconTarget", PlayerId.Player3);
            DestroyObjective();
        }
    }
}

/// <summary>
/// Third objective: hold L_obj3 against a delayed attack wave, while the hill fight that leads to
/// Obj4 can start alongside it.
/// </summary>
[Serializable]
public class GE06_Obj3 : ObjectiveLogic {
    
    Marker markerObj3;
    GE06 m;
    
    /// <summary>
    /// Counts 20-frame ticks from the start of this objective. With baseDelay 15, the attackers
    /// appear at tick 15 and Player2's bomber strike is called at tick 30.
    /// </summary>
    private int obj3Timer = 0;
    private int obj3State = 0;
    private int baseDelay = 15;
    
    public override void OnStart() {
        m = (GE06)Mission.instance;

        markerObj3 = objective.AddMarker("L_obj3", MarkerType.Defend, MarkerSize.Large);
        
        // Sets the obj4 defenders, the left flank and the AA battery groups to the Defender type.
        foreach (var unitGroup in GameLogic.instance.unitGroups.Values) {
            if (unitGroup.name.Contains("obj4defenders")) {
                unitGroup.type = UnitGroup.UnitGroupType.Defender;
            }
            if (unitGroup.name.Contains("leftFlank")) {
                unitGroup.type = UnitGroup.UnitGroupType.Defender;
            }
            if (unitGroup.name == "G_AAbattery") {
                unitGroup.type = UnitGroup.UnitGroupType.Defender;
            }
        }
        
        // midVillage has been held by Player3 since the mission started and becomes Player1's
        // here.
        SetPlayerForUnitGroup("G_player1_midVillage", PlayerId.Player1);

        GetUnitGroup("G_obj4hillAttackers").ShowUnitGroup(true);
        // The hill attackers only move to a staging location here; they are sent along their
        // attack path later, either by combat or by this objective's success.
        AttackMoveToLocation("G_obj4hillAttackers", "L_obj4_prepare", MoveMode.Directional | MoveMode.EdgeWalk);
    }

    /// <summary>
    /// Uses the same callback loop as GE06.OnHillGroupFinishedAttacking but targets Player1 units
    /// inside L_obj3. When none are there it logs a message, and the group gets no further orders.
    /// </summary>
    void OnTownGroupFinishedAttacking(UnitGroup unitGroup) {
        ServerUnit finishedUnit = MissionHelper.instance.GetRandomCoreUnit(PlayerId.Player1, "L_obj3");

        if (finishedUnit != null) {
            AttackMoveToPoint(unitGroup.name, finishedUnit.ServerPosition, MoveMode.Normal, OnTownGroupFinishedAttacking);
        } else {
            Debug.Log("There is no " + PlayerId.Player1 + " unit in location: L_obj3");
        }
    }

    public override void OnServerUpdate() {
        if (m.serverFrameCount % 20 == 0) {
            obj3Timer++;

            if (obj3Timer == baseDelay) {
                GetUnitGroup("G_obj3attackers").ShowUnitGroup(true);
                AttackMoveToLocation("G_obj3attackers", "L_obj3", MoveMode.EdgeWalk, OnTownGroupFinishedAttacking);
            }
        
            if (obj3Timer == (baseDelay + 15)) {
                CallAirStrike(AircraftType.TacBomber, "L_obj3", PlayerId.Player2);

            }

            // frequent mission fail check
            if (obj3State == 0) {
                // Runs on ticks where missionTimerSec is a multiple of 5, which is every fifth
                // tick once the timer runs. It fails only when Player1 and Player3 have no units
                // in L_obj3 and Player2 has at least one there; an empty location does not fail.
                if (m.missionTimerSec % 5 == 0) {

                    int countPlayer1 = GetPlayerUnitCount(PlayerId.Player1, "L_obj3");
                    int countPlayer3 = GetPlayerUnitCount(PlayerId.Player3, "L_obj3");
                    int countPlayer2 = GetPlayerUnitCount(PlayerId.Player2, "L_obj3");

                    int countPlayer = countPlayer1 + countPlayer3;
                    int countComput = countPlayer2;

                    if (countPlayer == 0 && 0 < countComput) {
                        markerObj3.Destroy();
                        SetObjectiveFailed();
                        MissionChatter(Portrait.GE_Commander, "ge06_fail01", 0f, 2f, MissionVoiceMode.Normal);
                        // A state of -1 stops further checks; success sets 1 for the same reason.
                        obj3State = -1;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Three outcomes. If Obj4 is won and Obj5 is unclaimed, ge06_cmdr03 is queued, and its end
    /// creates Obj5 here. If Obj4 was never assigned, the hill attackers are sent and this
    /// objective stays alive, so that defender combat can still assign Obj4. Otherwise this
    /// objective ends, and Obj4 checks obj3completed when it finishes.
    /// </summary>
    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup) {
        if (wipedGroup.name == "G_obj3attackers") {
            SetObjectiveSuccess();
            m.obj3completed = true;
            markerObj3.Destroy();
            obj3State = 1;

            if (m.obj4completed && !m.obj5assigned) {
                m.obj5assigned = true;
                MissionChatter(Portrait.GE_Commander, "ge06_cmdr03", 0f, 2f, MissionVoiceMode.Normal);
            } else if (!m.obj4assigned) {
                MissionChatter(Portrait.GE_Commander, "ge06_cmdr02", 0f, 2f, MissionVoiceMode.Normal);
                AttackMoveOnPath("G_obj4hillAttackers", "P_obj4_attackers", MoveMode.Normal, m.OnHillGroupFinishedAttacking);
            } else {
                DestroyObjective();
            }
        }
    }

    /// <summary>
    /// Either branch sets obj4assigned, so Obj4 is assigned once. The trigger is combat involving
    /// an obj4defenders group, or, while Obj3 is unfinished, the hill attackers entering combat,
    /// which also launches them along their path.
    /// </summary>
    public override void OnUnitGotInCombat(ServerUnit unit) {
        if (!m.obj4assigned && unit.unitGroup && unit.unitGroup.name.Contains("obj4defenders")) {
            m.obj4assigned = true;

            MissionChatter(Portrait.GE_TkCmdr, "ge06_tkcmdr01", 0f, 3f, MissionVoiceMode.Normal);
            MissionChatter(Portrait.GE_Commander, "cmd_generic05", 0f, 2f, MissionVoiceMode.Normal);
        } else if (!m.obj4assigned && !m.obj3completed && unit.unitGroup && unit.unitGroup.name == "G_obj4hillAttackers") {
            m.obj4assigned = true;

            MissionChatter(Portrait.GE_Commander, "ge06_cmdr09", 0f, 2f, MissionVoiceMode.Normal);
            AttackMoveOnPath("G_obj4hillAttackers", "P_obj4_attackers", MoveMode.Normal, m.OnHillGroupFinishedAttacking);
        }
    }

    /// <summary>
    /// cmd_generic05 creates Obj4 but destroys this objective only if it is already complete, so
    /// the town defence and the hill defence can run side by side. ge06_cmdr09 can only occur while
    /// Obj3 is unfinished, so it does not destroy this objective.
    /// </summary>
    public override void OnChatterEnded() {
        string chatter = MissionHelper.instance.lastChatter.chatterCode;

        if (chatter == "ge06_tkcmdr01") {
            SendMinimapWarning(MinimapWarningType.Normal, "L_obj4_target");
        } else if (chatter == "ge06_fail01") {
            Defeat();
            DestroyObjective();
        } else if (chatter == "cmd_generic05") {
            CreateObjective<GE06_Obj4>("ge06_obj04");
            if (m.obj3completed) {
                DestroyObjective();
            }
        } else if (chatter == "ge06_cmdr09") {
            CreateObjective<GE06_Obj4>("ge06_obj04");
        } else if (chatter == "ge06_cmdr03") {
            CreateObjective<GE06_Obj5>("ge06_obj05");
            DestroyObjective();
        }
    }

    public override void OnSkipObjective() {
        foreach (var u in GetUnitGroup("G_obj3attackers").units) {
            u.state.hp = 0f;
        }
    }
}

/// <summary>
/// Fourth objective: keep at least one obj4defenders group alive until every hill attacker group is
/// wiped out.
/// </summary>
[Serializable]
public class GE06_Obj4 : ObjectiveLogic {
    Marker markerObj4;
    GE06 m;

    /// <summary>
    /// Lists filled once in OnStart from groups not yet wiped out; groups are never added later.
    /// </summary>
    private List<UnitGroup> attackers;
    private List<UnitGroup> defenders;

    public override void OnStart() {
        markerObj4 = objective.AddMarker("L_obj4_target", MarkerType.Defend, MarkerSize.Large);

        attackers = new List<UnitGroup>();
        defenders = new List<UnitGroup>();

        m = (GE06)Mission.instance;

        foreach (var unitGroup in GameLogic.instance.unitGroups.Values) {
            if (!unitGroup.isWipedOut) {
                // The substring also matches G_obj4hillAttackers_big, so the big wave revealed
                // below counts toward success even though it is listed before it is shown.
                if (unitGroup.name.Contains("obj4hillAttackers")) {
                    attackers.Add(unitGroup);
                }
                if (unitGroup.name.Contains("obj4defenders")) {
                    defenders.Add(unitGroup);
                }
                
            }
        }

        GetUnitGroup("G_obj4hillAttackers_big").ShowUnitGroup(true);
        AttackMoveOnPath("G_obj4hillAttackers_big", "P_obj4_attackers_big", MoveMode.EdgeWalk, m.OnHillGroupFinishedAttacking);
    }

    public override void OnServerUpdate() {
        if (m.serverFrameCount % 20 == 0) {

        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup) {
        // Losses among the attackers count only while a defender group remains. When the last
        // attacker group falls, Obj5 is queued here only if Obj3 is done and Obj5 is unclaimed.
        // Otherwise this objective ends, and Obj3's completion handles the hand-off.
        if (defenders.Count > 0 && attackers.Contains(wipedGroup)) {
            attackers.Remove(wipedGroup);
            if (attackers.Count <= 0) {
                m.obj4completed = true;
                SetObjectiveSuccess();
                markerObj4.Destroy();
                MissionChatter(Portrait.GE_Commander, "cmd_generic03", 0f, 1f, MissionVoiceMode.Normal);

                if (m.obj3completed && !m.obj5assigned) {
                    m.obj5assigned = true;
                    MissionChatter(Portrait.GE_Commander, "ge06_cmdr03", 0f, 2f, MissionVoiceMode.Normal);
                } else {
                    DestroyObjective();
                }
            }
        }
        // Losing the last defender group queues ge06_fail02, whose end calls Defeat.
        if (defenders.Count > 0 && defenders.Contains(wipedGroup)) {
            defenders.Remove(wipedGroup);
            if (defenders.Count <= 0) {
                MissionChatter(Portrait.GE_Commander, "ge06_fail02", 0f, 2f, MissionVoiceMode.Normal);
                SetObjectiveFailed();
            }
        }
    }

    public override void OnChatterEnded() {
        string chatter = MissionHelper.instance.lastChatter.chatterCode;

        if (chatter == "ge06_cmdr03") {
            CreateObjective<GE06_Obj5>("ge06_obj05");
            DestroyObjective();
        }
        if (chatter == "ge06_fail02") {
            Defeat();
            DestroyObjective();
        }
    }

    /// <summary>
    /// Only the attackers are killed, which meets the success condition above.
    /// </summary>
    public override void OnSkipObjective() {
        foreach (var ug in attackers) {
            if (ug.isWipedOut)
                continue;
            foreach (var u in ug.units) {
                u.state.hp = 0f;
            }
        }
    }
}

/// <summary>
/// Fifth objective: reveal the AA attack group, send it to L_obj6 after a delay, and hand off once
/// it is in combat.
/// </summary>
[Serializable]
public class GE06_Obj5 : ObjectiveLogic {
    int obj5State;
    /// <summary>
    /// Counts 20-frame ticks while both Obj3 and Obj4 are complete. Both flags are set on every
    /// path that creates this objective, so it counts from the start, and the attack order goes out
    /// once, at tick 20.
    /// </summary>
    private int obj5timer;
    Marker markerObj5;
    GE06 m;

    public override void OnStart() {
        m = (GE06)Mission.instance;
        // The move marker reuses the L_obj3 location.
        markerObj5 = objective.AddMarker("L_obj3", MarkerType.Move, MarkerSize.Large);
        GetUnitGroup("G_attackersVsAA").ShowUnitGroup(true);
        IncreaseLevelLimits();
    }

    public override void OnServerUpdate() {
        if (m.serverFrameCount % 20 == 0) {

            if (m.obj3completed && m.obj4completed) {
                obj5timer++;
            }

            if (obj5timer == 20) {
                AttackMoveToLocation("G_attackersVsAA", "L_obj6", MoveMode.Normal);
            }
        }
    }

    public override void OnUnitGotInCombat(ServerUnit unit) {
        // obj5State makes this trigger fire once; any unit of the AA attack group entering combat
        // is enough.
        if (obj5State == 0 && unit.unitGroup && unit.unitGroup.name == "G_attackersVsAA") {
            MissionChatter(Portrait.GE_Rifleman, "ge06_sdr01", 2f, 2f, MissionVoiceMode.Normal);
            MissionChatter(Portrait.GE_Commander, "ge06_cmdr04", 0f, 2f, MissionVoiceMode.Normal);
            obj5State = 1;
        }
    }

    public override void OnChatterEnded() {
        string chatter = MissionHelper.instance.lastChatter.chatterCode;
        // When the soldier's warning line ends, it flags the left flank on the minimap and sends
        // the 3rd division, still under Player3 control, toward its arrival point.
        if (chatter == "ge06_sdr01") {
            SendMinimapWarning(MinimapWarningType.Normal, "L_leftFlank_warning");
        }
        if (chatter == "ge06_sdr01") {
            GetUnitGroup("G_player1_3rd_pzg_div").ShowUnitGroup(true);
            MoveToLocation("G_player1_3rd_pzg_div", "L_3rd_div_arrives", MoveMode.EdgeWalk);
        }
        // This objective ends when the commander's line finishes, not when combat starts.
        if (chatter == "ge06_cmdr04") {
            markerObj5.Destroy();
            HideObjective();
            CreateObjective<GE06_Obj6>("ge06_obj06");
            DestroyObjective();
        }
    }
}

/// <summary>
/// Sixth objective: wipe out the AA attack groups while at least one AA battery group survives.
/// </summary>
[Serializable]
public class GE06_Obj6 : ObjectiveLogic {
    Marker markerObj6;
    /// <summary>
    /// Armor units of the attack groups at the start; when all of them have died, the attack
    /// groups' surrender courage drops to Coward.
    /// </summary>
    private List<ServerUnit> armored;
    private List<UnitGroup> defenders;
    private List<UnitGroup> attackers;
    private List<UnitGroup> AAbatteries;

    public override void OnStart() {
        markerObj6 = objective.AddMarker("L_obj6", MarkerType.Defend, MarkerSize.Large);
        armored = new List<ServerUnit>();
        defenders = new List<UnitGroup>();
        attackers = new List<UnitGroup>();
        AAbatteries = new List<UnitGroup>();

        foreach (var unitGroup in GameLogic.instance.unitGroups.Values) {
            if (unitGroup.isWipedOut)
                continue;
            // Only groups that still have active units are tracked, so each list holds what can
            // still fight when the objective begins.
            if (unitGroup.GetActiveUnitCount(true, false) <= 0)
                continue;


            if (unitGroup.name.Contains("attackersVsAA")) {
                attackers.Add(unitGroup);
            }
            if (unitGroup.name.Contains("leftFlank")) {
                defenders.Add(unitGroup);
            }
            if (unitGroup.name.Contains("AAbattery")) {
                AAbatteries.Add(unitGroup);
            }
        }
        foreach (var ug in attackers) {
            foreach (var u in ug.units) {
                if (u.GetUnitType() == UnitType.Armor) {
                    armored.Add(u);
                }
            }
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit) {
        // Control of the 3rd division passes from Player3 to Player1 when one of its units reaches
        // the arrival point; disabling the location makes this happen once.
        if (unit.state.player == PlayerId.Player3 && unit.unitGroup && unit.unitGroup.name == "G_player1_3rd_pzg_div" && locationName == "L_3rd_div_arrives") {
            MissionChatter(Portrait.GE_TkCmdr, "ge06_tkcmdr02", 0f, 2f, MissionVoiceMode.Normal);
            SetPlayerForUnitGroup("G_player1_3rd_pzg_div", PlayerId.Player1);
            DisableLocation("L_3rd_div_arrives");
        }
    }

    /// <summary>
    /// If there was no armored unit at the start, the list is empty and the courage change never
    /// happens.
    /// </summary>
    public override void OnUnitDied(ServerUnit u) {
        if (armored.Count > 0 && armored.Contains(u)) {
            armored.Remove(u);

            if (armored.Count <= 0) {
                foreach (var ug in attackers) {
                    ug.surrenderCourage = UnitGroup.CourageLevel.Coward;
                }
            }
        }
    }

    /// <summary>
    /// Success needs every attacker group gone while at least one AA battery remains. Losing every
    /// leftFlank group only plays a sergeant line. Losing every AA battery fails the objective, and
    /// the end of ge06_fail03 calls Defeat.
    /// </summary>
    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup) {
        if (attackers.Count > 0 && attackers.Contains(wipedGroup)) {
            attackers.Remove(wipedGroup);
            if (attackers.Count <= 0 && AAbatteries.Count > 0) {
                SetObjectiveSuccess();
                markerObj6.Destroy();
                MissionChatter(Portrait.GE_Commander, "ge06_cmdr05", 0f, 2f, MissionVoiceMode.Normal);
                MissionChatter(Portrait.GE_Rifleman, "ge06_sdr02", 3f, 2f, MissionVoiceMode.Normal);
                // ge06_cmdr06 is queued last, and its end starts Obj7.
                MissionChatter(Portrait.GE_Commander, "ge06_cmdr06", 1f, 2f, MissionVoiceMode.Normal);
            }
        }
        if (defenders.Count > 0 && defenders.Contains(wipedGroup)) {
            defenders.Remove(wipedGroup);
            if (defenders.Count <= 0) {
                MissionChatter(Portrait.GE_Sergeant, "ge06_srgnt01", 0f, 2f, MissionVoiceMode.Normal);
            }
        }
        if (AAbatteries.Count > 0 && AAbatteries.Contains(wipedGroup)) {
            AAbatteries.Remove(wipedGroup);
            if (AAbatteries.Count <= 0) {
                SetObjectiveFailed();
                markerObj6.Destroy();
                MissionChatter(Portrait.GE_Commander, "ge06_fail03", 0f, 2f, MissionVoiceMode.Normal);
            }
        }
    }

    public override void OnChatterEnded() {
        string chatter = MissionHelper.instance.lastChatter.chatterCode;

        if (chatter == "ge06_cmdr06") {
            // Only the first left-flank group is ordered back, and only if it is not wiped out.
            if (!GetUnitGroup("G_player3_leftFlank_1").isWipedOut) {
                MoveToLocation("G_player3_leftFlank_1", "L_obj6_fallBack", MoveMode.Directional);
            }
            HideObjective();
            CreateObjective<GE06_Obj7>("ge06_obj07");
            DestroyObjective();
        }
        if (chatter == "ge06_tkcmdr02") {
            SendMinimapWarning(MinimapWarningType.Reinforcement, "L_3rd_div_arrives");
        }
        if (chatter == "ge06_fail03") {
            Defeat();
            DestroyObjective();
        }
    }
    public override void OnSkipObjective() {
        foreach (var ug in attackers) {
            if (ug.isWipedOut)
                continue;
            foreach (var u in ug.units) {
                u.state.hp = 0f;
            }
        }
    }
}
