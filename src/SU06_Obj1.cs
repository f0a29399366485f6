/*
 * Runs the first objective as a tick schedule: the player holds three front locations against
 * timed enemy waves until reinforcements arrive. OnStart turns travel times and fight gaps into
 * the tick at which each wave sets out. OnServerUpdate advances obj1timer once per mission tick;
 * it launches the recon flights, shows and sends each wave and shows the countdown. The recon
 * planes in SU06.obj1Recon drive the rest: the first one to enter combat starts the countdown, and
 * losing them all sends the first waves off the map. obj1State moves from 0 through 1 and 2 to 3
 * on success, or to -1 on failure.
 */
using System;
using UnityEngine;

[Serializable]
public class SU06_Obj1 : ObjectiveLogic
{
    /// <summary>
    /// Countdown length in ticks, shown to the player while obj1State is 1; its starting value of
    /// 180 is also added to baseDelay in OnStart.
    /// </summary>
    private int prepare = 180;

    /// <summary>
    /// -1 while idle. Set to 0 when su06_cmdr13 ends, it then counts ticks and launches the three
    /// recon flights on counts 1, 3 and 7.
    /// </summary>
    private int reconTimer = -1;

    /// <summary>
    /// 0 at start, 1 while the countdown runs, 2 after it, 3 once reinforcements arrive, and -1
    /// after failure.
    /// </summary>
    private int obj1State;

    /// <summary>
    /// Makes the reaction to recon combat run only once.
    /// </summary>
    private bool warningChatterTold;

    /// <summary>
    /// Ticks since this objective started. Every scheduled event compares it for equality, so each
    /// one fires on a single tick.
    /// </summary>
    private int obj1timer;

    /// <summary>
    /// Ticks at which the eight tank waves and the two left infantry waves set out, computed in
    /// OnStart.
    /// </summary>
    private int attackDelay_1;

    private int attackDelay_2;

    private int attackDelay_3;

    private int attackDelay_4;

    private int attackDelay_5;

    private int attackDelay_6;

    private int attackDelay_7;

    private int attackDelay_8;

    private int attackDelay_leftInfantry_1;

    private int attackDelay_leftInfantry_2;

    /// <summary>
    /// Tick at which the Player3 reinforcement groups appear and move in.
    /// </summary>
    private int reinforcementTime;

    private SU06 m;

    /// <summary>
    /// Defend markers on the three fronts, destroyed on success.
    /// </summary>
    private Marker obj1Left;

    private Marker obj1Middle;

    private Marker obj1Right;

    /// <summary>
    /// Planned travel times in ticks from spawn to each front for fast and slow waves; OnStart
    /// subtracts them so the waves arrive on a fixed rhythm.
    /// </summary>
    private int leftArriveFast = 48;

    private int leftArriveSlow = 52;

    private int middleArriveFast = 40;

    private int middleArriveSlow = 42;

    private int rightArriveFast = 32;

    private int rightArriveSlow = 34;

    /// <summary>
    /// Travel time of the left infantry, and how many ticks before the matching left tank wave it
    /// should arrive.
    /// </summary>
    private int leftInfantryArrive = 86;

    private int leftInfantryBeforeTanks = 10;

    /// <summary>
    /// Ticks between wave arrivals: fightTime normally, half of it for the follow-up waves, and
    /// bigFight for the one longer pause.
    /// </summary>
    private int fightTime = 70;

    private int bigFight = 90;

    /// <summary>
    /// Tick at which the first wave should arrive, before prepare is added to it in OnStart.
    /// </summary>
    private int baseDelay = 57;

    public override void OnStart()
    {
        // Assumes the running mission is SU06; the cast gives access to its counters, its recon
        // list and its mud teams.
        this.m = (SU06)MonoBehaviourSingleton<Mission>.instance;
        this.obj1Left = base.objective.AddMarker("L_obj1_frontLeft_def", MarkerType.Defend, MarkerSize.Large);
        this.obj1Middle = base.objective.AddMarker("L_obj1_frontMiddle_def", MarkerType.Defend, MarkerSize.Large);
        this.obj1Right = base.objective.AddMarker("L_obj1_frontRight_def", MarkerType.Defend, MarkerSize.Large);
        // Each departure tick is set so the wave arrives a fixed gap after the previous one.
        // Previous departure plus its travel time gives that wave's arrival; adding the gap and
        // subtracting this wave's travel time gives this departure. Before the shift, wave 1
        // leaves at -48 and arrives at 0. Wave 2 leaves at 0+70-40=30 and arrives at 70, wave 3
        // leaves at 108 and arrives at 140, and wave 4 leaves at 158 and arrives at 210.
        this.attackDelay_1 = -1 * this.leftArriveFast;
        this.attackDelay_2 = this.leftArriveFast + this.attackDelay_1 + this.fightTime - this.middleArriveFast;
        this.attackDelay_3 = this.middleArriveFast + this.attackDelay_2 + this.fightTime - this.rightArriveFast;
        this.attackDelay_4 = this.rightArriveFast + this.attackDelay_3 + this.fightTime - this.leftArriveSlow;
        // Left infantry sets out so it arrives leftInfantryBeforeTanks ticks ahead of the next
        // left tank wave: 158+52-86-10 = 114, arriving at 200 against wave 4's 210.
        this.attackDelay_leftInfantry_1 = this.attackDelay_4 + this.leftArriveSlow - this.leftInfantryArrive - this.leftInfantryBeforeTanks;
        // Wave 5 arrives 35 ticks after wave 4 and leaves at 203. Wave 6 arrives bigFight 90 ticks
        // later and leaves at 283. Waves 7 and 8 follow at 35-tick gaps and leave at 328 and 371.
        // Reinforcements come fightTime after wave 8 sets out, at 441.
        this.attackDelay_5 = this.leftArriveSlow + this.attackDelay_4 + this.fightTime / 2 - this.middleArriveSlow;
        this.attackDelay_6 = this.middleArriveSlow + this.attackDelay_5 + this.bigFight - this.leftArriveSlow;
        this.attackDelay_leftInfantry_2 = this.attackDelay_6 + this.leftArriveSlow - this.leftInfantryArrive - this.leftInfantryBeforeTanks;
        this.attackDelay_7 = this.leftArriveSlow + this.attackDelay_6 + this.fightTime / 2 - this.middleArriveSlow;
        this.attackDelay_8 = this.middleArriveSlow + this.attackDelay_7 + this.fightTime / 2 - this.rightArriveSlow;
        this.reinforcementTime = this.attackDelay_8 + this.fightTime;
        // The whole schedule is then shifted by baseDelay plus the starting prepare, 57+180 = 237
        // ticks. Wave 1 leaves at 189 and arrives at 237, wave 8 leaves at 608, and the
        // reinforcements come at 678.
        this.baseDelay += this.prepare;
        this.attackDelay_1 += this.baseDelay;
        this.attackDelay_2 += this.baseDelay;
        this.attackDelay_3 += this.baseDelay;
        this.attackDelay_4 += this.baseDelay;
        this.attackDelay_5 += this.baseDelay;
        this.attackDelay_6 += this.baseDelay;
        this.attackDelay_7 += this.baseDelay;
        this.attackDelay_8 += this.baseDelay;
        this.reinforcementTime += this.baseDelay;
        this.attackDelay_leftInfantry_1 += this.baseDelay;
        this.attackDelay_leftInfantry_2 += this.baseDelay;
    }

    /// <summary>
    /// A front is lost when Player2 has units in the location and Player1 has none, or when Player2
    /// outnumbers Player1 by more than four to one in integer division.
    /// </summary>
    private bool isThisFrontFailed(string locationName)
    {
        int playerUnitCount = base.GetPlayerUnitCount(PlayerId.Player1, locationName);
        int playerUnitCount2 = base.GetPlayerUnitCount(PlayerId.Player2, locationName);
        if (playerUnitCount <= 0 && playerUnitCount2 > 0)
        {
            Debug.Log(locationName + " has been defeated!");
            return true;
        }
        // Example: 10 against 2 gives 5 and fails, while 9 against 2 gives 4 and holds. With
        // Player2 units present, the test above has already returned for any Player1 count at or
        // below zero, so the division never sees zero.
        if (playerUnitCount2 > 0 && playerUnitCount2 / playerUnitCount > 4)
        {
            Debug.Log(locationName + " has been defeated!");
            return true;
        }
        return false;
    }

    /// <summary>
    /// When the group ends an attack move, it is sent on toward a random Player1 core unit in the
    /// left front and registers this method again. It keeps chasing until no core unit is found
    /// there, and then the chain stops. The middle and right handlers below do the same for their
    /// own fronts.
    /// </summary>
    private void OnLeftFinished(UnitGroup unitGroup)
    {
        ServerUnit randomCoreUnit = MonoBehaviourSingleton<MissionHelper>.instance.GetRandomCoreUnit(PlayerId.Player1, "L_obj1_frontLeft");
        if (randomCoreUnit != null)
        {
            base.AttackMoveToPoint(unitGroup.name, randomCoreUnit.ServerPosition, MoveMode.Normal, new UnitGroup.CommandDelegate(OnLeftFinished));
        }
    }

    private void OnMiddleFinished(UnitGroup unitGroup)
    {
        ServerUnit randomCoreUnit = MonoBehaviourSingleton<MissionHelper>.instance.GetRandomCoreUnit(PlayerId.Player1, "L_obj1_frontMiddle");
        if (randomCoreUnit != null)
        {
            base.AttackMoveToPoint(unitGroup.name, randomCoreUnit.ServerPosition, MoveMode.Normal, new UnitGroup.CommandDelegate(OnMiddleFinished));
        }
    }

    private void OnRightFinished(UnitGroup unitGroup)
    {
        ServerUnit randomCoreUnit = MonoBehaviourSingleton<MissionHelper>.instance.GetRandomCoreUnit(PlayerId.Player1, "L_obj1_frontRight");
        if (randomCoreUnit != null)
        {
            base.AttackMoveToPoint(unitGroup.name, randomCoreUnit.ServerPosition, MoveMode.Normal, new UnitGroup.CommandDelegate(OnRightFinished));
        }
    }

    public override void OnServerUpdate()
    {
        // Runs once per tick, when the mission's frame counter reads 0.
        if (this.m.serverFrameCount % 20UL != 0UL)
        {
            return;
        }
        this.obj1timer++;

        // Fronts are checked only in states 0 to 2 and on mission ticks divisible by 5. Failure
        // sets state -1, which ends these checks and blocks the success path, and the mission is
        // lost once su06_cmdr07 ends.
        if (((this.obj1State >= 0 && this.obj1State < 3) && this.m.missionTimerSec % 5UL == 0UL))
        {
            // The || stops at the first lost front, so at most one front is logged per check.
            if ((this.isThisFrontFailed("L_obj1_frontRight") || this.isThisFrontFailed("L_obj1_frontMiddle")) || this.isThisFrontFailed("L_obj1_frontLeft"))
            {
                this.obj1State = -1;
                base.MissionChatter(Portrait.SU_Commander, "su06_cmdr07", 0f, 2f, MissionVoiceMode.Normal);
                base.SetObjectiveFailed();
            }
        }
        if (this.reconTimer >= 0)
        {
            this.reconTimer++;
            if (this.reconTimer == 1)
            {
                this.m.obj1Recon.Add(this.CallAirStrike(AircraftType.Recon, "L_obj1_airCraft_1", PlayerId.Player3, new UnitCommand.UnitCommandDelegate(this.OnReconEndedFlight), null, null, null));
            }
            if (this.reconTimer == 3)
            {
                this.m.obj1Recon.Add(this.CallAirStrike(AircraftType.Recon, "L_obj1_airCraft_3", PlayerId.Player5, new UnitCommand.UnitCommandDelegate(this.OnReconEndedFlight), null, null, null));
            }
            if (this.reconTimer == 7)
            {
                this.m.obj1Recon.Add(this.CallAirStrike(AircraftType.Recon, "L_obj1_airCraft_2", PlayerId.Player4, new UnitCommand.UnitCommandDelegate(this.OnReconEndedFlight), null, null, null));
                // Resetting to -1 stops the counter after the third launch.
                this.reconTimer = -1;
            }
        }
        // The wave-1 groups, hidden in SU06.OnStart, appear at tick 15 and gather at the prepare
        // locations; they leave once the recon list empties.
        if (this.obj1timer == 15)
        {
            base.GetUnitGroup("G_obj1_leftWave_1").ShowUnitGroup(true);
            base.GetUnitGroup("G_obj1_midWave_1").ShowUnitGroup(true);
            base.GetUnitGroup("G_obj1_rightWave_1").ShowUnitGroup(true);
            base.AttackMoveToLocation("G_obj1_leftWave_1", "L_obj1_leftWave_prepare", MoveMode.EdgeWalk, null);
            base.AttackMoveToLocation("G_obj1_midWave_1", "L_obj1_middleWave_prepare", MoveMode.EdgeWalk, null);
            base.AttackMoveToLocation("G_obj1_rightWave_1", "L_obj1_rightWave_prepare", MoveMode.EdgeWalk, null);
        }
        // su06_cmdr13 is requested at tick 10, and its end starts the recon counter.
        if (this.obj1timer == 10)
        {
            base.MissionChatter(Portrait.SU_Commander, "su06_cmdr13", 0f, 2f, MissionVoiceMode.Normal);
        }
        // At tick 189 the weather change is passed reinforcementTime, 678, and the first left tank
        // wave appears and attacks along the left path.
        if (this.obj1timer == this.attackDelay_1)
        {
            this.m.ChangeToNextWeather((float)this.reinforcementTime);
            base.GetUnitGroup("G_obj1_left_1").ShowUnitGroup(true);
            base.AttackMoveOnPath("G_obj1_left_1", "P_attack_leftSide", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(this.OnLeftFinished));
        }
        // Twenty ticks after a left tank wave, a mud-team tank is activated and driven down its
        // path, and SU06.OnMudTeamFinishedMovement unloads its crew at the end. The same follows
        // wave 4 with mudTeam1 and wave 6 with mudTeam7.
        if (this.obj1timer == this.attackDelay_1 + 20)
        {
            this.m.mudTeam6.SetActive(true);
            this.MoveOnPath(this.m.mudTeam6, "P_mudTeam_6", MoveMode.Normal, new UnitCommand.UnitCommandDelegate(this.m.OnMudTeamFinishedMovement));
        }
        // Middle waves attack-move to a target location instead of along a path.
        if (this.obj1timer == this.attackDelay_2)
        {
            base.GetUnitGroup("G_obj1_middle_1").ShowUnitGroup(true);
            base.AttackMoveToLocation("G_obj1_middle_1", "L_obj1_frontMiddle_target", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(this.OnMiddleFinished));
        }
        if (this.obj1timer == this.attackDelay_3)
        {
            // Right waves send tanks and infantry at the same tick, each on its own path, and both
            // chain to OnRightFinished.
            base.GetUnitGroup("G_obj1_right_1").ShowUnitGroup(true);
            base.AttackMoveOnPath("G_obj1_right_1", "P_attack_rightSide", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(this.OnRightFinished));
            base.GetUnitGroup("G_obj1_right_infantry_1").ShowUnitGroup(true);
            base.AttackMoveOnPath("G_obj1_right_infantry_1", "P_attack_rightSide_infantry", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(this.OnRightFinished));
        }
        // Fires at tick 351, 44 ticks before wave 4 sets out, so the infantry reaches the left
        // front 10 ticks ahead of those tanks.
        if (this.obj1timer == this.attackDelay_leftInfantry_1)
        {
            base.GetUnitGroup("G_obj1_left_2_infantry").ShowUnitGroup(true);
            base.AttackMoveOnPath("G_obj1_left_2_infantry", "P_attack_leftSide_infantry", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(this.OnLeftFinished));
        }
        if (this.obj1timer == this.attackDelay_4)
        {
            base.GetUnitGroup("G_obj1_left_2").ShowUnitGroup(true);
            base.AttackMoveOnPath("G_obj1_left_2", "P_attack_leftSide", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(this.OnLeftFinished));
        }
        if (this.obj1timer == this.attackDelay_4 + 20)
        {
            this.m.mudTeam1.SetActive(true);
            this.MoveOnPath(this.m.mudTeam1, "P_mudTeam_1", MoveMode.Normal, new UnitCommand.UnitCommandDelegate(this.m.OnMudTeamFinishedMovement));
        }
        if (this.obj1timer == this.attackDelay_5)
        {
            base.GetUnitGroup("G_obj1_middle_2").ShowUnitGroup(true);
            base.AttackMoveToLocation("G_obj1_middle_2", "L_obj1_frontMiddle_target", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(this.OnMiddleFinished));
        }
        if (this.obj1timer == this.attackDelay_leftInfantry_2)
        {
            base.GetUnitGroup("G_obj1_left_3_infantry").ShowUnitGroup(true);
            base.AttackMoveOnPath("G_obj1_left_3_infantry", "P_attack_leftSide_infantry", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(this.OnLeftFinished));
        }
        if (this.obj1timer == this.attackDelay_6)
        {
            base.GetUnitGroup("G_obj1_left_3").ShowUnitGroup(true);
            base.AttackMoveOnPath("G_obj1_left_3", "P_attack_leftSide", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(this.OnLeftFinished));
        }
        if (this.obj1timer == this.attackDelay_6 + 20)
        {
            this.m.mudTeam7.SetActive(true);
            this.MoveOnPath(this.m.mudTeam7, "P_mudTeam_7", MoveMode.Normal, new UnitCommand.UnitCommandDelegate(this.m.OnMudTeamFinishedMovement));
        }
        if (this.obj1timer == this.attackDelay_7)
        {
            base.GetUnitGroup("G_obj1_middle_3").ShowUnitGroup(true);
            base.AttackMoveToLocation("G_obj1_middle_3", "L_obj1_frontMiddle_target", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(this.OnMiddleFinished));
        }
        if (this.obj1timer == this.attackDelay_8)
        {
            base.GetUnitGroup("G_obj1_right_2").ShowUnitGroup(true);
            base.GetUnitGroup("G_obj1_right_infantry_2").ShowUnitGroup(true);
            base.AttackMoveOnPath("G_obj1_right_2", "P_attack_rightSide", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(this.OnRightFinished));
            base.AttackMoveOnPath("G_obj1_right_infantry_2", "P_attack_rightSide_infantry", MoveMode.EdgeWalk, new UnitGroup.CommandDelegate(this.OnRightFinished));
        }
        // At tick 678 the reinforcements, still owned by Player3, appear and move to their
        // targets; reaching a reinfTarget location completes the objective in
        // OnUnitEnteredLocation.
        if (this.obj1timer == this.reinforcementTime)
        {
            base.GetUnitGroup("G_player1_Reinforcement_1").ShowUnitGroup(true);
            base.GetUnitGroup("G_player1_Reinforcement_2").ShowUnitGroup(true);
            base.GetUnitGroup("G_player1_artilleryReinforcement_1").ShowUnitGroup(true);
            base.GetUnitGroup("G_player1_artilleryReinforcement_2").ShowUnitGroup(true);
            base.MoveToLocation("G_player1_Reinforcement_1", "L_obj2_reinfTarget_1", MoveMode.EdgeWalk | MoveMode.Directional, null, -1);
            base.MoveToLocation("G_player1_Reinforcement_2", "L_obj2_reinfTarget_2", MoveMode.EdgeWalk | MoveMode.Directional, null, -1);
            base.MoveToLocation("G_player1_artilleryReinforcement_1", "L_obj2_artillery_1", MoveMode.EdgeWalk | MoveMode.Directional, null, -1);
            base.MoveToLocation("G_player1_artilleryReinforcement_2", "L_obj2_artillery_2", MoveMode.EdgeWalk | MoveMode.Directional, null, -1);
        }
        // The countdown runs only in state 1, one display per tick. Text a is used when the
        // seconds are 10 or more and text b otherwise, so prepare 125 shows 2 and 5 with text b.
        // Starting from 180, values 180 down to 0 are shown, and the step to -1 enters state 2
        // with text c.
        if (this.obj1State == 1)
        {
            int minutes = this.prepare / 60;
            int seconds = this.prepare % 60;
            if (this.prepare % 60 >= 10)
            {
                base.UpdateObjectiveText("su06_obj01a", new object[]
                {
                    minutes,
                    seconds
                });
            }
            else
            {
                base.UpdateObjectiveText("su06_obj01b", new object[]
                {
                    minutes,
                    seconds
                });
            }
            this.prepare--;
            if (this.prepare <= -1)
            {
                this.obj1State = 2;
                base.UpdateObjectiveText("su06_obj01c", new object[0]);
            }
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Only the two G_player1_Reinforcement groups match here; the artillery group names hold
        // artilleryReinforcement, not player1_Reinforcement.
        if (unit.unitGroup && unit.unitGroup.name.Contains("player1_Reinforcement"))
        {
            if (locationName.Contains("reinfTarget"))
            {
                // The >= 0 test keeps a failed objective from succeeding. State 3 also passes it,
                // so running this block once depends on the target locations being disabled below.
                if (this.obj1State >= 0)
                {
                    this.obj1State = 3;
                    base.MissionChatter(Portrait.SU_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
                    base.MissionChatter(Portrait.SU_Commander, "su06_cmdr04", 0f, 2f, MissionVoiceMode.Normal);
                    // The reinforcement and artillery groups pass to Player1 and the defend
                    // markers go; when su06_cmdr04 ends, SU06_Obj2 is started.
                    base.SetPlayerForUnitGroup("G_player1_Reinforcement_1", PlayerId.Player1);
                    base.SetPlayerForUnitGroup("G_player1_Reinforcement_2", PlayerId.Player1);
                    base.SetPlayerForUnitGroup("G_player1_artilleryReinforcement_1", PlayerId.Player1);
                    base.SetPlayerForUnitGroup("G_player1_artilleryReinforcement_2", PlayerId.Player1);
                    base.DisableLocation("L_obj2_reinfTarget_1");
                    base.DisableLocation("L_obj2_reinfTarget_2");
                    this.obj1Left.Destroy();
                    this.obj1Middle.Destroy();
                    this.obj1Right.Destroy();
                    base.SetObjectiveSuccess();
                }
            }
        }
    }

    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        // The first combat of any recon plane starts the countdown phase, since state becomes 1
        // when su06_cmdr06 ends.
        if (!this.warningChatterTold && this.m.obj1Recon.Contains(unit))
        {
            this.warningChatterTold = true;
            base.MissionChatter(Portrait.SU_Pilot, "su06_pilot01", 0f, 2f, MissionVoiceMode.Normal);
            base.MissionChatter(Portrait.SU_Commander, "su06_cmdr06", 0f, 2f, MissionVoiceMode.Normal);
            // prepare only counts down in state 1, so it is still 180 here, and the two weather
            // changes get 60 and 120.
            this.m.ChangeToNextWeather((float)this.prepare * 1f / 3f);
            this.m.ChangeToNextWeather((float)this.prepare * 2f / 3f);
            base.SendMinimapWarning(MinimapWarningType.Normal, "L_obj1_leftWave_prepare");
            base.SendMinimapWarning(MinimapWarningType.Normal, "L_obj1_middleWave_prepare");
            base.SendMinimapWarning(MinimapWarningType.Normal, "L_obj1_rightWave_prepare");
        }
    }

    private void OnReconEndedFlight(ServerUnit executor, UnitCommand cmd)
    {
        // Removes the finished plane. When none remain, the three wave-1 groups convoy to their
        // exit paths, and OnExitPoint removes each unit at the end.
        this.m.obj1Recon.Remove(executor);
        if (this.m.obj1Recon.Count <= 0)
        {
            base.StartConvoyOnPath("G_obj1_leftWave_1", "P_exit_1", MoveMode.EdgeWalk, ConvoyOptions.None, new UnitCommand.UnitCommandDelegate(this.OnExitPoint));
            base.StartConvoyOnPath("G_obj1_midWave_1", "P_exit_2", MoveMode.EdgeWalk, ConvoyOptions.None, new UnitCommand.UnitCommandDelegate(this.OnExitPoint));
            base.StartConvoyOnPath("G_obj1_rightWave_1", "P_exit_3", MoveMode.EdgeWalk, ConvoyOptions.None, new UnitCommand.UnitCommandDelegate(this.OnExitPoint));
        }
    }

    public override void OnUnitDied(ServerUnit unit)
    {
        // A recon plane shot down is removed from the list the same way, and emptying the list
        // sends the wave-1 groups off the map.
        if (this.m.obj1Recon.Contains(unit))
        {
            this.m.obj1Recon.Remove(unit);
            if (this.m.obj1Recon.Count <= 0)
            {
                base.StartConvoyOnPath("G_obj1_leftWave_1", "P_exit_1", MoveMode.EdgeWalk, ConvoyOptions.None, new UnitCommand.UnitCommandDelegate(this.OnExitPoint));
                base.StartConvoyOnPath("G_obj1_midWave_1", "P_exit_2", MoveMode.EdgeWalk, ConvoyOptions.None, new UnitCommand.UnitCommandDelegate(this.OnExitPoint));
                base.StartConvoyOnPath("G_obj1_rightWave_1", "P_exit_3", MoveMode.EdgeWalk, ConvoyOptions.None, new UnitCommand.UnitCommandDelegate(this.OnExitPoint));
            }
        }
    }

    private void OnExitPoint(ServerUnit exitingUnit, UnitCommand cmd)
    {
        base.RemoveUnit(exitingUnit);
    }

    public override void OnChatterEnded()
    {
        string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
        if (chatterCode == "su06_cmdr13")
        {
            // Starts the recon counter; OnServerUpdate launches the first plane on the next tick.
            this.reconTimer = 0;
        }
        if (chatterCode == "cmd_reinf")
        {
            base.SendMinimapWarning(MinimapWarningType.Reinforcement, "L_obj2_reinfTarget_1");
            base.SendMinimapWarning(MinimapWarningType.POI, "L_obj2_reinfTarget_2");
        }
        if (chatterCode == "su06_cmdr04")
        {
            // Creates the next objective and disables the three front locations before this
            // objective is destroyed.
            this.CreateObjective<SU06_Obj2>("su06_obj02", new object[0]);
            base.DisableLocation("L_obj1_frontLeft");
            base.DisableLocation("L_obj1_frontMiddle");
            base.DisableLocation("L_obj1_frontRight");
            this.DestroyObjective();
        }
        if (chatterCode == "su06_cmdr07")
        {
            // The failure line ending loses the mission.
            this.m.Defeat();
            this.DestroyObjective();
        }
        if (chatterCode == "su06_cmdr06")
        {
            // Begins the countdown display in OnServerUpdate.
            this.obj1State = 1;
        }
    }
}
