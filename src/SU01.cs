/*
 * Runs a convoy-defence mission in which players 1, 3, 4, 6 and 7 form the Soviet team and players
 * 2, 5 and 8 the German team. SU01 sets up teams, hitches, groups and tutorials at start, ticks a
 * timer every 20 server frames, and creates the objectives when the matching commander chatter
 * ends. SU01_Obj1 takes over during play: it spawns convoy units for Player3 in batches of five,
 * and each running total of units sent triggers a scripted enemy wave, reinforcement or air
 * strike. Convoy units that escape or die are counted in fields shared through the mission
 * singleton. Once every sent unit has been removed the objective wins, and once too many have died
 * it fails; either outcome is finished by SU01.OnChatterEnded.
 */
using KiteExternal;
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the mission-wide counters and flags that SU01_Obj1 reads and changes through its cast of
/// the Mission singleton.
/// </summary>
public class SU01 : Mission
{
    /// <summary>
    /// Deaths allowed before the convoy objective fails. Failure happens once diedConvoyUnits
    /// exceeds this value, so with 10 the eleventh death fails it. OnStart sets it to 0 for the
    /// first challenge.
    /// </summary>
    internal int maxDeadConvoyUnits = 10;
    internal int diedConvoyUnits = 0;  
    /// <summary>
    /// Total convoy units to send. Obj1 stops spawning when convoyUnitsSent passes this value minus
    /// one, and it wins when removedConvoyUnits equals it.
    /// </summary>
    internal int maxSentConvoyUnits = 100;
    internal int convoyUnitsSent = 0;
    /// <summary>
    /// Convoy units that reached the end of their path. Shown in the objective text next to
    /// diedConvoyUnits.
    /// </summary>
    internal int convoyEscaped = 0;

    internal bool southComplete = false;
    internal bool northComplete = false;
    /// <summary>
    /// The reinforcement group whose arrival started the "cmd_reinf" chatter. It is kept until that
    /// chatter ends so that the minimap warning can point at it.
    /// </summary>
    internal UnitGroup reinforcementArrived = null;

    internal bool isControllerUsed = false;

    /// <summary>
    /// Number of 20-frame ticks to wait before missionTimerSec starts counting.
    /// </summary>
    private int animationFadingTimer = 5;

    /// <summary>
    /// Set when Player1 tows or untows, or when the tow popup has been shown. It keeps the popup at
    /// the 60th timer tick from appearing.
    /// </summary>
    internal bool tutorialTowing = false;
    private bool ammoTutorialStarted = false;
    private bool fuelTutorialStarted = false;
    private bool towTutorialStarted = false;
    /// <summary>
    /// Equals the number of Hitch calls in OnStart that pass OnAttackingWavesCompletedTowing. The
    /// wave groups are hidden only after all of those callbacks have fired.
    /// </summary>
    private int attackingWavesTowedUnitCounter = 4;

    internal ServerUnit dzsokker = null;

    /// <summary>
    /// Counts 1 to 20 and is reset to 0 on each tick. The objective's update acts when this value
    /// is a multiple of 20, so its ticks line up with this reset.
    /// </summary>
    internal ulong serverFrameCount = 0;
    internal ulong missionTimerSec = 0;

    internal Marker marker_1 = null;
    internal Marker marker_2 = null;
    internal Marker marker_3 = null;
    internal Marker marker_4 = null;

    internal bool obj1assigned = false, obj2assigned = false,  obj2bassigned = false;

    internal int counter = 0;

    /// <summary>
    /// Active wave groups, sorted by name suffix in OnStart.
    /// </summary>
    internal List<UnitGroup> southWave_down;
    internal List<UnitGroup> southWave_up;
    internal List<UnitGroup> northWave_down;
    internal List<UnitGroup> northWave_up;
    
    /// <summary>
    /// SU01_Obj1 only counts toward and spawns convoy batches while this is true. When it turns
    /// false, Obj1 sends its state and counter back to zero.
    /// </summary>
    internal bool convoyCounterStart = false;

    /// <summary>
    /// Prototype used both to spawn convoy units and to recognise them in random target picks and
    /// in death counting.
    /// </summary>
    public UnitPrototype convoyUnit;

    /// <summary>
    /// Must run before any objective exists. Obj1 relies on dzsokker, the player ownership and the
    /// hidden reinforcement groups that are set here.
    /// </summary>
    internal override void OnStart()
    {
        year = 1941;
        month = 12;

        SetVehicleLights(true, 0f);

        dzsokker = GetUnitByName("dzsokker");
        dzsokker.SetActive(false);

        secondStarThreshold = 6000;
        thirdStarThreshold = 8000;

        // On the first challenge the first convoy death fails the objective.
        if (GetCurrentChallenge() == ChallengeType.First)
        {
            maxDeadConvoyUnits = 0;
        }

        // Set Player teams and nations and countries
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1); SetPlayerNation(PlayerId.Player1, Nation.Russian); SetPlayerCountry(PlayerId.Player1, Country.SovietUnion);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1); SetPlayerNation(PlayerId.Player3, Nation.Russian); SetPlayerCountry(PlayerId.Player3, Country.SovietUnion);
        SetPlayerTeam(PlayerId.Player4, TeamId.Team1); SetPlayerNation(PlayerId.Player4, Nation.Russian); SetPlayerCountry(PlayerId.Player4, Country.SovietUnion);
        SetPlayerTeam(PlayerId.Player6, TeamId.Team1); SetPlayerNation(PlayerId.Player6, Nation.Russian); SetPlayerCountry(PlayerId.Player6, Country.SovietUnion);
        SetPlayerTeam(PlayerId.Player7, TeamId.Team1); SetPlayerNation(PlayerId.Player7, Nation.Russian); SetPlayerCountry(PlayerId.Player7, Country.SovietUnion);

        // The German side: Player2 and Player8 get the tactical bombers below, Player5 is used for
        // the heavy bomber.
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2); SetPlayerNation(PlayerId.Player2, Nation.German); SetPlayerCountry(PlayerId.Player2, Country.Germany);
        SetPlayerTeam(PlayerId.Player5, TeamId.Team2); SetPlayerNation(PlayerId.Player5, Nation.German); SetPlayerCountry(PlayerId.Player5, Country.Germany);
        SetPlayerTeam(PlayerId.Player8, TeamId.Team2); SetPlayerNation(PlayerId.Player8, Nation.German); SetPlayerCountry(PlayerId.Player8, Country.Germany);

        UnitGroup group;

        group = GetUnitGroup("G_south_wave2_2");
        // Each of these four hitches reports completion to OnAttackingWavesCompletedTowing, which
        // decrements attackingWavesTowedUnitCounter from 4.
        Hitch(group.GetUnitByName("GE_Sdkfz222_tower"), group.GetUnitByName("GE_50mm_Pak38"), 
            HitchOptions.TeleportTrailer, OnAttackingWavesCompletedTowing);

        group = GetUnitGroup("G_north_wave3_1");
        Hitch(group.GetUnitByName("GE_Sdkfz222_tower"), group.GetUnitByName("GE_50mm_Pak38"), 
            HitchOptions.TeleportTrailer, OnAttackingWavesCompletedTowing);

        group = GetUnitGroup("G_north_wave1_2");
        Hitch(group.GetUnitByName("GE_Sdkfz222_tower"), group.GetUnitByName("GE_50mm_Pak38"), 
            HitchOptions.TeleportTrailer, OnAttackingWavesCompletedTowing);

        group = GetUnitGroup("G_north_wave2_2");
        Hitch(group.GetUnitByName("GE_Sdkfz222_tower"), group.GetUnitByName("GE_50mm_Pak38"), 
            HitchOptions.TeleportTrailer, OnAttackingWavesCompletedTowing);

        // The player's own gun is hitched with no callback, so it does not affect the wave
        // counter.
        UnitGroup supportGrp = GetUnitGroup("G_player1_Support");
        Hitch(supportGrp.GetUnitByName("SU_transport"), supportGrp.GetUnitByName("SU_45mm_M1937"), 
            HitchOptions.TeleportTrailer, null);

        SetAirSupport(PlayerId.Player2, AircraftType.TacBomber, 4, 4);
        SetAirSupport(PlayerId.Player8, AircraftType.TacBomber, 4, 4);

        southWave_down = new List<UnitGroup>();
        southWave_up = new List<UnitGroup>();
        northWave_down = new List<UnitGroup>();
        northWave_up = new List<UnitGroup>();


        // Only groups that still have active units are sorted. "_1" is tested before "_2", so
        // "G_south_wave2_1" goes to southWave_down and "G_north_wave1_2" to northWave_up. A name
        // matching neither suffix is skipped.
        foreach (UnitGroup grp in GameLogic.instance.unitGroups.Values)
        {
            if (grp.GetActiveUnitCount() > 0)
            {
                if (grp.name.Contains("south_wave"))
                {
                    if (grp.name.Contains("_1")) { southWave_down.Add(grp); continue; }
                    if (grp.name.Contains("_2")) { southWave_up.Add(grp); continue; }
                }

                if (grp.name.Contains("north_wave"))
                {
                    if (grp.name.Contains("_1")) { northWave_down.Add(grp); continue; }
                    if (grp.name.Contains("_2")) { northWave_up.Add(grp); continue; }
                }                
            }
        }


        // Assign skills
        MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();

        // Sets the Player ID for each UnitGroup (for the first phase of the level)
        SetPlayerForUnitGroup("G_player1_Support", PlayerId.Player3);
        // In the first phase the player's groups belong to Player3. A reinforcement group is
        // handed to Player1 only when it enters a "reinfPlayerSensor" location.
        SetPlayerForUnitGroup("G_player1_Infantry", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Tank", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
        SetPlayerForUnitGroup("G_p1Reinforcement_1", PlayerId.Player3);
        SetPlayerForUnitGroup("G_p1Reinforcement_2", PlayerId.Player3);
        SetPlayerForUnitGroup("G_p1Reinforcement_3", PlayerId.Player3);
        SetPlayerForUnitGroup("G_p1Reinforcement_4", PlayerId.Player3);

        // And hide the reinforcements at the start
        GetUnitGroup("G_p1Reinforcement_1").ShowUnitGroup(false);
        GetUnitGroup("G_p1Reinforcement_2").ShowUnitGroup(false);
        GetUnitGroup("G_p1Reinforcement_3").ShowUnitGroup(false);
        GetUnitGroup("G_p1Reinforcement_4").ShowUnitGroup(false);

        // Tutorial
        MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.UnitDrown);
        MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.SkillUsed);
    }

    /// <summary>
    /// Chains a follow-up tutorial after a popup closes. Each flag is cleared as it is used, so
    /// each follow-up plays once. If several flags are set, one popup ending starts all of them.
    /// </summary>
    internal override void OnTutorialEvent(TutorialType type)
    {
        if (type == TutorialType.TutorialPopupEnded && ammoTutorialStarted)
        {
            ammoTutorialStarted = false;
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.AmmoLowHardcore, false, 15);
        }

        if (type == TutorialType.TutorialPopupEnded && fuelTutorialStarted)
        {
            fuelTutorialStarted = false;
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.FuelLowHardcore, false, 15);
        }

        if (type == TutorialType.TutorialPopupEnded && towTutorialStarted)
        {
            towTutorialStarted = false;
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TowRelease, false, 15);
        }
    }

    internal override void OnTutorialServerEvent(TutorialServerEventType type, ServerUnit unit)
    {
        // unitDrowned stops the ice tip that Obj1 would otherwise show at the tenth convoy unit.
        if (type == TutorialServerEventType.UnitDrown)
        {
            unitDrowned = true;
        }
        
        // Show Suffering tutorial when a unit suffers for a first time
        if (type == TutorialServerEventType.SufferingStarted && unit.state.player == PlayerId.Player1)
        {
            // Disabling the event before starting the tutorial means only the first occurrence
            // shows it. The later branches follow the same pattern.
            MonoBehaviourSingleton<MissionHelper>.instance.DisableServerEvent(TutorialServerEventType.SufferingStarted);
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.SufferingHardcore, false, 15);
        }

        // Show Critical repair when a unit takes damage for a first time
        if (type == TutorialServerEventType.CriticalDamage && unit.state.player == PlayerId.Player1)
        {
            MonoBehaviourSingleton<MissionHelper>.instance.DisableServerEvent(TutorialServerEventType.CriticalDamage);
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.CriticalRepairUnitHardcore, false, 15);
        }

        // Show Resources tutorial when a unit has reached low ammo for a first time
        if (type == TutorialServerEventType.AmmoLow && unit.state.player == PlayerId.Player1)
        {
            MonoBehaviourSingleton<MissionHelper>.instance.DisableServerEvent(TutorialServerEventType.AmmoLow);
            
            // Only the popup starts here. The AmmoLowHardcore tutorial itself follows in
            // OnTutorialEvent once ammoTutorialStarted is seen.
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("AmmoLowHardcore", "gen_su_resource");
            ammoTutorialStarted = true;
        }

        // Show Resources tutorial when a unit has reached low fuel for a first time
        if (type == TutorialServerEventType.FuelLow && unit.state.player == PlayerId.Player1)
        {
            MonoBehaviourSingleton<MissionHelper>.instance.DisableServerEvent(TutorialServerEventType.FuelLow);

            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("FuelLowHardcore", "gen_su_resource");
            fuelTutorialStarted = true;
        }

        // Show Deflect tutorial when an enemy unit deflects for a first time
        if (type == TutorialServerEventType.Deflect && unit.state.player == PlayerId.Player2)
        {
            MonoBehaviourSingleton<MissionHelper>.instance.DisableServerEvent(TutorialServerEventType.Deflect);
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.DeflectHardcore, false, 15);
        }
    }

    /// <summary>
    /// A tow or untow by Player1 marks towing as learned, and in that case the SkillUsed event is
    /// not re-enabled. Any other report re-enables SkillUsed.
    /// </summary>
    internal override void OnTutorialServerEventExecuteCommand(TutorialServerEventType type, ServerUnit unit, UnitCommandType commandType)
    {
        // Detect if player has started towing
        if (type == TutorialServerEventType.SkillUsed && unit.state.player == PlayerId.Player1 &&
            (commandType == UnitCommandType.UnTow || commandType == UnitCommandType.Tow))
        {
            tutorialTowing = true;
        }
        else
        {
            MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.SkillUsed);
        }
    }

    /// <summary>
    /// Once all four hitched tow pairs have reported, every group whose name contains "wave" is
    /// hidden, including the ones not yet sent in.
    /// </summary>
    private void OnAttackingWavesCompletedTowing(ServerUnit u, UnitCommand cmd)
    {
        attackingWavesTowedUnitCounter--;
        if (attackingWavesTowedUnitCounter <= 0)
        {
            foreach (UnitGroup grp in GameLogic.instance.unitGroups.Values)
            {
                if (grp.name.Contains("wave"))
                {
                    grp.ShowUnitGroup(false);
                }
            }
        }
    }

    internal override void OnSetControllerMode(bool state)
    {
        isControllerUsed = state;
    }

    /// <summary>
    /// Each tick is 20 frames. Five ticks pass first, and then missionTimerSec climbs by one per
    /// tick.
    /// </summary>
    protected override void OnServerUpdate() // server calls - once per frame
    {
        serverFrameCount++;

        if (serverFrameCount % 20 == 0)
        {
            serverFrameCount = 0;

            // Example: ticks 1 to 5 bring animationFadingTimer from 5 to 0, tick 6 makes
            // missionTimerSec 1, and tick 7 makes it 2.
            if (animationFadingTimer > 0)
            {
                animationFadingTimer--;
            }
            else
            {
                missionTimerSec++;
            }

            // Each timer value is reached on one tick only, so these equality checks fire once.
            // The ending of "su01_cmdr01" and "su01_cmdr02" creates the two objectives in
            // OnChatterEnded.
            if (missionTimerSec == 2)
            {
                MissionChatter(Portrait.SU_Commander, "su01_cmdr01");
                MissionChatter(Portrait.SU_Commander, "su01_cmdr02");
            }

            if (missionTimerSec == 1)
            {
                MoveToLocation("G_player1_Core", "Player1_Start", MoveMode.Directional | MoveMode.EdgeWalk);
            }

            // If player has not towed units after 60s, show the towing tutorial
            if (missionTimerSec == 60 && !tutorialTowing &&
                MetaGameSingleton<PlayerProfile>.instance.GetSelectedGeneral() == GeneralType.Support)
            {
                MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TowRelease", "su01_towing");
                towTutorialStarted = true;
                tutorialTowing = true;
            }
        }
    }

    /// <summary>
    /// Enemy aircraft reaching the exit location are removed. A Player3 reinforcement unit reaching
    /// its sensor triggers the arrival chatter and hands its group to Player1.
    /// </summary>
    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Enemy plane escaped
        if (unit.state.player == PlayerId.Player2 &&
            unit.GetUnitType() == UnitType.Aircraft && locationName == "P2_AirEndLocation")
        {
            RemoveUnit(unit);
        }

        // The check requires Player3, the owner that OnStart gives to the reinforcement groups.
        if (unit.unitGroup != null && unit.state.player == PlayerId.Player3 && unit.unitGroup.name.Contains("p1Reinforcement") 
            && locationName.Contains("reinfPlayerSensor"))
        {
            reinforcementArrived = unit.unitGroup;
            MissionChatter(Portrait.SU_Commander, "cmd_reinf");

            SetPlayerForUnitGroup(unit.unitGroup.name, PlayerId.Player1);
        }
    }

    /// <summary>
    /// When a German unit that tows a trailer gets into combat, it drops the trailer. The trailer
    /// then carries out its group's existing command.
    /// </summary>
    internal override void OnUnitGotInCombat(ServerUnit unit)
    {
        if (unit.HasSlaveUnit() && unit.state.player == PlayerId.Player2)
        {
            // The trailer is captured before UnHitch so that it can still be given its command
            // afterwards.
            ServerUnit unitTow = unit.state.slaveUnit;

            UnHitch(unit);
            
            ExecuteExistingGroupCommand(unitTow);
        }
    }

    /// <summary>
    /// Acts on the chatter code that just ended. Objectives and the mission outcome start only
    /// after their spoken line finishes.
    /// </summary>
    internal override void OnChatterEnded()
    {
        string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

        if (chatterCode == "su01_cmdr01") 
        { 
            // The counts shown are the number that must survive (100 − 10 = 90 by default), the
            // total to send, the deaths and the escapes.
            CreateObjective<SU01_Obj1>("su01_obj01", maxSentConvoyUnits - maxDeadConvoyUnits, maxSentConvoyUnits, diedConvoyUnits, convoyEscaped);
            obj1assigned = true; 
        }
        if (chatterCode == "su01_cmdr02")
        {
            CreateObjective<SU01_Obj2>("su01_obj02");
            obj2assigned = true;
        }

        // "su01_cmdr10" is queued by Obj1 when too many convoy units have died, and "su01_cmdr11"
        // is queued by Obj1 on success.
        if(chatterCode == "su01_cmdr10")
        {
            Debug.Log("Defeat");
            Defeat();
        }
        if (chatterCode == "su01_cmdr11")
        {
            Debug.Log("Victory");
            MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
        }

        // "su01_cmdr14" is queued by Obj1 when the 45th convoy unit is sent.
        if (chatterCode == "su01_cmdr14")
        {
            CreateObjective<SU01_Obj2b>("su01_obj02b");
        }

        // If another group arrives before this chatter ends, reinforcementArrived holds the newer
        // group. No warning is sent if the group has no active units left.
        if(chatterCode == "cmd_reinf")
        {
            if (reinforcementArrived != null && reinforcementArrived.GetActiveUnitCount() > 0)
            {
                SendMinimapWarning(MinimapWarningType.Reinforcement, reinforcementArrived.units[0].ServerPosition);
                reinforcementArrived = null;
            }
        }
    }

    /// <summary>
    /// Set once any unit drowns and never cleared.
    /// </summary>
    internal bool unitDrowned = false;

    /// <summary>
    /// Set by Obj1 and checked by it so that victory is declared only once.
    /// </summary>
    internal bool victory = false;
    internal bool defeat = false;
}

/// <summary>
/// Convoy objective, run as a tick-driven state machine. State 0 waits for convoyCounterStart, 1
/// counts ticks, 2 spawns a batch and runs the events tied to the total sent, 3 waits for all units
/// to be removed, 4 has won, and −1 has failed.
/// </summary>
[Serializable]
public class SU01_Obj1 : ObjectiveLogic
{
    private int obj1state;
    private bool side = false;

    /// <summary>
    /// Counts both escaped and dead convoy units. Victory needs this to reach maxSentConvoyUnits.
    /// </summary>
    private int removedConvoyUnits = 0;

    private SU01 m;

    /// <summary>
    /// Starts at 26, so the first batch comes after 5 counting ticks (27 to 31, which exceeds 30).
    /// Later batches reset it to 0 and wait 31 ticks. After a pause the first batch also waits 31
    /// ticks.
    /// </summary>
    int obj1Counter = 26;

    /// <summary>
    /// Picks a uniformly random live Player3 convoy unit that is not a neutral target. Returns null
    /// when none is left.
    /// </summary>
    ServerUnit getRandomConvoyUnit()
    {
        List<ServerUnit> units = new List<ServerUnit>();

        foreach (ServerUnit sUnit in GameLogic.instance.activeServerUnits)
        {
            if (!sUnit.isDead && sUnit.state.player == PlayerId.Player3 && !sUnit.IsNeutralTarget() && sUnit.prototype == m.convoyUnit)
            {
                units.Add(sUnit);
            }
        }

        if (units.Count == 0) // Nincs SAJO a palyan
        { return null; }

        int i = Kite.ServerRandom.Range(0, units.Count);
        return units[i];
    }

    /// <summary>
    /// Each attacking group, when it finishes, is sent against a random convoy unit's current
    /// position with this same callback. The group keeps hunting until no convoy unit is left, and
    /// then it idles.
    /// </summary>
    void onAttackCompleated(UnitGroup unitGroup)
    {
        ServerUnit sUnit = getRandomConvoyUnit();

        if (sUnit != null)
        {
            AttackMoveToPoint(unitGroup.name, sUnit.ServerPosition, MoveMode.EdgeWalk, onAttackCompleated);
        }
    }

    /// <summary>
    /// Wave groups are hidden during setup, so they are shown before being sent to attack.
    /// </summary>
    void attackAndShow(string groupName, string locationName)
    {
        GetUnitGroup(groupName).ShowUnitGroup(true);
        AttackMoveToLocation(groupName, locationName, MoveMode.EdgeWalk, onAttackCompleated); 
    }

    public override void OnStart()
    {
        // Gives access to the shared SU01 counters. The cast requires the running Mission to be an
        // SU01.
        m = (SU01)MonoBehaviourSingleton<Mission>.instance;

        obj1state = 0;      

        // Both starting convoy groups report each unit that finishes its path to
        // OnConvoyReachedDestination.
        m.StartConvoyOnPath("G_convoy1", "P_convoy1", 7f, MoveMode.EdgeWalk, ConvoyOptions.None, OnConvoyReachedDestination);
        m.StartConvoyOnPath("G_convoy2", "P_convoy2", 7f, MoveMode.EdgeWalk, ConvoyOptions.None, OnConvoyReachedDestination);
    }

    /// <summary>
    /// An escaped unit is removed from play and counts toward removedConvoyUnits in the same way as
    /// a death, so a mix of escapes and deaths can still reach the victory total.
    /// </summary>
    private void OnConvoyReachedDestination(ServerUnit unit, UnitCommand cmd)
    {
        m.convoyEscaped++;

        RemoveUnit(unit);
        removedConvoyUnits++;
        UpdateObjectiveText("su01_obj01", m.maxSentConvoyUnits - m.maxDeadConvoyUnits, m.maxSentConvoyUnits, m.diedConvoyUnits, m.convoyEscaped);
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)
        {
            // Stopping the counter resets to state 0 only from states above zero. A failed
            // objective (−1) stays failed and never spawns again.
            if (obj1state > 0 && !m.convoyCounterStart)
            {
                obj1state = 0;
                obj1Counter = 0;
            }

            if (m.convoyCounterStart)
            {
                if (obj1state == 0)
                {
                    obj1state = 1;
                }                
            }

            if (obj1state == 1)
            {
                obj1Counter++;

                if (obj1Counter > 30)
                {
                    obj1Counter = 0;
                    obj1state = 2;
                    side = !side;
                }
            }

            if (obj1state == 2)
            {
                // side flips before each batch, and its first value is false, so the first five
                // units spawn for convoy1 and the batches then alternate.
                if (side)
                {
                    for (int i = 1; i <= 5; i++)
                    {
                        String locName = "L_convoy1_start_" + i;
                        SetUnitGroup(CreateUnit(m.convoyUnit, locName, PlayerId.Player3), "G_convoy1");
                        m.convoyUnitsSent++;
                    }
                }
                else
                {
                    for (int i = 1; i <= 5; i++)
                    {
                        String locName = "L_convoy2_start_" + i;
                        SetUnitGroup(CreateUnit(m.convoyUnit, locName, PlayerId.Player3), "G_convoy2");
                        m.convoyUnitsSent++;
                    }
                }

                // Going back to counting here is followed by the scripted events. Batches add 5
                // each, so the totals checked below (5 to 100) are each met on exactly one batch.
                obj1state = 1;

                // Wave 1 | 5 
                if (m.convoyUnitsSent == 5) {
                    attackAndShow("G_south_wave1_1", "L_southTargetLoc_1");

                    m.dzsokker.SetActive(true);
                    MoveOnPath(m.dzsokker, "P_dzsokker", MoveMode.Normal, null);

                    GetUnitGroup("G_p3_def_1_atg").EnableTargeting(false);

                    // marker_1 must already be assigned by the time the fifth unit is sent,
                    // because Destroy is called on it. It is replaced with a Defend marker.
                    m.marker_1.Destroy();
                    m.marker_1 = objective.AddMarker("L_obj2_1", MarkerType.Defend, MarkerSize.Large);

                    // Tutorial - Enable events
                    MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.SufferingStarted);
                    MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.CriticalDamage);
                    MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.Deflect);
                }

                // Wave 2 | 10
                if (m.convoyUnitsSent == 10) { 
                    attackAndShow("G_south_wave2_1", "L_southTargetLoc_1");

                    // The ice tip is skipped if any unit has already drowned.
                    if (!m.unitDrowned)
                    {
                        MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipIceMidcore", "su01_attackonice");
                    }
                }

                // Reinforcement 1 | 15 
                if (m.convoyUnitsSent == 15) { 
                    GetUnitGroup("G_p1Reinforcement_1").ShowUnitGroup(true);
                    MoveToLocation("G_p1Reinforcement_1", "L_reinfStartLoc_1", MoveMode.EdgeWalk);
                }

                // Wave 3 | 20
                if (m.convoyUnitsSent == 20) { 
                    attackAndShow("G_south_wave1_2", "L_southTargetLoc_2");

                    MissionChatter(Portrait.SU_Commander, "su01_cmdr06");

                    m.marker_2 = objective.AddMarker("L_obj2_2", MarkerType.Defend, MarkerSize.Large);
                    SetAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
                    CallAirStrike(AircraftType.Recon, "L_obj1_reacon_2", PlayerId.Player3);
                    SendMinimapWarning(MinimapWarningType.POI, "L_obj2_2");

                    MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.UseMGMidcore, false, 15);
                }

                // Wave 4 | 30
                if (m.convoyUnitsSent == 30) { 
                    attackAndShow("G_south_wave2_2", "L_southTargetLoc_2");
                    GetUnitGroup("G_p1Reinforcement_2").ShowUnitGroup(true);
                    MoveToLocation("G_p1Reinforcement_2", "L_reinfStartLoc_1", MoveMode.EdgeWalk);
                }

                // Wave 5 | 40
                if (m.convoyUnitsSent == 40) {

                    ServerUnit airUnit = CallAirStrike(AircraftType.TacBomber, "L_airStrike_1a", PlayerId.Player2);
                    SetUnitGroup(airUnit, "G_south_air");
                    airUnit = CallAirStrike(AircraftType.TacBomber, "L_airStrike_1b", PlayerId.Player2);
                    SetUnitGroup(airUnit, "G_south_air");

                    // The loop sets hp on every unit in the group, covering both bombers that were
                    // just added.
                    UnitGroup group = GetUnitGroup("G_south_air");
                    foreach (ServerUnit item in group.units)
                    {
                        item.state.hp = 0.5f;
                    }
                }

                // Call has north side | 45
                if (m.convoyUnitsSent == 45) { MissionChatter(Portrait.SU_Commander, "su01_cmdr14"); }

                // Wave 1 | 55
                if (m.convoyUnitsSent == 55) { 
                    attackAndShow("G_north_wave1_1", "L_northTargetLoc_1");

                    SetAirSupport(PlayerId.Player6, AircraftType.Recon, 1, 1);
                    CallAirStrike(AircraftType.Recon, "L_obj2_reacon_1", PlayerId.Player6);
                }

                // Wave 2 | 60
                if (m.convoyUnitsSent == 60)
                {
                    attackAndShow("G_north_wave4_1", "L_northTargetLoc_1");
                }

                // Wave 3 | 65
                if (m.convoyUnitsSent == 65)
                {
                    attackAndShow("G_north_wave2_1", "L_northTargetLoc_1");

                    ServerUnit airUnit = CallAirStrike(AircraftType.TacBomber, "L_airStrike_2b", PlayerId.Player8);
                    SetUnitGroup(airUnit, "G_north_air_1");

                    UnitGroup group = GetUnitGroup("G_north_air_1");
                    foreach (ServerUnit item in group.units)
                    {
                        item.state.hp = 0.5f;
                    }
                }

                // Wave 4 | 70
                if (m.convoyUnitsSent == 70)
                {
                    attackAndShow("G_north_wave5_1", "L_northTargetLoc_1");
                }

                // Wave 5 | 75
                if (m.convoyUnitsSent == 75)
                {
                    attackAndShow("G_north_wave3_1", "L_northTargetLoc_1");
                }

                // Wave 6 | 85
                if (m.convoyUnitsSent == 85)
                {
                    attackAndShow("G_north_wave1_2", "L_northTargetLoc_2");

                    m.marker_4 = objective.AddMarker("L_obj2_5", MarkerType.Defend, MarkerSize.Large);
                    SendMinimapWarning(MinimapWarningType.POI, "L_obj2_5");

                    GetUnitGroup("G_p1Reinforcement_4").ShowUnitGroup(true);
                    MoveToLocation("G_p1Reinforcement_4", "L_reinfStartLoc_2", MoveMode.EdgeWalk);

                    ServerUnit airUnit = CallAirStrike(AircraftType.TacBomber, "L_airStrike_2a", PlayerId.Player8);
                    SetUnitGroup(airUnit, "G_north_air_2");

                    UnitGroup group = GetUnitGroup("G_north_air_2");
                    foreach (ServerUnit item in group.units)
                    {
                        item.state.hp = 0.5f;
                    }

                    SetAirSupport(PlayerId.Player7, AircraftType.Recon, 1, 1);
                    CallAirStrike(AircraftType.Recon, "L_obj2_reacon_2", PlayerId.Player7);
                }

                // Wave 7 | 90
                if (m.convoyUnitsSent == 90)
                {
                    attackAndShow("G_north_wave4_2", "L_northTargetLoc_2");
                }

                // Wave 8 | 95
                if (m.convoyUnitsSent == 95)
                {
                    attackAndShow("G_north_wave6_1", "L_northTargetLoc_1");
                }


                // Wave 9 | 100
                if (m.convoyUnitsSent == 100)
                {
                    attackAndShow("G_north_wave2_2", "L_northTargetLoc_2");

                    ServerUnit airUnit = CallAirStrike(AircraftType.TacBomber, "L_airStrike_2b", PlayerId.Player8);
                    SetUnitGroup(airUnit, "G_north_air_3");

                    UnitGroup group = GetUnitGroup("G_north_air_3");
                    foreach (ServerUnit item in group.units)
                    {
                        item.state.hp = 0.5f;
                    }

                    SetAirSupport(PlayerId.Player5, AircraftType.HeavyBomber, 1, 1);
                    ServerUnit unit = CallAirStrike(AircraftType.HeavyBomber, "L_heavyBomberLoc", PlayerId.Player5);
                    unit.state.hp = 0.25f;

                    // These two north groups attack later, when OnTimerEnded receives their timer
                    // names.
                    StartTimer("G_north_wave3_2", 40);
                    StartTimer("G_north_wave5_2", 60);
                }


                // With maxSentConvoyUnits at 100, this fires on the batch that brings the total to
                // 100, the 20th batch.
                if (m.convoyUnitsSent > m.maxSentConvoyUnits - 1) obj1state = 3;
            }

            // Requires state 3, so a failure (state −1) blocks victory even if every unit has been
            // removed.
            if (obj1state == 3 && removedConvoyUnits == m.maxSentConvoyUnits && !m.victory)
            {
                m.victory = true;
                obj1state = 4;
                MissionChatter(Portrait.SU_Commander, "su01_cmdr11");

                SetObjectiveSuccess();
                DestroyObjective();
            }
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Each of these location triggers is disabled after its first match, so its chatter or
        // tutorial plays once.
        if (unit.prototype.subtype == Subtype.Airplane && unit.state.player == PlayerId.Player5 && locationName == "L_heavyBomberIncoming")
        {
            MissionChatter(Portrait.SU_Rifleman, "su01_rifle01");
            DisableLocation("L_heavyBomberIncoming");
        }

        if (unit.state.player == PlayerId.Player1 && locationName == "L_tutorial_useGun")
        {
            DisableLocation("L_tutorial_useGun");
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.EnterGunsMidcore, false, 15);
        }
    }

    /// <summary>
    /// Any unit with the convoy prototype counts, whoever owns it. Deaths before counting starts
    /// are tallied but cannot fail the objective, because failure needs obj1state above 0.
    /// </summary>
    public override void OnUnitDied(ServerUnit unit)
    {
        if (unit.prototype == m.convoyUnit)
        {
            m.diedConvoyUnits++;
            removedConvoyUnits++;

            // State −1 keeps the failure from firing again on later deaths. The defeat itself
            // waits for the "su01_cmdr10" chatter to end.
            if (obj1state > 0 && m.diedConvoyUnits > m.maxDeadConvoyUnits)
            {
                SetObjectiveFailed();
                m.defeat = true;
                obj1state = -1;
                MissionChatter(Portrait.SU_Commander, "su01_cmdr10");
            }
            UpdateObjectiveText("su01_obj01", (m.maxSentConvoyUnits - m.maxDeadConvoyUnits), m.maxSentConvoyUnits, m.diedConvoyUnits, m.convoyEscaped);
        }

    }

    /// <summary>
    /// Starts the two delayed north waves that were scheduled when the 100th unit was sent.
    /// </summary>
    public override void OnTimerEnded(string timer)
    {
        switch (timer)
        {
            case "G_north_wave3_2":
                {
                    attackAndShow("G_north_wave3_2", "L_northTargetLoc_2");
                    break;
                }

            case "G_north_wave5_2":
                {
                    attackAndShow("G_north_wave5_2", "L_northTargetLoc_2");
                    break;
                }
        }
    }
}
