using Kite;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using UnityEngine.Rendering;

[System.Serializable]
public class Addon4_AX03_Kasserine_OBJ3 : ObjectiveLogic
{
    //-------------------------------------------
    //VARIABLES FOR THIS OBJECTIVE
    //-------------------------------------------
    #region > VARIABLES TO SAVE INTO THE SAVE-FILE
    Marker objectiveMarker;
    List<UnitGroup> kasserinePass = new List<UnitGroup>();
    bool randomAirStrikeNeeded = true;
    int airStrikeTimer = 240; //timer based, after 4 minutes(first time) an air strike will come -20 seconds for each time(180 is the lowest duration in seconds!)
    Dictionary<UnitGroup, string> patrolGroups = new Dictionary<UnitGroup, string>();
    Dictionary<UnitGroup, bool> patrolGroupsCompacting = new Dictionary<UnitGroup, bool>();
    bool flankTriggered = false;          //Check if the big flank attack has happend or not
    Addon4_AX03_Kasserine m;              //Mission file shortcut
    int smokeCurtainsMade = 0;            //Counts the smoke curtains made by the british flank group
    bool smokeCurtainAllowed = false;     //Allow to make smoke curtain yes/no
    UnitGroup britishFlankGroup;          //The british assault group, that makes the charge and the smoke curtains
    List<ServerUnit> artillery_1 = new List<ServerUnit>(); //Enemy artillery that has to be destoyed un order to complete the mission (group 1)
    List<ServerUnit> artillery_2 = new List<ServerUnit>(); //Enemy artillery that has to be destoyed un order to complete the mission (group 2)
    Dictionary<UnitGroup, SplineData> groupsOnPath = new Dictionary<UnitGroup, SplineData>(); //Groups that are moving on a path, used for MakeSmokes() > GetSmokePositions()
    #endregion

    #region >> CONSTRUCTOR
    //Constructor
    public Addon4_AX03_Kasserine_OBJ3() : base()
    {
        
    }
    #endregion

    #region >> VOID ASSIGNMENTS
    //Called when the objective starts
    public override void OnStart()
    {
        Debug.Log(string.Format("{0} objective has been created!", objective.objectiveLogic.GetType()));

        m = (Addon4_AX03_Kasserine)Mission.instance; //Gets mission file m as its shortcut
        m.thirdObjectvie = this.objective;
        britishFlankGroup = GetUnitGroup("G_obj3_BritFlank_1");

        IncreaseLevelLimits();

        //Show objective-related UnitGroups
        foreach (UnitGroup group in GameLogic.instance.unitGroups.Values)
        {
            if (group.GetActiveUnitCount() > 0)
            {
                if (group.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
                {
                    if (group.name.Contains("obj3"))
                    {
                        group.ShowUnitGroup(true);

                        if (group.name.Contains("KasserinePass"))
                            kasserinePass.Add(group);
                    }
                }
            }
        }

        // The flank group matches the obj3 filter above but must stay hidden until the front
        // groups get into combat.
        britishFlankGroup.ShowUnitGroup(false);

        artillery_1.AddRange(GetUnitGroup("G_obj3_KasserinePass_2_Artillery").units);
        artillery_2.AddRange(GetUnitGroup("G_obj3_KasserinePass_4_Artillery").units);

        //Create objective marker at the kasserine pass
        objectiveMarker = objective.AddMarker(MissionHelper.GetUnitGroupsCenter(kasserinePass), MarkerType.Attack, MarkerSize.Large);

        //Setup timings to change weather if needed
        int toSunshineTime = 15;
        int toSunshineDuration = 60;

        //Start sandstorm if needed
        if (m.weatherState == Addon4_AX03_Kasserine.WeatherState.SandStorm)
        {
            // The sandstorm branch first switches to weather 1 for 15 seconds, then to sunshine
            // over 60 seconds. Air support and the first random strike therefore start about 75
            // seconds in, instead of 60.
            m.ChangeToWeather(1, toSunshineTime);
            m.weatherState = Addon4_AX03_Kasserine.WeatherState.BeforeStorm;
            Debug.Log(">>> <color=magenta>CHANGING WEATHER TO SANDSTORM #EGYMILLIO</color> <<<");

            StartTimer("DelayCall_ChangeWeatherToSunshine", toSunshineTime, () =>
            {
                m.ChangeToWeather(0, toSunshineDuration);
                m.weatherState = Addon4_AX03_Kasserine.WeatherState.Sunshine;
                Debug.Log(">>> <color=magenta>CURRENT WEATHER STATE IS: BEFORE-SANDSTORM #EGYMILLIO</color> <<<");
                Debug.Log(">>> <color=magenta>CHANGING WEATHER TO SUNSHINE</color> <<<");

                DelayCall(10f, () =>
                {
                    MissionChatter(Portrait.GE_Commander_desert, "addon4_ax03_cmdr_16");
                });

                DelayCall(toSunshineDuration, () =>
                {
                    m.SetPlayerAirSupport(AircraftType.TacBomber, 2);
                    MissionChatter(Portrait.GE_Pilot, "addon4_ax03_pilot_03");
                    Debug.Log(">>> <color=magenta>CURRENT WEATHER STATE IS: SUNSHINE</color> <<<");
                    StartTimer("DelayCall_CallRandomAirStrike", airStrikeTimer, SendRandomTacBomber);
                });
            });
        }
        //Change weather to sunshine
        else
        { 
            m.ChangeToWeather(0, toSunshineDuration);
            m.weatherState = Addon4_AX03_Kasserine.WeatherState.Sunshine;
            Debug.Log(">>> <color=magenta>CHANGING WEATHER TO SUNSHINE</color> <<<");

            DelayCall(10f, () =>
            {
                MissionChatter(Portrait.GE_Commander_desert, "addon4_ax03_cmdr_16");
            });

            DelayCall(toSunshineDuration, () =>
            {
                m.SetPlayerAirSupport(AircraftType.TacBomber, 2);
                MissionChatter(Portrait.GE_Pilot, "addon4_ax03_pilot_03");
                Debug.Log(">>> <color=magenta>CURRENT WEATHER STATE IS: SUNSHINE</color> <<<");
                StartTimer("DelayCall_CallRandomAirStrike", airStrikeTimer, SendRandomTacBomber);
            });
        }

        //Add patrol groups
        AddPatrolGroup("G_obj3_patrol_1", "P_obj3_Patrol_1");
        AddPatrolGroup("G_obj3_patrol_2", "P_obj3_Patrol_2");

        //Show Cavalry reinforcement group + Object ctivate reinforcement locations
        GetLocation("L_obj2_Reinforcement_1").activeLocation = true;
        var cavReinforcement = GetUnitGroup("G_player1_Reinforcement_2_Core");
        cavReinforcement.ShowUnitGroup(true);
        MoveToLocation("G_player1_Reinforcement_2_Core", "L_obj2_Reinforcement_1");
    }

    public override void OnServerUpdate()
    {
        // Patrol upkeep runs only on mission seconds divisible by 5. If missionTimerSec repeats
        // across several server updates within the same second, this runs on each of those
        // updates.
        if (m.missionTimerSec % 5 == 0)
            UpdatePatrolGroups();
    }
    #endregion
    #region >> PATROLS
    private void SendRandomTacBomber()
    {
        // thirdObjectvie is checked before any strike is sent, so a queued timer does nothing when
        // it is null.
        if (m.thirdObjectvie == null) //When 3rd objectives has been failed!
            return;

        // Once the pass is cleared this flag is false, so the timer is not restarted and the
        // strike loop ends.
        if(randomAirStrikeNeeded)
        {
            ServerUnit activePlayerUnit = GetAnyVisiblePlayerTank();
            // The suffix comes from ServerRandom.Range(1, 8). If that range excludes its upper
            // bound like UnityEngine.Random's integer form, locations 1–7 are candidates.
            Location randomAirStrikeLoc = GetLocation("L_obj3_randomAirStrikeLoc_" + ServerRandom.Range(1, 8)); //Get random loc

            //Set random target position?
            Vector3 targetPosition;
            float targetYaw;
            // The bomber aims at a player combat vehicle visible to the enemy when there is one.
            // Otherwise it falls back to a random preset location and its yaw.
            if(activePlayerUnit != null)
            {
                targetPosition = activePlayerUnit.ServerPosition;
                targetYaw = activePlayerUnit.ServerYaw.degrees;
            }
            else
            {
                targetPosition = randomAirStrikeLoc.position;
                targetYaw = randomAirStrikeLoc.rotation.eulerAngles.y;
            }

            //Call strike
            AddAirSupport(PlayerId.Player5, AircraftType.TacBomber, 1, 1);
            var tacBomber = CallAirStrike(AircraftType.TacBomber, targetPosition, targetYaw, PlayerId.Player5);

            // Each random bomber spawns at half HP, so the player's air defence can bring it down
            // more easily.
            if (tacBomber != null) //Lower HP
                tacBomber.state.hp = 0.50f;

            //Timer adjusting!
            if (airStrikeTimer > 180)
                airStrikeTimer -= 20;

            //Restart timer
            StartTimer("DelayCall_CallRandomAirStrike", airStrikeTimer, SendRandomTacBomber);
        }
    }

    ServerUnit GetAnyVisiblePlayerTank()
    {
        foreach (ServerUnit unit in GameLogic.instance.activeServerUnits)
        {
            if (unit.GetUnitAlignment(PlayerId.Player1) != Unit.UnitAlignment.Own)
                continue;

            if (!unit.IsAlive())
                continue;

            if (!unit.prototype.IsCombatVehicle())
                continue;

            if (unit.IsVisible(PlayerId.Player2) || unit.IsVisible(PlayerId.Player5))
                return unit;
        }

        return null;
    }

    //Called regulary to handle patrol group compacting
    void UpdatePatrolGroups()
    {
        List<UnitGroup> removeFromPatrolGroups = new List<UnitGroup>();

        // Empty groups are collected first and removed afterwards, because StopPatrolGroup removes
        // entries from patrolGroups. Removing them during this enumeration would invalidate the
        // iterator.
        foreach (UnitGroup unitGroup in patrolGroups.Keys)
        {
            //If no tank is left in this group, this group (UnitGroup) has to stop their patrol
            if (!m.IsAnyTankLeft(new List<UnitGroup> { unitGroup }))
            {
                removeFromPatrolGroups.Add(unitGroup);
            }
        }

        //Stop group and make it freelancer
        foreach (UnitGroup unitGroup in removeFromPatrolGroups)
            StopPatrolGroup(unitGroup);

        foreach (KeyValuePair<UnitGroup, string> patrolGroup in this.patrolGroups)
        {
            UnitGroup unitGroup = patrolGroup.Key;
            string splineName = patrolGroup.Value;

            if (IsPatrolGroupTooSpread(unitGroup, splineName))
            {
                CompactPatrolGroup(unitGroup, splineName);
            }
        }
    }

    //Add a new patrol group to the pool
    void AddPatrolGroup(string groupName, string pathName)
    {
        UnitGroup unitGroup = GetUnitGroup(groupName);

        patrolGroups.Add(unitGroup, pathName);
        patrolGroupsCompacting.Add(unitGroup, false);

        AttackMoveOnPath(unitGroup, pathName, MoveMode.Patrol);
    }

    //Checks if the group has any vehicle that is damaged
    bool HasCriticalDamagedUnit(string groupName)
    {
        UnitGroup unitGroup = GetUnitGroup(groupName);

        foreach (ServerUnit unit in unitGroup.units)
        {
            if (unit.IsGroundVehicle())
            {
                if (unit.state.trackDamaged || unit.state.engineDamaged)
                    return true;
            }
        }

        return false;
    }

    //Called when the patrol group should be leaving the patrol duty and goes back to a retreat location
    void StopPatrolGroup(UnitGroup unitGroup)
    {
        unitGroup.retreatGroup = GetUnitGroup("G_obj3_RetreatTo"); //Move targeted location
        ChangeUnitGroupType(unitGroup, UnitGroup.UnitGroupType.Freelancer); //We want him to get distracted
        unitGroup.Retreat();

        //Remove from list as we are not going to do this anymore
        patrolGroups.Remove(unitGroup);
        patrolGroupsCompacting.Remove(unitGroup);
    }
    
    //Checks if a patrol group is going too strecht
    bool IsPatrolGroupTooSpread(UnitGroup unitGroup, string splineName)
    {
        SplineData patrolPath = GameLogic.instance.GetPath(splineName);

        // A group already compacting is never reported as spread, so a second formation command is
        // not queued on top of the first.
        if (patrolGroupsCompacting[unitGroup])
            return false;

        if (unitGroup.isGroupInCombat)
            return false;

        Vec2 groupCenter = patrolPath.GetClosestPoint2D(MissionHelper.GetUnitsCenter(unitGroup.units));
        float maxDistance = 20f;

        foreach (ServerUnit unit in unitGroup.units)
        {
            // The spread check also refills fuel on every pass, so patrol vehicles never run dry.
            // This happens only when the group is neither compacting nor in combat.
            if (unit.prototype.fuel > 0)
                unit.state.resources.fuel = 1f; //Infinity fuel

            // The spread is measured from the point on the patrol path nearest the unit centroid,
            // not from the centroid itself. One unit more than 20 units away triggers compacting.
            if (Vec2.Distance(groupCenter, unit.ServerPosition) > maxDistance)
                return true;
        }

        return false; 
    }

    //Makes a smoke curatain for the group
    void MakeSmokeCurtain(UnitGroup unitGroup)
    {
        if (unitGroup == null)
            return;

        if (unitGroup.GetActiveUnitCount() <= 0)
            return;

        // The cap of 3 is checked here and in OnUnitGotInCombat. The self-rescheduling chain below
        // stops once the counter reaches 3, so one trigger can use up every allowed curtain.
        if (smokeCurtainsMade >= 3)
            return;

        //Make sure there exists smoke positions
        Vec2[] smokePositions = GetSmokePositions(unitGroup);
        if (smokePositions == null)
        {
            Debug.Log(">>> There is no reason to make a smoke curtain <<<");
            return;
        }

        //Select infantry to throw the smoke grenades
        List<ServerUnit> infantrySmokeUnits = new List<ServerUnit>(
                                                                    unitGroup.units
                                                                        .Where(u => u.prototype.IsInfantry() && u.IsAlive() && u.state.resources.smokeGrenade > 0)
                                                                        .ToList()
                                                                  );

        //Check if there is enough positions and infantry - based on this how mush smoke curtains can be made
        for (int i = 0; i < Math.Min(smokePositions.Length, infantrySmokeUnits.Count); i++)
        {
            // Copying into locals inside the loop gives each queued closure its own position and
            // unit. The lambda runs later, after the loop has ended.
            Vec2 targetSmokePos = smokePositions[i];
            ServerUnit smokeUnit = infantrySmokeUnits[i];

            // The thrower leaves the group before the command is queued, so group movement does
            // not pull him away. The completion callback is the only path that adds him back.
            unitGroup.RemoveUnit(smokeUnit);

            m.AddCommand("SmokeGrenade", () =>
            {
                UnitCommand command = new UnitCommand(UnitCommandType.AttackGroundWithSmokeGrenade);
                command.targetPoint = targetSmokePos;

                //After completion add him back to the group
                command.CompletionDelegate += (u, cmd) => 
                {
                    unitGroup.AddUnit(smokeUnit);
                };

                smokeUnit.ExecuteCommand(command);
            });
        }

        //Increase index counter for logging and recall this void
        smokeCurtainsMade++;
        // Each pass counts as one curtain even when no infantry had grenades and nothing was
        // thrown. The counter still rises and the retry still comes 10 seconds later.
        DelayCall(10f, () => MakeSmokeCurtain(unitGroup));
    }

    //Returns the smoke positions for the patrol group
    Vec2[] GetSmokePositions(UnitGroup unitGroup)
    {
        //Create - 4 - smoke positions
        Vec2[] smokePositions = new Vec2[4];

        //Get nearest player unit
        ServerUnit playerUnit = GetNearestVisiblePlayerUnit(unitGroup);

        //Set angle for the smoke curtain
        float angle;
        // Only a group that is not holding a defense point uses its movement direction. A
        // defending group faces the nearest visible player unit, and with none in range the
        // curtain is skipped.
        if(unitGroup.GetCurrentCommandType() != UnitGroup.GroupAICommandType.DefensePoint)
        {
            //On patrol billity?
            if(groupsOnPath.ContainsKey(unitGroup))
            {
                SplineData pathData = groupsOnPath[unitGroup];
                pathData.GetClosestNode(unitGroup.center, out var pos, out var forward, out var distance, out var optimalDuration);
                angle = Vec2.DirToAngle(forward);
            }
            //No on path, it moves somewhere
            else
            {
                angle = Vec2.DirToAngle(unitGroup.GetCurrentCommandTargetPos() - unitGroup.center);
            }
        }
        else if(playerUnit != null)
            angle = Vec2.DirToAngle(playerUnit.ServerPosition - unitGroup.center);
        else //Return null if no reason to make a smoke curtain
            return null;

        //Bottom left
        smokePositions[0] = unitGroup.center + Vec2.Rotate(Vec2.forward * 23, angle - 60);
        //Top left
        smokePositions[1] = unitGroup.center + Vec2.Rotate(Vec2.forward * 20, angle - 20);
        //Top right
        smokePositions[2] = unitGroup.center + Vec2.Rotate(Vec2.forward * 20, angle + 20);
        //Bottom right
        smokePositions[3] = unitGroup.center + Vec2.Rotate(Vec2.forward * 23, angle + 60);

        return smokePositions;
    }

    //Get nearest visible player unit
    ServerUnit GetNearestVisiblePlayerUnit(UnitGroup unitGroup)
    {
        Vec2 unitGroupCenter = unitGroup.center;

        //Check all server units
        foreach(ServerUnit unit in GameLogic.instance.activeServerUnits)
        {
            //Is it own?
            if(unit.GetUnitAlignment(PlayerId.Player1) != Unit.UnitAlignment.Own)
                continue;

            //Is it visible and in the range of the unit group?
            if (!unit.IsVisible(PlayerId.Player2) || Vec2.Distance(unit.ServerPosition, unitGroupCenter) > 40)
                continue;

            if (unit.IsDeadOrDestroyed || unit.IsNeutral())
                continue;

            return unit;
        }

        return null;
    }

    //Squezeees the group infero for a smaller formation
    void CompactPatrolGroup(UnitGroup unitGroup, string splineName)
    {
        //Get path info
        SplineData patrolPath = GameLogic.instance.GetPath(splineName);
        patrolPath.GetClosestNode(MissionHelper.GetUnitsCenter(unitGroup.units), out Vector3 pos, out Vector3 dir, out float curvature, out float optimalDuration);

        //Start compacting
        ChangeUnitGroupType(unitGroup, UnitGroup.UnitGroupType.Dumb); //Group should not be distracted!
        // The compacting flag is set only when the queued command actually runs. Until then,
        // another spread check can still queue a second compaction.
        m.AddCommand("PatrolToFormation", () => 
        {
            //Create movement group from current position into formation.
            UnitCommand formationCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            formationCommand.targetPoint = pos;
            formationCommand.direction = Vec2.DirToAngle(dir);
            formationCommand.intParam = 2;
            GameLogic.instance.AddGroupMovement(MovementGroup.CreateAIMovement(unitGroup.units, formationCommand, a =>
            {
                //Continue patrol
                AttackMoveOnPath(unitGroup, splineName, MoveMode.Patrol);
                patrolGroupsCompacting[unitGroup] = false;
                ChangeUnitGroupType(unitGroup, UnitGroup.UnitGroupType.Freelancer); //We want him to be able to get distracted again
            }, unitGroup));

            //Mark it that we are setting up group for patrol (disable patrol movement for now)
            patrolGroupsCompacting[unitGroup] = true;

            Debug.Log(string.Format("{0} is compacting on the position: {1} with an angle of {2}", unitGroup.name, formationCommand.targetPoint, formationCommand.direction));
        });
    }
    #endregion
    #region>> UNIT GROUPS
    //Called when a unitGroup is wiped out
    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {

        if (kasserinePass.Contains(unitGroup))
        {
            kasserinePass.Remove(unitGroup);

            // The marker is destroyed only on the wipe that empties the list. The null assignment
            // means it is not destroyed again.
            if (kasserinePass.Count <= 0)
            {
                objectiveMarker.Destroy();
                objectiveMarker = null;
            }
        }

        //Objective kind of done + stop weather timer
        if (kasserinePass.Count <= 0)
        {
            //Stop random air strike
            randomAirStrikeNeeded = false;

            //Complete this objective
            m.OnObjectiveCompleted(objective);
        }
            
    }
    #endregion
    #region>> UNITS
    public override void OnUnitCapturedUnit(ServerUnit capturer, ServerUnit captured)
    {
        //Artilleries should call reaction when captured
        //G_obj3_KasserinePass_2_Artillery
        if (artillery_1.Contains(captured) && capturer.state.player == PlayerId.Player1)
        {
            // Clearing the whole list makes the retaliation strike fire once per battery, not once
            // per captured gun. It also means later deaths of those guns do not match the checks
            // in OnUnitDied.
            artillery_1.Clear();

            //Artillery call reaction! :D (they are not calling when this artillery is still owned ;) )
            AddAirSupport(PlayerId.Player5, AircraftType.TacBomber, 1, 1);
            var tacBomber = CallAirStrike(AircraftType.TacBomber, captured.ServerPosition, captured.ServerYaw.degrees, PlayerId.Player5);
        }
        //G_obj3_KasserinePass_4_Artillery
        else if (artillery_2.Contains(captured) && capturer.state.player == PlayerId.Player1)
        {
            artillery_2.Clear();

            //Artillery call reaction! :D (they are not calling when this artillery is still owned ;) )
            AddAirSupport(PlayerId.Player5, AircraftType.TacBomber, 1, 1);
            var tacBomber = CallAirStrike(AircraftType.TacBomber, captured.ServerPosition, captured.ServerYaw.degrees, PlayerId.Player5);
        }
    }

    //Called when a unit is dead
    public override void OnUnitDied(ServerUnit unit)
    {
        //Deleter artilleries from kasserinePassArtilleries list
        if (artillery_1.Contains(unit))
            artillery_1.Remove(unit);
        else if (artillery_2.Contains(unit))
            artillery_2.Remove(unit);
        //Change the fanatic british flank group's surrender courage if no tank is left
        else if (unit.unitGroup && unit.unitGroup == britishFlankGroup && unit.unitGroup.surrenderCourage == UnitGroup.CourageLevel.Fanatic)
        {
            // Courage is lowered once the fanatic flank group has no tanks left, and only while it
            // is still Fanatic.
            if (!m.IsAnyTankLeft(new List<UnitGroup> { unit.unitGroup }))
            {
                m.ChangeUnitGroupsSurrenderCourage(new List<UnitGroup> { unit.unitGroup });
            }
        }
    }

    //Called when a unit gets into some combat
    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        //Attack british flank
        if (!flankTriggered && unit.unitGroup && unit.unitGroup.name.Contains("Kasserine") && unit.unitGroup.name.Contains("Front"))
        {
            flankTriggered = true;

            //Make them visible
            britishFlankGroup.ShowUnitGroup(true);

            //Attack move
            AttackMoveOnPath(britishFlankGroup, "P_obj3_Flank", MoveMode.EdgeWalk);

            //Add to groupsOnPath
            groupsOnPath.Add(britishFlankGroup, GameLogic.instance.GetPath("P_obj3_Flank"));

            // If the flank group is still not in combat 15 seconds after setting off, the sergeant
            // line plays. When it ends, OnChatterEnded raises the minimap warning.
            DelayCall(15, () =>
            {
                //Check if this group has been stopped to move further - send warning if it is stopped
                if(!britishFlankGroup.isGroupInCombat)
                    MissionChatter(Portrait.GE_Sergeant_desert, "addon4_ax03_srgnt_02");
            });
        }
        //Let the british attack group make a smoke curtain when it gets into combat
        else if (smokeCurtainAllowed && smokeCurtainsMade < 3 && unit.unitGroup && unit.unitGroup == britishFlankGroup)
        {
            smokeCurtainAllowed = false;
            DelayCall(5, () =>
            {
                MakeSmokeCurtain(britishFlankGroup);
            });
            DelayCall(40, () =>
            {
                smokeCurtainAllowed = true;
            });
        }
    }
    #endregion

    #region>> LOCATIONS
    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (!smokeCurtainAllowed && unit.unitGroup && unit.unitGroup == britishFlankGroup && locationName == "L_obj3_BritFlank")
        {
            smokeCurtainAllowed = true;
            // The location is disabled once the flank group reaches it, so the window opens only
            // once from here. Later reopenings come only from the 40-second delay.
            DisableLocation(locationName);
        }
    }
    #endregion

    #region>> CHATTERS
    public override void OnChatterEnded()
    {
        string chatterCode = MissionHelper.instance.lastChatter.chatterCode;
        switch (chatterCode)
        {
            case "addon4_ax03_srgnt_02":
                SendMinimapWarning(MinimapWarningType.Normal, "L_obj3_BritAttack_WarningLoc");
                break;
            default:
                break;
        }
    }
    #endregion

    #region >> OTHERS
    /// <summary>
    /// objective->OnSkipObjective()
    /// Called when the player skips mission with a cheat.
    /// </summary>
    public override void OnSkipObjective()
    {
        foreach (UnitGroup group in GameLogic.instance.unitGroups.Values)
        {
            if (group.GetActiveUnitCount() > 0)
            {
                if (group.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
                {
                    if (group.name.Contains("obj3"))
                    {
                        MissionHelper.WipeUnitGroup(group);
                    }
                }
            }
        }
    }
    #endregion
}
