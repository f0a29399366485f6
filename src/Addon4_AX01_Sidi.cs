/*
 * Scripts one mission. It sets up teams and unit ownership, then plays or skips an opening camera
 * sequence. After that it drives two objectives through chatter lines, and the end of each line in
 * OnChatterEnded creates the next objective, calls in air support, or ends the mission. Friendly
 * groups start under Player3 and are handed to Player1 when the core group reaches its target. A
 * progress objective tracks either fuel drained from a supply depot or refuelling of vehicles by
 * the supply truck; unitsToRefill and refilledUnits are shared with the resupply commands and the
 * death and abandonment handlers. A late enemy wave is watched so that matildaBoss, if it is the
 * last attacker alive, smokes, reverses and fortifies.
 */
using UnityEngine;
using Kite;
using System.Collections.Generic;
using System.Linq;

public class Addon4_AX01_Sidi : Mission
{
    /// <summary>
    /// Stages of the first objective. UpdateProgressObjectiveText and the delayed completion text
    /// both choose their branch from the value in firstObjState at the moment they run.
    /// </summary>
    internal enum FirstObjectiveState
    {
        Start,
        FirstRefillPoint,
        SecondRefillPoint,
        VehicleRefillPoint,
        End
    }

    /// <summary>
    /// Counts frames within the current 20-frame block. OnServerUpdate resets it to 0 whenever it
    /// reaches a multiple of 20.
    /// </summary>
    internal ulong serverFrameCount = 0;
    /// <summary>
    /// Number of completed 20-frame blocks since the mission started.
    /// </summary>
    internal ulong missionTimerSec = 0;
    /// <summary>
    /// First unit of G_supplyConvoy. It carries out the queued FuelResupply orders, and its death
    /// fails the active progress objective if there is one.
    /// </summary>
    internal ServerUnit supplyVehicle;
    internal ServerUnit supplyDepot_1;
    internal ServerUnit supplyDepot_2;
    internal ServerUnit emptyTank_1;
    internal ServerUnit emptyTank_2;
    internal Objective firstObjective;
    internal Objective secondObjective;
    /// <summary>
    /// The progress objective currently being updated. Either SetupProgressObjective overload sets
    /// it, and it is set back to null once its stage completes.
    /// </summary>
    private Objective progressObjective;
    internal UnitGroup player1RefillGroup;
    private UnitGroup actualReinforcement;

    /// <summary>
    /// Ninety-eight percent of the monitored depot's fuel at setup; this amount counts as 100
    /// percent.
    /// </summary>
    private float maxFuelTrigger;
    /// <summary>
    /// Two percent of the depot's starting fuel. It is added back into the drained amount, so the
    /// last 2 percent never has to be used up.
    /// </summary>
    private float fuelIgnored;
    private ServerUnit monitoredSupplyDepot;
    private int maxUnitsToRefill;
    internal bool obj1Completed = false;
    /// <summary>
    /// Vehicles still waiting for fuel. An entry moves to refilledUnits when its resupply command
    /// completes, and it is dropped if the vehicle dies or is abandoned.
    /// </summary>
    private List<ServerUnit> unitsToRefill;
    private List<ServerUnit> refilledUnits;
    /// <summary>
    /// Refill-group vehicles that had active crew at start, each mapped to a copy of that crew
    /// list. When the vehicle dies, the listed crew are killed.
    /// </summary>
    private Dictionary<ServerUnit, List<ServerUnit>> noCrewCanSurvive; //service, crewmen
    /// <summary>
    /// Filled in OnStart with enemy groups whose names contain ThirdRefillAction. A death in any of
    /// these groups triggers the matildaBoss check in OnUnitDied.
    /// </summary>
    private List<UnitGroup> thirdAttackingWave; //enemy units
    private ServerUnit matildaBoss;
    /// <summary>
    /// Set when the third group attacks while matildaBoss is intact. It is cleared once the tank is
    /// lost or damaged, or once its retreat has been ordered, so the retreat is ordered only once
    /// per arming.
    /// </summary>
    private bool matildaMonitored = false;
    internal bool firstSupplyActionDone = false;
    internal bool secondSupplyActionDone = false;
    internal bool vehicleRefillDone = false;

    internal bool isChallangeMode = false;

    internal FirstObjectiveState firstObjState = FirstObjectiveState.Start;

    private void StartCutscene()
    {
        EnableCameraCutsceneMode();
        cutsceneCamera.areUnitsVisibleOutsideOfLevelLimits = true;
        // The camera starts turned to 80 and zoomed to 0 with zero duration. The timed flight then
        // turns it to 0 and zooms it to 1 over 12 seconds.
        cutsceneCamera.TurnTo(80f, 0);
        cutsceneCamera.ZoomTo(0f, 0);

        ServerUnit leftTruck = GetUnitGroup("G_player1_Starter").GetUnitByName("IT_transp_SPA35_desert_left");
        ServerUnit rightTruck = GetUnitGroup("G_player1_Starter").GetUnitByName("IT_transp_SPA35_desert_right");
        MoveOnPath(leftTruck, "P_Cutscene_Left_Truck", MoveMode.EdgeWalk);
        MoveOnPath(rightTruck, "P_Cutscene_Right_Truck", MoveMode.EdgeWalk);
        // The camera flight begins 2 seconds in and lasts 12 seconds. When it reaches the end of
        // its path, cmdr_03 plays, and the end of that line in OnChatterEnded closes cutscene mode
        // and creates the first objective.
        StartTimer("DelayCall_CutsceneCameraIn", 2f, () =>
       {
           cutsceneCamera.MoveOnPath("P_Cutscene_Camera_In", 0, 12, null, () =>
            {
                MissionChatter(Portrait.IT_Commander, "addon4_ax01_cmdr_03", 0f, 2f, MissionVoiceMode.Normal);
            });
           cutsceneCamera.TurnTo(0, 12);
           cutsceneCamera.ZoomTo(1, 12);
       });

        // Plays cmdr_02 at 5.5 seconds, during the camera flight and independent of the path
        // callback.
        StartTimer("DelayCall_CutsceneChatterStart", 5.5f, () =>
        {
            MissionChatter(Portrait.IT_Commander, "addon4_ax01_cmdr_02", 0f, 2f, MissionVoiceMode.Normal);
        });
    }

    /// <summary>
    /// Brings the scene straight to the state that the cutscene plus the starter group's arrival
    /// would produce: the officer is on its mark, the infantry is in formation, the trucks are
    /// parked in their own group, and the first objective exists.
    /// </summary>
    private void SkipCutscene()
    {
        MoveCameraToLocation("L_player1_StarterLoc");
        Vec2 startPosition = GetLocation("L_obj1_Officer").position;
        Angle startDirection = Angle.FromDegrees(GetLocation("L_obj1_Officer").rotation.eulerAngles.y);
        GetUnitByName("IT_officer_desert_Starter").Teleport(startPosition, startDirection);
        TeleportGroupInFormation("G_player1_Starter", "L_obj1_InfantryFormation");

        // Passengers are unloaded one frame after the teleport, and the regrouping waits one more
        // second after that.
        DelayCallNextFrame(() =>
        {
            UnloadPassengers(GetUnitGroup("G_player1_Starter").GetUnitByName("IT_transp_SPA35_desert_left"));
            UnloadPassengers(GetUnitGroup("G_player1_Starter").GetUnitByName("IT_transp_SPA35_desert_right"));
            DelayCall(1f, () =>
            {
                List<ServerUnit> starterUnits = GetUnitGroup("G_player1_Starter").units;
                // Walks backwards so that, if SetUnitGroup takes a unit out of this list, the
                // indices not yet visited stay valid.
                for (int i = starterUnits.Count - 1; i >= 0; i--)
                {
                    ServerUnit unit = starterUnits[i];
                    if (unit.prototype.subtype == Subtype.Transporter)
                    {
                        SetUnitGroup(unit, "G_player3_SouthTeam_trucks");
                    }
                }

                MoveToLocation("G_player1_Starter", "L_obj1_InfantryFormation", MoveMode.Normal, null, 4);
                SetUnitGroup(GetUnitByName("IT_officer_desert_Starter"), "G_player1_Starter");
                TeleportGroupInFormation("G_player3_SouthTeam_trucks", "L_obj1_TransporterParking");

                // On this path the first objective is created by a command instead of waiting for
                // the cmdr_03 chatter to end.
                AddCommand("CreateObjective", () =>
                {
                    CreateObjective<Addon4_AX01_Sidi_OBJ1>("addon4_ax01_obj1");
                });
            });
        });
    }

    /// <summary>
    /// Starts fuel tracking on a depot. Example: a depot with 1000 fuel gives fuelIgnored 20 and
    /// maxFuelTrigger 980, and the text starts at 0 percent.
    /// </summary>
    internal void SetupProgressObjective(Objective actualProgressObjective, ServerUnit supplyDepot)
    {
        monitoredSupplyDepot = supplyDepot;
        progressObjective = actualProgressObjective;
        fuelIgnored = 0.02f * monitoredSupplyDepot.state.resources.GetAmmoCount(AmmoType.SupplyFuel);
        maxFuelTrigger = monitoredSupplyDepot.state.resources.GetAmmoCount(AmmoType.SupplyFuel) - fuelIgnored;
        UpdateObjectiveText(progressObjective, "addon4_ax01_progress_fuel", 0f);
    }

    /// <summary>
    /// Starts refill tracking on a copy of depletedUnits, so later removals do not change the
    /// caller's list. The text starts at 0 of the list's count.
    /// </summary>
    internal void SetupProgressObjective(Objective actualProgressObjective, List<ServerUnit> depletedUnits)
    {
        unitsToRefill = new List<ServerUnit>(depletedUnits);
        progressObjective = actualProgressObjective;
        maxUnitsToRefill = unitsToRefill.Count;
        UpdateObjectiveText(progressObjective, "addon4_ax01_progress_refill", 0, maxUnitsToRefill);
    }

    /// <summary>
    /// Refreshes the text for the current stage. When the stage completes, it reports completion,
    /// marks the objective successful, drops the reference and raises that stage's done flag; after
    /// that, calls return at once until a new progress objective is set up.
    /// </summary>
    internal void UpdateProgressObjectiveText()
    {
        if (progressObjective == null)
        {
            return;
        }

        if (firstObjState == FirstObjectiveState.FirstRefillPoint)
        {
            // value reduces to starting fuel minus current fuel. With 1000 at start: 510 left
            // gives 490/980, which is 50 percent; 20 left gives 980/980, which is 100 percent.
            float value = maxFuelTrigger - monitoredSupplyDepot.state.resources.GetAmmoCount(AmmoType.SupplyFuel) + fuelIgnored;

            int percentage = Mathf.RoundToInt(value / maxFuelTrigger * 100);
            UpdateObjectiveText(progressObjective, "addon4_ax01_progress_fuel", percentage);

            if (percentage >= 100)
            {
                OnObjectiveCompleted(progressObjective);
                SetObjectiveSuccess(progressObjective);
                progressObjective = null;
                firstSupplyActionDone = true;
            }
        }
        else if (firstObjState == FirstObjectiveState.SecondRefillPoint)
        {
            // Same fuel formula as the first stage; only the done flag that gets raised differs.
            float value = maxFuelTrigger - monitoredSupplyDepot.state.resources.GetAmmoCount(AmmoType.SupplyFuel) + fuelIgnored;
            int percentage = Mathf.RoundToInt(value / maxFuelTrigger * 100);
            UpdateObjectiveText(progressObjective, "addon4_ax01_progress_fuel", percentage);

            if (percentage >= 100)
            {
                OnObjectiveCompleted(progressObjective);
                SetObjectiveSuccess(progressObjective);
                progressObjective = null;
                secondSupplyActionDone = true;
            }
        }
        else if (firstObjState == FirstObjectiveState.VehicleRefillPoint)
        {
            // The total is recomputed from both lists instead of using maxUnitsToRefill, so units
            // removed on death or abandonment shrink it. Example: with 4 units and 1 refilled, the
            // death of an unrefilled unit makes the text read 1 of 3.
            UpdateObjectiveText(progressObjective, "addon4_ax01_progress_refill", refilledUnits.Count, (refilledUnits.Count + unitsToRefill.Count));

            // The stage also completes when every waiting unit was lost rather than refuelled.
            if (unitsToRefill.Count <= 0)
            {
                OnObjectiveCompleted(progressObjective);
                SetObjectiveSuccess(progressObjective);
                progressObjective = null;
                vehicleRefillDone = true;
            }
        }
    }

    /// <summary>
    /// Keeps the refill group out of play until handover. It cannot be targeted, units that use
    /// fuel have their fuel set to 0, and all of them are immune to critical hits.
    /// </summary>
    private void SetupRefillGroup()
    {
        player1RefillGroup = GetUnitGroup("G_player1_RefillGroup");

        player1RefillGroup.EnableTargeting(false);

        foreach (ServerUnit unit in player1RefillGroup.units)
        {
            if (unit.prototype.fuel > 0)
            {
                unit.state.resources.fuel = 0f;
            }
            unit.state.isImmuneToCritical = true;
        }
    }

    /// <summary>
    /// Reverses SetupRefillGroup when the core group arrives. The group goes to Player1 as a Dumb
    /// group, loses its critical immunity and fortification, and fuel is set to 1 for units that
    /// use fuel.
    /// </summary>
    private void SetRefillGroupToPlayer()
    {
        SetPlayerForUnitGroup(player1RefillGroup, PlayerId.Player1);
        ChangeUnitGroupType(player1RefillGroup, UnitGroup.UnitGroupType.Dumb);

        foreach (ServerUnit unit in player1RefillGroup.units)
        {
            unit.state.isImmuneToCritical = false;
            unit.state.isFortified = false;

            if (unit.prototype.fuel > 0)
            {
                unit.state.resources.fuel = 1f;
            }
        }

        player1RefillGroup.EnableTargeting(true);
    }

    /// <summary>
    /// Shows the hidden core group and sends it to L_obj2_CoreGroup_Target. Arriving there is what
    /// hands the core group and the refill group to Player1.
    /// </summary>
    private void SendInCoreGroup()
    {
        GetUnitGroup("G_player1_Core").ShowUnitGroup(true);
        MoveToLocation("G_player1_Core", "L_obj2_CoreGroup_Target", MoveMode.Directional | MoveMode.EdgeWalk);
    }

    /// <summary>
    /// True while any enemy group with active units has obj2_townDefense in its name. After the
    /// first objective, this decides between starting the second objective and winning.
    /// </summary>
    private bool IsSecondObjectiveNeeded()
    {
        foreach (var item in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            //enemy vehicles in default enemy groups
            if (item.GetActiveUnitCount() <= 0) continue;
            if (item.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy) continue;

            if (item.name.Contains("obj2_townDefense"))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Attacks in staggered steps, with both timers counted from this call. Group 1 attacks at once
    /// while group 2 stages; at 30 seconds group 2 attacks while group 3 stages; at 60 seconds
    /// group 3 attacks.
    /// </summary>
    public void ThirdRefillAttacks()
    {
        AttackMoveToLocation("G_obj1_ThirdRefillAction_1", "L_Convoy_ThirdDestination_Action", MoveMode.Normal);
        MoveToLocation("G_obj1_ThirdRefillAction_2", "L_obj1_ThirdRefillAttack_Prepare", MoveMode.Directional);

        StartTimer("DelayCall_Third_Refill_Attack_2", 30f, () =>
         {
             AttackMoveToLocation("G_obj1_ThirdRefillAction_2", "L_Convoy_ThirdDestination_Action", MoveMode.Normal);
             MoveToLocation("G_obj1_ThirdRefillAction_3", "L_obj1_ThirdRefillAttack_Prepare", MoveMode.Directional);
         });

        StartTimer("DelayCall_Third_Refill_Attack_3", 60f, () =>
        {
            AttackMoveToLocation("G_obj1_ThirdRefillAction_3", "L_Convoy_ThirdDestination_Action", MoveMode.Normal);
            // Only an intact matildaBoss is watched. A dead, abandoned or track-damaged tank never
            // gets the retreat.
            if (matildaBoss.IsDeadOrDestroyed == false && matildaBoss.IsAbandoned() == false && matildaBoss.state.trackDamaged == false)
            {
                matildaMonitored = true;
            }
        });
    }

    /// <summary>
    /// Stops the supply truck, then queues one FuelResupply per unit still waiting, in list order.
    /// It is called after a waiting unit is removed, so the new queue leaves out the lost unit.
    /// </summary>
    internal void ReissueSupplyCommand()
    {
        StopUnit(supplyVehicle);
        for (int i = 0; i < unitsToRefill.Count; i++)
        {
            // A new local on each iteration gives each closure its own target unit.
            ServerUnit unit = unitsToRefill[i];
            AddCommand("FuelResupply", () =>
            {
                UnitCommand supplyCommand = new UnitCommand(UnitCommandType.FuelResupply);
                supplyCommand.targetUnit = unit;
                supplyCommand.flags |= CommandFlags.QueueCommand;
                // On completion the unit moves from the waiting list to the refilled list, and
                // UpdateProgressObjectiveText counts from these lists.
                supplyCommand.CompletionDelegate += delegate (ServerUnit executor, UnitCommand command)
                {
                    unitsToRefill.Remove(unit);
                    refilledUnits.Add(unit);
                };
                supplyVehicle.ExecuteCommand(supplyCommand, true);
            });
        }
    }

    /// <summary>
    /// Uses a smoke grenade on the unit, then backs it up in forced reverse to position, facing
    /// direction. On arrival it is fortified, but only if it is still alive and isFortifyNeeded is
    /// true.
    /// </summary>
    internal void SmokeBackUpAndFortify(ServerUnit unit, Vector3 position, float direction, bool isFortifyNeeded = true)
    {
        AddCommand("SmokeUnderTank", () =>
        {
            // The grenade count is set to 1 just before use, so the smoke does not depend on what
            // the unit carried.
            unit.state.resources.smokeGrenade = 1;
            UnitCommand smokeCommand = new UnitCommand(UnitCommandType.UseSmokeGrenade);
            unit.ExecuteCommand(smokeCommand, true);
        });

        AddCommand("RetreatAndFortify", () =>
        {
            UnitCommand moveCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
            moveCommand.reverseMode = ReverseMode.ForceReverse;
            moveCommand.direction = direction;
            moveCommand.targetPoint = position;
            moveCommand.CompletionDelegate += delegate (ServerUnit executor, UnitCommand command)
            {
                if (executor.IsAlive() && isFortifyNeeded)
                {
                    executor.state.isFortified = true;
                }
            };
            unit.ExecuteCommand(moveCommand, true);
        });
    }

    ///<summary>
    ///Called when mission has started. Here we set the initial players, 
    ///teams, nations and country. We can also access here the challenge
    ///and selected general types in case we need them.
    ///</summary>
    internal override void OnStart()
    {
        //  Initial date setup (all missions start at AM and finish at PM, so what you are passing is just year, month and day)
        year = 1940;
        month = 12;

        // Score thresholds for the second and third star.
        secondStarThreshold = 17000;
        thirdStarThreshold = 22000;

        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        // Players 3 to 6 share Team1, the German nation and the Italy country with Player1; only
        // Player2 is on the other side.
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player4, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player5, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player6, TeamId.Team1);

        SetPlayerNation(PlayerId.Player1, Nation.German);
        SetPlayerNation(PlayerId.Player2, Nation.Allied);
        SetPlayerNation(PlayerId.Player3, Nation.German);
        SetPlayerNation(PlayerId.Player4, Nation.German);
        SetPlayerNation(PlayerId.Player5, Nation.German);
        SetPlayerNation(PlayerId.Player6, Nation.German);

        SetPlayerCountry(PlayerId.Player1, Country.Italy);
        SetPlayerCountry(PlayerId.Player2, Country.GreatBritain);
        SetPlayerCountry(PlayerId.Player3, Country.Italy);
        SetPlayerCountry(PlayerId.Player4, Country.Italy);
        SetPlayerCountry(PlayerId.Player5, Country.Italy);
        SetPlayerCountry(PlayerId.Player6, Country.Italy);

        Debug.Log(string.Format("{0} script is running!", this));

        // Challenge mode is the First challenge. It leaves out the reinforcement chatter and
        // bomber, and it fixes the random seed below.
        isChallangeMode = GetCurrentChallenge() == ChallengeType.First;
        if (GetSelectedGeneral() == GeneralType.Support)
        {
            // With the Support general, the support group's gun is hitched to its truck, and the
            // tractor is teleported.
            Hitch(GetUnitGroup("G_player1_Support").GetUnitByName("IT_transp_SPA35_desert"),
                GetUnitGroup("G_player1_Support").GetUnitByName("IT_AA_CannoneDa90-53_desert"),
                HitchOptions.TeleportTractor);
        }
        MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();
        // The first unit of the convoy group becomes the supply truck.
        supplyVehicle = GetUnitGroup("G_supplyConvoy").units[0];
        emptyTank_1 = GetUnitByName("Empty_tank_1");
        emptyTank_2 = GetUnitByName("Empty_tank_2");
        unitsToRefill = new List<ServerUnit>();
        refilledUnits = new List<ServerUnit>();
        noCrewCanSurvive = new Dictionary<ServerUnit, List<ServerUnit>>();
        thirdAttackingWave = new List<UnitGroup>();
        matildaBoss = GetUnitGroup("G_obj1_ThirdRefillAction_3").GetUnitByName("GB_tank_Matilda-I_desert");
        // Only refill-group vehicles with active crew are recorded, each with a copy of its crew
        // list as it stands now.
        foreach (ServerUnit unit in GetUnitGroup("G_player1_RefillGroup").units)
        {
            if (unit.crewManager.GetActiveCrewNumber() > 0)
            {
                noCrewCanSurvive.Add(unit, new List<ServerUnit>(unit.crewManager.units));
            }
        }
        //setup player3
        foreach (UnitGroup deafultAllies in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            //ally vehicles in "player1" groups
            if (deafultAllies.GetActiveUnitCount() <= 0) continue;
            // Own groups with player1 in their name go to Player3, so they start under allied
            // control. G_player1_Core and the refill group are given back to Player1 later.
            if (deafultAllies.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Own) continue;

            if (deafultAllies.name.Contains("player1"))
            {
                SetPlayerForUnitGroup(deafultAllies, PlayerId.Player3);
                // Groups named supplyDepo cannot be targeted.
                if (deafultAllies.name.Contains("supplyDepo"))
                {
                    deafultAllies.EnableTargeting(false);
                }
            }
            else if (deafultAllies.name.Contains("player3"))
            {
                SetPlayerForUnitGroup(deafultAllies, PlayerId.Player3);
            }
        }
        //setup enemies
        foreach (UnitGroup defaultEnemies in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (defaultEnemies.GetActiveUnitCount() <= 0) continue;
            if (defaultEnemies.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy) continue;

            // Enemy groups are checked only if they have active units, so an empty group is
            // neither collected nor changed.
            if (defaultEnemies.name.Contains("ThirdRefillAction"))
            {
                thirdAttackingWave.Add(defaultEnemies);
            }
            if (defaultEnemies.name.Contains("obj2_villageDefense"))
            {
                defaultEnemies.EnableTargeting(false);
            }
        }
        if (isChallangeMode)
        {
            // Seeds ServerRandom with 0 in challenge mode, so the rolls in PimpUpEnemyUnits follow
            // a fixed sequence.
            ServerRandom.SetSeed(0);
        }
        // Stays hidden until SendInCoreGroup shows it.
        GetUnitGroup("G_player1_Core").ShowUnitGroup(false);
        GetUnitByName("IT_officer_desert_Starter").SetPlayer(PlayerId.Player3);
        SetupRefillGroup();
        supplyDepot_1 = GetUnitByName("IT_Supply_depot_Fiat634N_1");
        supplyDepot_2 = GetUnitByName("IT_Supply_depot_Fiat634N_2");
        GetUnitGroup("G_obj1_SecondRefillAction_1").EnableTargeting(false);
        GetUnitGroup("G_player3_SouthTeam").EnableTargeting(false);
        GetUnitGroup("G_player3_SouthTeam_tanksonly").ShowUnitGroup(false);
        // Shown again when a unit with no player enters a TownTrigger location.
        GetUnitGroup("G_obj2_townDefense_6").ShowUnitGroup(false);
        GetUnitGroup("G_sentinel").EnableTargeting(false);

        StartCutscene();
    }

    ///<summary>
    ///Called every server frame. You should not call any game functions from 
    ///this method that might change the state of the server.
    ///</summary>
    protected override void OnServerUpdate()
    {
        // Because of the reset, serverFrameCount runs from 1 to 20, and missionTimerSec gains 1 on
        // every 20th frame; after 60 frames it reads 3.
        serverFrameCount++;

        if (serverFrameCount % 20ul == 0)
        {
            serverFrameCount = 0;
            missionTimerSec++;
        }
    }

    /// <summary>
    /// Ground vehicles that can be elite get three independent ServerRandom.Range(0, 2) &lt; 1
    /// rolls: elite with an extra smoke grenade and a repair kit, armor2, and camouflage. Rifle
    /// infantry gain a grenade and SMG infantry an AT grenade; other units are left unchanged.
    /// </summary>
    private void PimpUpEnemyUnits(List<ServerUnit> units)
    {
        foreach (ServerUnit unit in units)
        {
            if (unit.IsGroundVehicle() && unit.prototype.canBeElite)
            {
                if(ServerRandom.Range(0, 2) < 1)
                {
                    unit.state.elite = true;
                    unit.state.resources.smokeGrenade += 1;
                    unit.state.resources.repairkit = true;
                }
                if (ServerRandom.Range(0, 2) < 1)
                {
                    unit.state.armor2 = true;
                }
                if (ServerRandom.Range(0, 2) < 1)
                {
                    unit.state.camouflage = true;
                }
            }
            else if (unit.IsInfantry())
            {
                switch (unit.prototype.subtype)
                {
                    case Subtype.Rifle:
                        unit.state.resources.grenade += 1;
                        break;
                    case Subtype.SMG:
                        unit.state.resources.grenadeAT += 1;
                        break;
                }
            }
        }
    }

    ///<summary>
    ///Called when a unit enters a named location. Here, we can call commands,
    ///like MoveToLocation, to test if the unit is at the right location.
    ///</summary>
    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Aircraft entering a location are ignored by every branch below.
        if (unit.GetUnitType() == UnitType.Aircraft) return;

        if (unit.unitGroup != null && unit.unitGroup.name == "G_player1_Starter" &&
            locationName == "L_player1_StarterLoc")
        {
            // Disabling the location makes this branch run once, for the first starter unit that
            // arrives.
            DisableLocation(locationName);
            for (int i = unit.unitGroup.units.Count - 1; i >= 0; i--)
            {
                ServerUnit starterUnit = unit.unitGroup.units[i];
                UnloadPassengers(starterUnit);
            }
            UnitGroup starterGroup = unit.unitGroup;
            // Transporters move to the trucks group one frame after the unload and then park
            // together.
            DelayCallNextFrame(() =>
            {
                for (int i = starterGroup.units.Count - 1; i >= 0; i--)
                {
                    ServerUnit unit2 = starterGroup.units[i];
                    if (unit2.prototype.subtype == Subtype.Transporter)
                    {
                        SetUnitGroup(unit2, "G_player3_SouthTeam_trucks");
                    }
                }

                MoveToLocation("G_player3_SouthTeam_trucks", "L_obj1_TransporterParking", MoveMode.Directional, null, 2);
            });

            // Two seconds after arrival, the infantry forms up and the officer moves to its mark
            // and joins the starter group.
            StartTimer("DelayCall_InfantryToFormation", 2f, () =>
                {
                    MoveToLocation("G_player1_Starter", "L_obj1_InfantryFormation", MoveMode.Directional, null, 4);
                    MoveToLocation(GetUnitByName("IT_officer_desert_Starter"), "L_obj1_Officer", MoveMode.Directional, null);
                    SetUnitGroup(GetUnitByName("IT_officer_desert_Starter"), GetUnitGroup("G_player1_Starter"));
                });
        }
        else if (unit.state.player == PlayerId.Player3 && unit.unitGroup != null && unit.unitGroup.name == "G_player1_Core" &&
            locationName == "L_obj2_CoreGroup_Target")
        {
            // The branch matches only while the core group still belongs to Player3, and the
            // location is disabled, so the handover happens once.
            DisableLocation(locationName);
            SetPlayerForUnitGroup(unit.unitGroup, PlayerId.Player1);
            SetRefillGroupToPlayer();
            actualReinforcement = unit.unitGroup;
            // In challenge mode no reinforcement chatter plays, so no minimap marker follows, and
            // there is no heavy bomber.
            if (isChallangeMode == false)
            {
                MissionChatter(Portrait.IT_Commander, "cmd_reinf", 0, 2);
                AddAirSupport(PlayerId.Player1, AircraftType.HeavyBomber, 1, 1);
            }
        }
        else if (unit.state.player == PlayerId.None && locationName.Contains("TownTrigger"))
        {
            // A unit with no player entering either town trigger fires this once, because both
            // triggers are disabled together.
            GetUnitGroup("G_obj2_townDefense_6").ShowUnitGroup(true);
            DisableLocation("L_obj2_TownTrigger_1");
            DisableLocation("L_obj2_TownTrigger_2");
            AttackMoveToLocation("G_obj2_townDefense_6", "L_obj2_TownMarker", MoveMode.EdgeWalk);
            MissionChatter(Portrait.IT_Sergeant, "addon4_ax01_srgnt_14", 0, 2);
        }
        else if (unit.state.player == PlayerId.Player2 && unit.unitGroup != null && unit.unitGroup.name == "G_obj2_townDefense_6" && locationName == "L_obj2_Enemy_Reinforcement_Warning")
        {
            // Warns once, at the location's position, when a Player2 unit of G_obj2_townDefense_6
            // reaches it.
            DisableLocation(locationName);
            SendMinimapWarning(MinimapWarningType.Normal, GetLocation(locationName).position);
        }
    }

    internal void OnObjectiveCompleted(Objective completedObjective)
    {
        // Checks the first and second objectives by reference; any other objective is treated by
        // its logic type name.
        if (completedObjective == firstObjective)
        {
            SetObjectiveSuccess(completedObjective);
            DestroyObjective(completedObjective);
            firstObjective = null;
            Debug.Log(string.Format(">>>>> <color=green>{0} objective has been completed!</color> <<<<<", completedObjective.objectiveLogic.GetType()));
            // If the second objective is needed, cmdr_05 plays and the core group moves; the end
            // of cmdr_05 creates the second objective. Otherwise cmdr_08 leads to victory.
            if (IsSecondObjectiveNeeded())
            {
                MissionChatter(Portrait.IT_Commander, "addon4_ax01_cmdr_05", 4, 2);
                SendInCoreGroup();
            }
            else
            {
                MissionChatter(Portrait.IT_Commander, "addon4_ax01_cmdr_08", 0, 2);
            }
        }
        else if (completedObjective == secondObjective)
        {
            SetObjectiveSuccess(completedObjective);
            DestroyObjective(completedObjective);
            secondObjective = null;
            Debug.Log(string.Format(">>>>> <color=green>{0} objective has been completed!</color> <<<<<", completedObjective.objectiveLogic.GetType()));
            MissionChatter(Portrait.IT_Commander, "addon4_ax01_cmdr_08", 0, 2);
        }
        else if (completedObjective.objectiveLogic.GetType().ToString() == "Addon4_AX01_Sidi_ObjectiveProgress")
        {
            // A progress objective gets its final text after 2 seconds and is hidden and destroyed
            // after 10.
            StartTimer("DelayCall_DestroyProgressObjective", 10f, () =>
            {
                HideObjective(completedObjective);
                DestroyObjective(completedObjective);
            });

            StartTimer("DelayCall_SetFinalText", 2f, () =>
            {
                // The text follows firstObjState as it is when the timer fires; in Start or
                // FirstRefillPoint the text is left unchanged.
                if (firstObjState == FirstObjectiveState.End)
                {
                    UpdateObjectiveText(completedObjective, "addon4_ax01_progress_refill_completed");
                }
                else if (firstObjState == FirstObjectiveState.VehicleRefillPoint ||
                    firstObjState == FirstObjectiveState.SecondRefillPoint)
                {
                    UpdateObjectiveText(completedObjective, "addon4_ax01_progress_fuel_completed");
                }
            });
        }
    }

    internal override void OnUnitAbandoned(ServerUnit unit)
    {
        // During the vehicle refill stage, abandonment counts like a death. A waiting unit is
        // dropped and the truck is re-queued, and a refilled one is dropped so that the total
        // shrinks.
        if (firstObjState == FirstObjectiveState.VehicleRefillPoint && !vehicleRefillDone)
        {
            if (unitsToRefill.Contains(unit))
            {
                unitsToRefill.Remove(unit);
                ReissueSupplyCommand();
            }
            if (refilledUnits.Contains(unit))
            {
                refilledUnits.Remove(unit);
            }
        }
    }

    internal override void OnUnitDied(ServerUnit unit)
    {
        if (unit == supplyVehicle)
        {
            // If the supply truck dies, only the progress objective fails; the first objective is
            // left as it is.
            if (progressObjective != null)
            {
                SetObjectiveFailed(progressObjective);
                DestroyObjective(progressObjective);
            }
        }
        // Refill-list upkeep and crew killing stop once the vehicle refill stage is done.
        if (!vehicleRefillDone)
        {
            if (firstObjState == FirstObjectiveState.VehicleRefillPoint)
            {
                if (unitsToRefill.Contains(unit))
                {
                    unitsToRefill.Remove(unit);
                    ReissueSupplyCommand();
                }
                if (refilledUnits.Contains(unit))
                {
                    refilledUnits.Remove(unit);
                }
            }
            if (noCrewCanSurvive.ContainsKey(unit))
            {
                //some vehicles lacks protective shield, so their crew is more likely to survive
                List<ServerUnit> crewUnits = new List<ServerUnit>(noCrewCanSurvive[unit]);
                DelayCallNextFrame(() =>
                {
                    foreach (ServerUnit crewmen in crewUnits)
                    {
                        if (crewmen.IsAlive())
                        {
                            crewmen.state.hp = 0;
                        }
                    }
                    noCrewCanSurvive.Remove(unit);
                });
            }
        }

        // Any death in the third wave while matildaBoss is watched checks again whether it is the
        // last attacker alive.
        if (matildaMonitored && unit.unitGroup != null && thirdAttackingWave.Contains(unit.unitGroup))
        {
            if (matildaBoss.IsDeadOrDestroyed || matildaBoss.IsAbandoned() || matildaBoss.state.trackDamaged)
            {
                matildaMonitored = false;
                return;
            }

            List<ServerUnit> attackingUnits = new List<ServerUnit>();
            foreach (UnitGroup grp in thirdAttackingWave)
            {
                attackingUnits.AddRange(grp.units);
            }

            // Only living units count. Example: with three groups holding 5 units and 4 of them
            // dead, one remains; if that one is matildaBoss, it retreats.
            attackingUnits.RemoveAll(u => u.IsDeadOrDestroyed);

            if (attackingUnits.Contains(matildaBoss) && attackingUnits.Count == 1)
            {
                Vec2 position = GetLocation("L_obj2_Matilda_BackUp").position;
                float direction = GetLocation("L_obj2_Matilda_BackUp").rotation.eulerAngles.y;
                SmokeBackUpAndFortify(matildaBoss, position, direction);
                matildaMonitored = false;
            }
        }
    }

    /// <summary>
    /// Only the first objective has a failure path; any other objective passed in is ignored.
    /// </summary>
    internal void OnObjectiveFailed(Objective failedObjective)
    {
        if (failedObjective == firstObjective)
        {
            SetObjectiveFailed(firstObjective);
            DestroyObjective(firstObjective);
            // Logged before firstObjective is cleared, because the message reads its logic type.
            Debug.Log(string.Format(">>>>> <color=red>{0} objective has been failed!</color> <<<<<", firstObjective.objectiveLogic.GetType()));
            firstObjective = null;
            MissionChatter(Portrait.IT_Commander, "addon4_ax01_cmdr_07", 0f, 5, MissionVoiceMode.Normal);
        }
    }

    internal override void OnChatterEnded()
    {
        // The code of the chatter line that just ended chooses the next mission step.
        string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
        if (chatterCode == "addon4_ax01_cmdr_03")
        {
            // One and a half seconds after cmdr_03 ends, the first objective is created; the
            // cutscene camera mode ends at once.
            StartTimer("DelayCall_CutsceneEnd", 1.5f, () =>
            {
                CreateObjective<Addon4_AX01_Sidi_OBJ1>("addon4_ax01_obj1");
            });

            DisableCameraCutsceneMode();
        }
        else if (chatterCode == "addon4_ax01_cmdr_05")
        {
            CreateObjective<Addon4_AX01_Sidi_OBJ2>("addon4_ax01_obj2");
        }
        else if (chatterCode == "addon4_ax01_cmdr_06")
        {
            // When cmdr_06 ends, it grants one tactical bomber to Player1.
            AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 1, 1);
        }
        else if (chatterCode == "addon4_ax01_cmdr_07")
        {
            // When cmdr_07 ends, defeat follows 2 seconds later; only the first objective's
            // failure plays this line.
            DelayCall(2f, Defeat);
        }
        else if (chatterCode == "addon4_ax01_cmdr_08")
        {
            // When cmdr_08 ends, ratings and victory follow 2 seconds later.
            DelayCall(2f, () =>
            {
                MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
            });
        }
        else if (chatterCode == "cmd_reinf" && actualReinforcement != null)
        {
            // Once the announcement ends, the reinforcement is marked at the centre of its units.
            // The reference is then cleared, so the marker is placed once.
            SendMinimapWarning(MinimapWarningType.Reinforcement, MissionHelper.GetUnitsCenter(actualReinforcement.units));
            actualReinforcement = null;
        }
    }

    internal override void OnSkipObjective()
    {
        // Skipping the first objective completes it through OnObjectiveCompleted, which also picks
        // the next step. It then hides the active obj1 enemy groups and disables every Convoy or
        // obj1 location.
        if (firstObjective != null)
        {
            OnObjectiveCompleted(firstObjective);
            foreach (var item in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
            {
                //enemy vehicles in default enemy groups
                if (item.GetActiveUnitCount() <= 0) continue;
                if (item.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy) continue;

                if (item.name.Contains("obj1"))
                {
                    item.ShowUnitGroup(false);
                }
            }
            foreach (var item in MonoBehaviourSingleton<GameLogic>.instance.locations.Keys)
            {
                if (item.Contains("Convoy"))
                {
                    DisableLocation(item);
                }
                else if (item.Contains("obj1"))
                {
                    DisableLocation(item);
                }
            }
        }
        else if (secondObjective != null)
        {
            // Skipping the second objective wipes every group whose name contains
            // obj2_townDefense, whatever its alignment or number of active units.
            MissionHelper.WipeUnitGroups(MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values.Where(u => u.name.Contains("obj2_townDefense")).ToList());
        }
    }
}
