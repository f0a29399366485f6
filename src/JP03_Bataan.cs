using System.Collections.Generic;
using System.Linq;
using Kite;
using UnityEngine;

public class Addon2_JP03_Bataan : Mission
{
    public enum WeatherState
    {
        Cloudy,
        LightRain_1,
        HeavyRain,
        SuperHeavyRain,
        MediumRain,
        LightRain_2,
        WetSunshine
    }

    internal ulong serverFrameCount;
    internal Objective firstObjective;
    internal Objective secondObjective;
    internal Objective thirdObjective;
    internal Objective fourthObjective;
    private Dictionary<string, string> patrolGroups = new Dictionary<string, string>();
    private Dictionary<string, bool> patrolGroupsCompacting = new Dictionary<string, bool>();
    private List<UnitGroup> groupsToRescue;
    private bool cutsceneAttackers = true;
    private Dictionary<string, List<string>> backAttacks;
    private UnitGroup actualReinforcement;
    public UnitPrototype convoyTransport;
    public UnitPrototype convoyJeep;
    public UnitPrototype PH_rifle;
    private WeatherState actualWeatherState;
    private Objective hideObjective;
    
    
    /// <summary>
    /// Runs on every 20th server update from OnServerUpdate. It drops wiped-out groups from both
    /// patrol dictionaries, then sends each surviving group that has drifted apart back into
    /// formation.
    /// </summary>
    private void UpdatePatrolGroups()
    {
        // Names are collected first and removed in a second loop, because removing entries from a
        // Dictionary while enumerating it throws.
        var groupsToRemove = new List<string>();
        foreach (var patrolGroup in patrolGroups)
        {
            var group = GetUnitGroup(patrolGroup.Key);
            if (group.IsWipedOut)
            {
                groupsToRemove.Add(patrolGroup.Key);
            }
        }

        foreach (var groupToRemove in groupsToRemove)
        {
            patrolGroups.Remove(groupToRemove);
            patrolGroupsCompacting.Remove(groupToRemove);
        }

        // Only surviving groups reach this pass. A group that is sent to compact is then skipped
        // by IsPatrolGroupTooSpread until its move completes and the flag is cleared.
        foreach (var patrolGroup in patrolGroups)
        {
            if (IsPatrolGroupTooSpread(patrolGroup.Key,patrolGroup.Value))
            {
                CompactPatrolGroup(patrolGroup.Key, patrolGroup.Value);
            }
        }
    }

    internal void AddPatrolGroup(string groupName, string pathName)
    {
        // Dictionary.Add throws on a duplicate key, so each group name can be registered only
        // once. Both dictionaries get the same key so that later lookups by name in either one
        // succeed.
        patrolGroups.Add(groupName,pathName);
        patrolGroupsCompacting.Add(groupName,false);
        AttackMoveOnPath(groupName, pathName, MoveMode.Patrol, null);
    }
    
    /// <summary>
    /// Returns true when any unit stands more than 15 units from the spline point closest to the
    /// group's center. For example, with a closest point of (0,0), a unit at (12,10) is about 15.6
    /// away and triggers compaction. Groups already compacting always report false.
    /// </summary>
    private bool IsPatrolGroupTooSpread(string groupName, string splineName)
    {
        var group = GetUnitGroup(groupName);
        var spline = GameLogic.instance.GetPath(splineName);

        if (patrolGroupsCompacting[groupName])
        {
            return false;
        }
        
        var closestPoint = spline.GetClosestPoint2D(MissionHelper.GetUnitsCenter(group.units));

        // The loop also sets fuel to 1 on each ground vehicle it visits. It stops at the first
        // unit that is too far away, so units after that one are not visited on this tick.
        foreach (var unit in group.units)
        {
            if (unit.IsGroundVehicle())
            {
                unit.state.resources.fuel = 1;
            }

            if (Vec2.Distance(closestPoint, unit.ServerPosition) > 15)
            {
                return true;
            }
        }

        return false;
    }
    
    /// <summary>
    /// Finds the spline node nearest the group's center and moves the whole group there in column
    /// formation, facing along the spline. When that movement finishes, patrol resumes on the same
    /// spline.
    /// </summary>
    private void CompactPatrolGroup(string groupName, string splineName)
    {
        var group = GetUnitGroup(groupName);
        var spline = GameLogic.instance.GetPath(splineName);

        float distance;
        Vector3 point;
        Vector3 dir;
        float param;

        spline.GetClosestNode(MissionHelper.GetUnitsCenter(group.units), out point, out dir, out param, out distance);
        // The group stays Dumb while it regroups. The completion callback below restores
        // Freelancer and clears the compacting flag, which makes the group eligible for the spread
        // check again.
        ChangeUnitGroupType(group,UnitGroup.UnitGroupType.Dumb);

        AddCommand("PatrolToFormation", () =>
        {
            var command = new UnitCommand(UnitCommandType.MoveToPointWithDir)
            {
                targetPoint = point,
                direction = Vec2.DirToAngle(dir),
                intParam = (int)UnitFormationType.Column
            };
            GameLogic.instance.AddGroupMovement(MovementGroup.CreateAIMovement(group.units,command,(g) =>
            {
                AttackMoveOnPath(group, splineName, MoveMode.Patrol);
                patrolGroupsCompacting[groupName] = false;
                ChangeUnitGroupType(group,UnitGroup.UnitGroupType.Freelancer);
            },group));
            // The flag is set inside the queued command, at the time the command actually runs,
            // rather than when CompactPatrolGroup is called.
            patrolGroupsCompacting[groupName] = true;
            
            Debug.Log($"{groupName} is compacting on the position: {command.targetPoint} with an angle of {command.direction}");
        });
    }

    internal void HandleWeatherChange(WeatherState changeToWeatherState, int changeTime)
    {
        // The enum's ordinal is what gets passed, so reordering the WeatherState members changes
        // which weather each name requests.
        var newState = (int)changeToWeatherState;
        ChangeToWeather(newState, changeTime);
        // The state is recorded at once, although the transition takes changeTime. The log fires
        // after that delay, when the transition should have finished.
        actualWeatherState = changeToWeatherState;
        DelayCall(changeTime, delegate
        {
            Debug.Log($">>> <color = magenta>ACTUAL WEATHER STATE IS: {actualWeatherState}</magenta> <<<" );
        });
    } 
    
    internal override void OnStart()
    {
        // Player1 and Player3 share a team, nation and country. Player3 holds the convoy and
        // reinforcement groups until they reach L_ReinforcementSensor, where OnUnitEnteredLocation
        // hands them to Player1.
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);

        SetPlayerNation(PlayerId.Player1, Nation.German);
        SetPlayerNation(PlayerId.Player2, Nation.Allied);
        SetPlayerNation(PlayerId.Player3, Nation.German);

        SetPlayerCountry(PlayerId.Player1, Country.Japan);
        SetPlayerCountry(PlayerId.Player2, Country.UnitedStates);
        SetPlayerCountry(PlayerId.Player3, Country.Japan);

        year = 1942;
        month = 4;

        secondStarThreshold = 25000;
        thirdStarThreshold = 35000;

        groupsToRescue = new List<UnitGroup>();
        
        
        MissionHelper.instance.ApplyChallangeModeOnEnemyUnits(true,0.75f);

        // With the WarVeterans skill, the elite group's units join the starter group.
        if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.WarVeterans))
        {
            MoveUnitsToAnotherGroup("G_player1_Elite", "G_player1_Starter");
        }

        SkillSystem.instance.InitSkills();

        backAttacks = new Dictionary<string, List<string>>()
        {
            {
                "L_triggerForestAttack_1", new List<string>()
                {
                    "G_obj1_help_6", "G_obj1_help_7"
                }
            },
            {
                "L_triggerForestAttack_2", new List<string>()
                {
                    "G_obj1_help_8", "G_obj1_help_9", "G_obj1_help_10"
                }
            },
            { 
                "L_triggerForestAttack_3", new List<string>()
                {
                    "G_obj2_help_6", "G_obj2_help_1", "G_obj2_help_7"
                }
            },
            { 
                "L_triggerForestAttack_4", new List<string>()
                {
                    "G_obj4_help_2", "G_obj4_help_6",
                }
            }
        };

        // Hides every active enemy group whose name contains obj2, obj3 or obj4. Enemy groups
        // without these markers, and groups with no active units, stay as they are.
        foreach (var unitGroup in GameLogic.instance.unitGroups.Values)
        {
            if (unitGroup.GetActiveUnitCount(true) <= 0)
            {
                continue;
            }
            if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
            {
                continue;
            }
            
            if (unitGroup.name.Contains("obj2"))
            {
                unitGroup.ShowUnitGroup(false);
            }
            else if (unitGroup.name.Contains("obj3"))
            {
                unitGroup.ShowUnitGroup(false);
            }else if (unitGroup.name.Contains("obj4"))
            {
                unitGroup.ShowUnitGroup(false);
            }
        }
        
        // Allied groups whose names contain GroupToRescue are made invulnerable and set to
        // Defender. RescueTrappedSoldiers undoes both when the first objective completes.
        foreach (var unitGroup in GameLogic.instance.unitGroups.Values)
        {
            if (unitGroup.GetActiveUnitCount(true) <= 0)
            {
                continue;
            }
            if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Allied)
            {
                continue;
            }
            
            if (unitGroup.name.Contains("GroupToRescue"))
            {
                groupsToRescue.Add(unitGroup);
                SetUnitsInvulnerable(unitGroup.units, true);
                ChangeUnitGroupType(unitGroup, UnitGroup.UnitGroupType.Defender);
            }
        }

        var convoy = GetUnitGroup("G_player1_Core");
        var convoyTrailer = convoy.GetUnitByName("JP_transp_truck_Type94-6");
        var convoyTransport = convoy.GetUnitByName("JP_ArtTow_105mm_Type92");
        // Couples the two convoy units, with the trailer teleported into its hitched position.
        Hitch(convoyTrailer, convoyTransport, HitchOptions.TeleportTrailer);
        
        // These three groups start under Player3. Core and Reinforcement_1 also start hidden,
        // while Starter is driven to the sensor during the cutscene.
        SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Starter", PlayerId.Player3);
        SetPlayerForUnitGroup("G_player1_Reinforcement_1", PlayerId.Player3);

        ShowUnitGroup("G_player1_Core", false);
        ShowUnitGroup("G_player1_Reinforcement_1", false);

        TeleportGroupInUnit("G_obj1_village_5_h", GetUnitByName("SouthVillage_obj1_House_1"), false);
        TeleportGroupInUnit("G_obj1_village_4_h", GetUnitByName("SouthVillage_obj1_House_2"), false);
        TeleportGroupInUnit("G_obj1_village_6_t", GetUnitByName("SouthVillage_obj1_Trench_1"), false);
        TeleportGroupInUnit("G_obj1_village_7_t", GetUnitByName("SouthVillage_obj1_Trench_2"), false);
        
        TeleportGroupInUnit("G_player3_obj1_GroupToRescue_2_Trench", GetUnitByName("MiddleForest_obj1_Trench_2"), false);
        TeleportGroupInUnit("G_player3_obj1_GroupToRescue_3_Trench", GetUnitByName("MiddleForest_obj1_Trench_1"), false);
        
        // Player defeat stays disabled through the cutscene. Addon2_JP03_Bataan_Obj1.OnStart turns
        // it back on.
        MissionHelper.instance.playerDefeatEnabled = false;
        StartCutscene();
    }

    private void SkipCutscene()
    {
    }

    /// <summary>
    /// A unit that carries passengers passes the flag on to its passengers, recursing through
    /// nested carriers, and its own flag is left unchanged.
    /// </summary>
    private void SetUnitsInvulnerable(List<ServerUnit> units, bool isInvulnerable)
    {
        foreach (var unit in units)
        {
            if (unit.crewManager.HasPassengers())
            {
                SetUnitsInvulnerable(unit.crewManager.units, isInvulnerable);
            }
            else
            {
                unit.state.isInvulnerable = isInvulnerable;
            }
        }
    }

    /// <summary>
    /// Spawns four Player2 rifle units in a row beside L_obj1_AttackFromHill_CreatePos. Unit i is
    /// sent toward L_attackTo_i, so locations 0 to 3 must exist.
    /// </summary>
    internal void CreateAttackFromHill()
    {
        // The x offset drops by 27 per unit, giving 40, 13, -14 and -41 from the spawn location; z
        // is unchanged.
        var offset = 40;

        var createPos = (Vec2)GetLocation("L_obj1_AttackFromHill_CreatePos").position;
        var createRot = GetLocation("L_obj1_AttackFromHill_CreatePos").rotation;

        for (var i = 0; i < 4; i++)
        {
            var unitCreatePos = new Vec2(createPos.x + offset, createPos.z);
            var attackToPos = (Vec2)GetLocation($"L_attackTo_{i}").position;
            offset -= 27;

            var unit = CreateUnit(PH_rifle, (Vector3)unitCreatePos, createRot, PlayerId.Player2);
            unit.scoreGranted = true;

            // Only the first wave, created during the cutscene, gets 20 seconds of
            // invulnerability, because cutsceneAttackers is cleared at the end of the first call.
            if (cutsceneAttackers)
            {
                unit.state.isInvulnerable = true;
                DelayCall(20, () => unit.state.isInvulnerable = false);
            }

            // Each lambda captures its own unit and target position. The base-lay command is
            // queued behind the move, so it runs after the move.
            AddCommand("MoveToPoint", () =>
            {
                var toMove = new UnitCommand(UnitCommandType.MoveToPoint);
                toMove.targetPoint = attackToPos;
                toMove.direction = createRot.eulerAngles.y;
                toMove.blockOverride |= BlockMap.EBlockFlag.CP;
                unit.ExecuteCommand(toMove);

                var diggin = new UnitCommand(UnitCommandType.SetBaseLay);
                unit.QueueCommand(diggin);
            });
        }

        // Each wave also sets the rescue groups' bullet and HE ammo to 1, but only for the types
        // their prototype carries.
        foreach (var unitGroup in GameLogic.instance.unitGroups.Values)
        {
            if (unitGroup.name.Contains("GroupToRescue"))
            {
                foreach (var unit in unitGroup.units)
                {
                    if (unit.prototype.ammoBullet > 0)
                    {
                        unit.state.resources.ammoBullet = 1;
                    }

                    if (unit.prototype.ammoHE > 0)
                    {
                        unit.state.resources.ammoHE = 1;
                    }
                }
            }
        }

        if (cutsceneAttackers)
        {
            cutsceneAttackers = false;
        }

        // The method reschedules itself every 60 while the first objective is active. Once
        // OnObjectiveCompleted nulls firstObjective, the next call spawns its wave and stops.
        // StartCutscene and Obj1's timer each start a call of their own.
        if (firstObjective != null)
        {
            DelayCall(60, CreateAttackFromHill);
        }
    }

    /// <summary>
    /// Timeline: at 0 the camera turns to -200, zooms to 0.2 instantly and follows P_cutscene_1 for
    /// 15. On the next frame the starter group heads for the sensor. At 4, control passes to
    /// Player1, the first chatter plays and the zoom eases to 1.05 over 10. At 10 the first hill
    /// attack spawns.
    /// </summary>
    private void StartCutscene()
    {
        EnableCameraCutsceneMode();
        cutsceneCamera.areUnitsVisibleOutsideOfLevelLimits = true;

        float dir = -200;
        float size = 0.2f;
        cutsceneCamera.TurnTo(dir, 0f);
        cutsceneCamera.ZoomTo(size, 0f);
        
        var pathName = "P_cutscene_1";
        var duration = 15;
        cutsceneCamera.MoveOnPath(pathName, 0, duration);


        DelayCallNextFrame(() =>
        {
            MoveToLocation("G_player1_Starter","L_ReinforcementSensor", MoveMode.EdgeWalk);
        });
        
        DelayCall(4, () =>
        {
            SetPlayerForUnitGroup("G_player1_Starter", PlayerId.Player1);
            
            MissionChatter(Portrait.JP_Commander,"a2_jp03_cmdr01");
            cutsceneCamera.ZoomTo(1.05f, 10);
            
            DelayCall(6, CreateAttackFromHill);
        });
    }

    /// <summary>
    /// Registers each named group as a partner of the first group.
    /// </summary>
    internal void InitPartnerGroups(string groupName, string[] partnerGroupNames)
    {
        var group = GetUnitGroup(groupName);

        foreach (var partnerGroupName in partnerGroupNames)
        {
            var pGroup = GetUnitGroup(partnerGroupName);
            group.AddPartnerGroup(pGroup);
        }
    }

    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Only Player3 units that enter the sensor trigger the handover, and the whole group of
        // the unit changes owner. The group is kept so that OnChatterEnded can place a minimap
        // warning when the announcement finishes.
        if (unit.state.player == PlayerId.Player3 && unit.unitGroup && locationName == "L_ReinforcementSensor")
        {
            SetPlayerForUnitGroup(unit.unitGroup, PlayerId.Player1);
            actualReinforcement = unit.unitGroup;

            if (unit.unitGroup.name == "G_player1_Core")
            {
                MissionChatter(Portrait.JP_Commander,"a2_jp03_cmdr22");
                return;
            }
            
            MissionChatter(Portrait.JP_Commander,"cmd_reinf");
            return;
        }

        // Timeline from entry: super heavy rain over 20. At 80, medium rain over 120, which ends
        // at 200, and vehicle lights are switched off at 180. At 200, light rain over 60, ending
        // at 260. At 260, wet sunshine over 60.
        if (unit.state.player == PlayerId.Player1 && locationName.Contains("SuperHeavyRainTrigger"))
        {
            DisableLocation("L_obj3_SuperHeavyRainTrigger");
            
            HandleWeatherChange(WeatherState.SuperHeavyRain, 20);
            StartTimer("DelayCall_ChangeBackToMediumRain",80, delegate
            {
                HandleWeatherChange(WeatherState.MediumRain, 120);
                DelayCall(100, () =>
                {
                    SetVehicleLights(false, 20);
                });
            });
            
            StartTimer("DelayCall_ChangeBackToLightRain",200, delegate
            {
                HandleWeatherChange(WeatherState.LightRain_2, 60);
            });
            
            StartTimer("DelayCall_ChangeBackToWetSunshine",260, delegate
            {
                HandleWeatherChange(WeatherState.WetSunshine, 60);
            });
            
            return;
        }
        
        // A trigger fires once per location, because the entry is removed and the location
        // disabled afterwards. Its listed groups attack-move toward the position of the triggering
        // unit.
        if (unit.state.player == PlayerId.Player1 && backAttacks.ContainsKey(locationName))
        {
            Debug.LogFormat($">>> {locationName} back attackers has been triggered <<<");
            foreach (var backAttacker in backAttacks[locationName])
            {
                var group = GetUnitGroup(backAttacker);

                AddCommand("AttackMoveToPoint", () =>
                {
                    var command = new UnitCommand(UnitCommandType.AttackMoveToPoint);
                    // The position is read when the queued command runs, not at the moment of
                    // entry.
                    command.targetPoint = unit.ServerPosition;
                    
                    GameLogic.instance.AddGroupMovement(MovementGroup.CreateAIMovement(group.units, command));
                });
            }
            
            backAttacks.Remove(locationName);
            DisableLocation(locationName);
            return;
        }
    }

    protected override void OnServerUpdate()
    {
        serverFrameCount++;
        // The counter is reset to 0 on every 20th update, so it cycles 0 to 19 and this branch
        // runs once per 20 updates.
        if (serverFrameCount % 20 == 0)
        {
            serverFrameCount = 0;
            UpdatePatrolGroups();
        }
    }

    /// <summary>
    /// Compares against the stored objective fields to choose a branch, then nulls the matching
    /// field so it no longer matches. The chatters played here drive the next step through
    /// OnChatterEnded: cmdr10 creates the second objective, cmdr21 the third and cmdr15 the fourth.
    /// </summary>
    internal void OnObjectiveCompleted(Objective objective)
    {
        if (objective == firstObjective)
        {
            SetObjectiveSuccess(objective);
            DestroyObjective(objective);
            RescueTrappedSoldiers();

            hideObjective = firstObjective;
            firstObjective = null;
            
            MissionChatter(Portrait.JP_Commander, "cmd_generic03", 0f, 1f);
            MissionChatter(Portrait.JP_Commander,"a2_jp03_cmdr09");
            MissionChatter(Portrait.JP_Commander,"a2_jp03_cmdr10");
            GetUnitGroup("G_player3_DetectorDummies").ShowUnitGroup(false);
        }
        else if(objective == secondObjective)
        {
            SetObjectiveSuccess(objective);
            DestroyObjective(objective);

            hideObjective = secondObjective;
            secondObjective = null;
            
            MissionChatter(Portrait.JP_Commander,"a2_jp03_cmdr21");
            MissionChatter(Portrait.JP_Commander,"a2_jp03_cmdr15");
        }
        else if (objective == thirdObjective)
        {
            SetObjectiveSuccess(objective);
            UpdateObjectiveText(objective, "a2_jp03_obj3_final");
            DestroyObjective(objective);
            
            string cmdrTamara;
            
            // Whichever of the third and fourth objectives completes second finds the other
            // already null. It then forces enemy surrender and plays cmdr18, which leads to
            // RatingsAndVictory.
            if (fourthObjective == null)
            {
                cmdrTamara = "a2_jp03_cmdr18";
                MakeEveryEnemyGroupSurrenderToMinimum();
            }
            else
            {
                cmdrTamara = "a2_jp03_cmdr20";
            }

            MissionChatter(Portrait.JP_Commander, cmdrTamara);
            hideObjective = thirdObjective;
            thirdObjective = null;
        }
        else if (objective == fourthObjective)
        {
            SetObjectiveSuccess(objective);
            UpdateObjectiveText(objective, "a2_jp03_obj4_final");
            DestroyObjective(objective);
            
            string cmdrTamara;

            if (thirdObjective == null)
            {
                cmdrTamara = "a2_jp03_cmdr18";
                MakeEveryEnemyGroupSurrenderToMinimum();
            }
            else
            {
                cmdrTamara = "a2_jp03_cmdr19"; 
            }
            
            fourthObjective = null;
            MissionChatter(Portrait.JP_Commander, cmdrTamara);
        }
        
        
        // The completed objective is hidden 30 later. hideObjective is cleared so the timer body
        // has no effect when it finds nothing pending.
        StartTimer("DelayCall_HideObjective",30, delegate
        {
            if (hideObjective != null)
            {
                HideObjective(hideObjective);
                hideObjective = null;
            }
        });
    }

    /// <summary>
    /// Every active enemy group gets Coward surrender courage, and its units are marked as granting
    /// score.
    /// </summary>
    private void MakeEveryEnemyGroupSurrenderToMinimum()
    {
        foreach (var unitGroup in GameLogic.instance.unitGroups.Values)
        {
            if (unitGroup.GetActiveUnitCount(true) <= 0)
            {
                continue;
            }
            if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
            {
                continue;
            }
            
            unitGroup.surrenderCourage = UnitGroup.CourageLevel.Coward;

            foreach (var unit in unitGroup.units)
            {
                unit.scoreGranted = true;
            }
        }
    }
    
    /// <summary>
    /// Reverses the OnStart setup: the groups lose invulnerability, pass to Player1 as Dumb groups
    /// and get their unit skills initialised.
    /// </summary>
    private void RescueTrappedSoldiers()
    {
        foreach (var group in groupsToRescue)
        {
            SetUnitsInvulnerable(group.units, false);
            SetPlayerForUnitGroup(group, PlayerId.Player1);
            ChangeUnitGroupType(group, UnitGroup.UnitGroupType.Dumb);
            group.InitUnitSkills();
        }
    }

    /// <summary>
    /// Each carried ammo type is multiplied by its own random factor. With a range of 0.2 to 0.3,
    /// 100 rounds become between 20 and 30.
    /// </summary>
    internal void ChangeAmmoInRange(ServerUnit unit, float min, float max)
    {
        if (unit.prototype.ammoAP > 0)
        {
            unit.state.resources.ammoAP *= ServerRandom.Range(min, max);
        }
        if (unit.prototype.ammoHE > 0)
        {
            unit.state.resources.ammoHE *= ServerRandom.Range(min, max);
        }
        if (unit.prototype.ammoBullet > 0)
        {
            unit.state.resources.ammoBullet *= ServerRandom.Range(min, max);
        }
    }

    /// <summary>
    /// Branches on the code of the chatter that just ended. The intro chain runs: cmdr01 leads to
    /// the first camera teleport, which plays cmdr04; cmdr04 leads to the second teleport, leaves
    /// cutscene mode and creates the first objective.
    /// </summary>
    internal override void OnChatterEnded()
    {
        var chatterEnded = MissionHelper.instance.lastChatter.chatterCode;
        
        if (chatterEnded == "a2_jp03_cmdr01")
        {
            DelayCall(2, delegate
            {
                var posToTele = (Vec2)GetLocation("L_cutscene_Camera_1").position;
                var dir = -150;
                var size = 0.1f;
                
                cutsceneCamera.TeleportTo((Vector3) posToTele, dir, size, delegate
                {
                    float newDir = -200;
                    float newSize = 0.4f;
                    float speed = 20;
                    cutsceneCamera.TurnTo(newDir, speed);
                    cutsceneCamera.ZoomTo(newSize, speed);
                    
                    DelayCall(2, delegate
                    {
                        MissionChatter(Portrait.JP_Commander,"a2_jp03_cmdr04");
                    });
                });
            });
            
            return;
        }
        
        if (chatterEnded == "a2_jp03_cmdr04")
        {
            DelayCall(2, delegate
            {
                var posToTele = (Vec2)GetLocation("L_cutscene_Camera_2").position;
                var dir = 0f;
                var size = 1f;
                
                cutsceneCamera.TeleportTo((Vector3) posToTele, dir, size, delegate
                {
                    DelayCall(1,delegate
                    {
                        DisableCameraCutsceneMode();
                        DelayCall(1.5f, () => CreateObjective<Addon2_JP03_Bataan_Obj1>("a2_jp03_obj1"));
                    });
                });
            });
        }
        
        // Either reinforcement announcement places a minimap warning at the center of the group
        // and then clears the stored group.
        if (chatterEnded == "cmd_reinf" || chatterEnded =="a2_jp03_cmdr22")
        {
            if (actualReinforcement != null)
            {
                SendMinimapWarning(MinimapWarningType.Reinforcement, MissionHelper.GetUnitsCenter(actualReinforcement.units));
                actualReinforcement = null;
            }

            return;
        }
        
        if (chatterEnded == "a2_jp03_cmdr10")
        {
            CreateObjective<Addon2_JP03_Bataan_Obj2>("a2_jp03_obj2");
            return;
        }

        if (chatterEnded == "a2_jp03_cmdr21")
        {
            thirdObjective = CreateObjective<Addon2_JP03_Bataan_Obj3>("a2_jp03_obj3", 0, 0);
            return;
        }

        if (chatterEnded == "a2_jp03_cmdr15")
        {
            CreateObjective<Addon2_JP03_Bataan_Obj4>("a2_jp03_obj4", 0);
            return;
        }

        // Both failure chatters end in defeat 2 later.
        if (chatterEnded == "a2_jp03_cmdr23" || chatterEnded == "a2_jp03_cmdr25")
        {
            DelayCall(2, Defeat);
            return;
        }

        if (chatterEnded == "a2_jp03_cmdr18")
        {
            DelayCall(2, MissionHelper.instance.RatingsAndVictory);
        }
    }
    /// <summary>
    /// Failing the third objective picks its chatter from isConvoyIntercepted and also fails the
    /// fourth if it is still active. Both chatters lead to defeat through OnChatterEnded.
    /// </summary>
    internal void OnObjectiveFailed(Objective objective, bool isConvoyIntercepted = false)
    {
        if (objective == thirdObjective)
        {
            SetObjectiveFailed(objective);
            UpdateObjectiveText(objective, "a2_jp03_obj3_final");
            DestroyObjective(objective);

            MissionChatter(Portrait.JP_Commander,isConvoyIntercepted ? "a2_jp03_cmdr23" : "a2_jp03_cmdr25");

            if (fourthObjective != null)
            {
                OnObjectiveFailed(fourthObjective);
            }
            
            return;
        }
        
        if (objective == fourthObjective)
        {
            SetObjectiveFailed(objective);
            UpdateObjectiveText(objective, "a2_jp03_obj4_final");
            DestroyObjective(objective);
        }
    }
}

[System.Serializable]
public class Addon2_JP03_Bataan_Obj1 : ObjectiveLogic
{
    /// <summary>
    /// The mission instance, cast so that its internal helpers and objective fields can be reached.
    /// </summary>
    private Addon2_JP03_Bataan m;
    private List<UnitGroup> squadsToRescue = new List<UnitGroup>();
    private List<UnitGroup> smallVillageGroups = new List<UnitGroup>();
    /// <summary>
    /// Distance from L_obj1_triggerPos within which any Player1 infantry unit completes the
    /// objective.
    /// </summary>
    private float triggerDistance = 30;
    /// <summary>
    /// Latched on the first combat involving a village group, so the counter-attack and retreat run
    /// only once.
    /// </summary>
    private bool ucGroupTrigger;
    private Vec2 rescueGroupPos;
    
    public override void OnStart()
    {
        m = (Addon2_JP03_Bataan) Mission.instance;
        // Registers this objective so the mission's OnObjectiveCompleted and CreateAttackFromHill
        // recognise it as the first one.
        m.firstObjective = objective;
        
        
        // Re-enables the player defeat that the mission's OnStart turned off for the cutscene.
        MissionHelper.instance.playerDefeatEnabled = true;

        foreach (var unitGroup in GameLogic.instance.unitGroups.Values)
        {
            if (unitGroup.GetActiveUnitCount(true) <= 0)
            {
                continue;
            }
            if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Allied)
            {
                if (unitGroup.name.Contains("player3_obj1_GroupToRescue"))
                {
                    squadsToRescue.Add(unitGroup);
                }
            }
            else if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
            {
                if (unitGroup.name.Contains("obj1_village"))
                {
                    smallVillageGroups.Add(unitGroup);
                }
            }
        }

        // A fixed seed makes the ammo draws below and the attack delay repeat from run to run.
        ServerRandom.SetSeed(0);
        foreach (var squad in squadsToRescue)
        {
            foreach (var unit in squad.units)
            {
                // Rescue units below 0.3 hp become invulnerable. Each rescue unit's ammo is cut to
                // 20 to 30 percent.
                if (unit.state.hp < 0.3f)
                {
                    unit.state.isInvulnerable = true;
                }
                m.ChangeAmmoInRange(unit, 0.2f, 0.3f);
            }
        }
        
        m.AddPatrolGroup("G_obj1_help_3_patrol", "P_obj1_patrol_1");
        m.AddPatrolGroup("G_obj1_help_5_patrol", "P_obj1_patrol_2");
        
        m.InitPartnerGroups("G_obj1_village_4_h",new string[] { "G_obj1_village_5_h"});
        m.InitPartnerGroups("G_obj1_village_6_t", new string[] {"G_obj1_village_7_t", "G_obj1_village_1"});
        
        objective.AddMarker(MissionHelper.GetUnitGroupsCenter(squadsToRescue));
        rescueGroupPos = (Vec2) GetLocation("L_obj1_triggerPos").position;

        // Starts a hill-attack chain after a random delay between 60 and 80.
        StartTimer("DelayCall_CreateAttackFromHill", ServerRandom.Range(60,80), m.CreateAttackFromHill);

        // Light rain eases in over 300.
        m.HandleWeatherChange(Addon2_JP03_Bataan.WeatherState.LightRain_1, 300);
    }
    
    public override void OnServerUpdate()
    {
        // Reads the mission's counter, so the proximity scan runs only once per 20-update cycle.
        if (m.serverFrameCount == 0)
        {
            if (IsPlayerCloseEnough())
            {
                m.OnObjectiveCompleted(objective);
            }
        }
    }
    
    private bool IsPlayerCloseEnough()
    {
        foreach (var unit in GameLogic.instance.activeServerUnits)
        {
            if (unit.state.player != PlayerId.Player1)
            {
                continue;
            }
            if (!unit.IsInfantry())
            {
                continue;
            }
            if (Vec2.Distance(rescueGroupPos, unit.ServerPosition) < triggerDistance)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A unit from one of the village groups entering combat sends G_obj1_village_2 toward
    /// L_obj1_UC_moveTo. 20 later, village groups with a retreat group whose name lacks obj2 set
    /// their towed anti-tank guns to self-destruct and retreat.
    /// </summary>
    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        if (ucGroupTrigger)
        {
            return;
        }
        if (!unit.unitGroup)
        {
            return;
        }
        if (!smallVillageGroups.Contains(unit.unitGroup))
        {
            return;
        }

        ucGroupTrigger = true;
        AttackMoveToLocation("G_obj1_village_2", "L_obj1_UC_moveTo");

        DelayCall(20, delegate
        {
            foreach (var village in smallVillageGroups)
            {
                if (village.retreatGroup && !village.retreatGroup.name.Contains("obj2"))
                {
                    foreach (var unit2 in village.units)
                    {
                        if (unit2.prototype.subtype == Subtype.TowedAntiTank)
                        {
                            unit2.selfDestructionCountdown = SkillSystemPrototype.instance.skillParams.selfDestructionTime;
                        }
                    }
                    
                    village.Retreat();
                }
            }
        });
        
    }

    /// <summary>
    /// Skipping wipes every active enemy group with obj1 in its name, stops the weather transition,
    /// sets light rain instantly and completes the objective through the normal path.
    /// </summary>
    public override void OnSkipObjective()
    {
        var hostileUnits = GameLogic.instance.unitGroups.Values
            .Where(u => u.GetActiveUnitCount(true) > 0
                        && u.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy
                        && u.name.Contains("obj1")).ToList();
        MissionHelper.WipeUnitGroups(hostileUnits);

        MonoBehaviourSingletonEditMode<WeatherControl>.Instance.StopInterpolating();
        m.HandleWeatherChange(Addon2_JP03_Bataan.WeatherState.LightRain_1, 0);
        m.OnObjectiveCompleted(objective);
    }
}
