/*
 * Scripts the desert raid mission. It sets teams and nations, hides reserve and prisoner groups,
 * and runs a tick every 20 server frames. The tick refuels patrol vehicles, drives the intro
 * camera, heals Player1 infantry at the oasis and switches phases. The intro advances through
 * startState: a mine death starts the patrols and a five-second unload timer, the unload timer
 * starts a three-second chatter timer, and the end of that chatter creates objective 1. The
 * objective classes write the completion flags and pointer fields. The tick consumes obj2Completed
 * and obj6Completed to delete finished objectives and start the next phase.
 */
using UnityEngine;

public class B03_DesertRaid : Mission
{
    //pub
    public UnitPrototype airplane1Proto;
    public UnitPrototype airplane2Proto;
    public UnitPrototype airplane3Proto;
    public UnitPrototype barrelStack1Proto;
    public UnitPrototype barrelStack2Proto;
    public UnitPrototype ammoProto;
    public UnitPrototype heavyTankProto;
    public Unit[] navalTurrets;

    /// <summary>
    /// These values are passed as targets to the objective texts. Each counting objective also
    /// compares against its own literal equal to one of them, so the constant and the literal must
    /// change together.
    /// </summary>
    public const int MaxAirplanes = 3; //max number of planes to destroy on airf 1
    public const int MaxFuel = 14;     //max number o fuel barrels to destroy on airf 1
    public const int MaxAmmo = 3;      //max number of ammo trucks on airf 1
    public const int MoreAirplanes = 7; //max number of planes to destroy on airf 2
    public const int MoreFuel = 13;     //max number o fuel barrels to destroy on airf 2
    public const int MoreAmmo = 4;      //max number of ammo trucks on airf 2
    public const int MoreHeavyTank = 2;      //max number of heavy tanks to destroy

    //pri
    internal ulong serverFrameCount;
    /// <summary>
    /// Set by objective 1 when the oasis defenders are wiped out. It enables oasis healing once the
    /// intro has ended.
    /// </summary>
    internal bool oasisActive;
    /// <summary>
    /// Written by the objective classes. The tick clears obj2Completed and obj6Completed as it
    /// consumes them.
    /// </summary>
    internal bool obj2Completed;
    internal bool obj3Completed;
    internal bool obj4Completed;
    internal bool obj5Completed;
    internal bool obj6Completed;
    internal bool obj7Completed;
    internal bool obj8Completed;
    internal bool obj9Completed;
    internal bool obj10Completed;
    internal UnitGroup coreGroup;
    internal UnitGroup oasisDefGroup;
    internal UnitGroup uberGroup;
    internal UnitGroup uberArtiGroup;
    internal UnitGroup surroundGroup1;
    internal UnitGroup surroundGroup2;
    internal UnitGroup surroundGroup3;
    internal UnitGroup detectAtRadioGroup;
    /// <summary>
    /// Filled by objective 1 and deleted by the tick when obj2Completed is seen.
    /// </summary>
    internal Objective pointerObj2;
    internal Objective pointerObj3;
    internal Objective pointerObj4;
    internal Objective pointerObj5;

    //pri
    private ServerUnit bedford;
    /// <summary>
    /// Created in StartPhase3Stuff and deleted by the tick when obj6Completed is seen.
    /// </summary>
    private Objective pointerObj6;
    private Objective pointerObj7;
    private Objective pointerObj8;
    private Objective pointerObj9;
    private Objective pointerObj10;
    private ServerUnit hTank1;
    private ServerUnit hTank2;
    private UnitGroup groupBuddies;
    private Location oasisLoc;
    private ulong missionTimerSec;
    /// <summary>
    /// Set to 1 during the intro cutscene, 2 when the first chatter starts, and 3 after that
    /// chatter ends and objective 1 exists.
    /// </summary>
    private int startState;
    private ServerUnit vehiclePatA;
    private ServerUnit vehiclePatB;
    /// <summary>
    /// Filled in OnStart for indices 0 to 3. Objective 2 sends these airfield 1 groups on patrol.
    /// </summary>
    internal readonly UnitGroup[] airf1PatGroup = new UnitGroup[4];
    internal readonly ServerUnit[] attackGroundCannon = new ServerUnit[4];

    private readonly UnitGroup[] airf2PatGroup = new UnitGroup[4];
    private readonly UnitGroup[] fuelPatGroup = new UnitGroup[4];

    internal override void OnStart()
    {
        year = 1941;
        month = 1;
        startState = 1;

        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player4, TeamId.Team1);

        SetPlayerNation(PlayerId.Player1, Nation.Allied);
        SetPlayerNation(PlayerId.Player2, Nation.German);
        SetPlayerNation(PlayerId.Player3, Nation.Allied);
        SetPlayerNation(PlayerId.Player4, Nation.German);

        SetPlayerCountry(PlayerId.Player1, Country.GreatBritain);
        SetPlayerCountry(PlayerId.Player2, Country.Italy);
        SetPlayerCountry(PlayerId.Player3, Country.GreatBritain);
        SetPlayerCountry(PlayerId.Player4, Country.Italy);

        oasisLoc = GetLocation("L_oasis");
        bedford = GetUnitByName("Bedford_start");
        vehiclePatA = GetUnitByName("patVehicleA");
        vehiclePatB = GetUnitByName("patVehicleB");
        hTank1 = GetUnitByName("IT_HTank1");
        hTank2 = GetUnitByName("IT_HTank2");
        coreGroup = GetUnitGroup("G_player1_Core");
        oasisDefGroup = GetUnitGroup("G_IT_oasisDef");
        groupBuddies = GetUnitGroup("G_buddies");
        // These groups start hidden.
        ShowUnitGroup(groupBuddies, false);

        uberGroup = GetUnitGroup("G_UberGermanGruppe");
        ShowUnitGroup(uberGroup, false);
        uberArtiGroup = GetUnitGroup("G_uberArti");
        ShowUnitGroup(uberArtiGroup, false);
        surroundGroup1 = GetUnitGroup("G_IT_surrounders1");
        ShowUnitGroup(surroundGroup1, false);
        surroundGroup2 = GetUnitGroup("G_IT_surrounders2");
        ShowUnitGroup(surroundGroup2, false);
        surroundGroup3 = GetUnitGroup("G_IT_surrounders3");
        ShowUnitGroup(surroundGroup3, false);

        detectAtRadioGroup = GetUnitGroup("G_bigDetectAtRadio");
        ShowUnitGroup(detectAtRadioGroup, false);

        // Names are built as prefix plus index, so the scene needs, for example, G_airf1pat0
        // through G_airf1pat3.
        for(int i = 0; i < 4; ++i)
        {
            airf1PatGroup[i] = GetUnitGroup("G_airf1pat" + i);
        }
        for (int i = 0; i < 4; ++i)
        {
            airf2PatGroup[i] = GetUnitGroup("G_airf2pat" + i);
        }
        for (int i = 0; i < 4; ++i)
        {
            fuelPatGroup[i] = GetUnitGroup("G_fuel2pat" + i);
        }
        // Prisoner groups stay hidden until their guards die. The counts 12 and 9 must match the
        // loops in OnUnitGroupWipedOut.
        for (int i = 0; i < 12; ++i)
        {
            ShowUnitGroup("G_prisoners" + i, false);
        }
        for (int i = 0; i < 9; ++i)
        {
            ShowUnitGroup("G_prisonersB" + i, false);
        }
        for (int i = 0; i < 4; ++i)
        {
            attackGroundCannon[i] = GetUnitByName("attackGroundCannon_bm" + i);
        }

        ConfigureArtillerySupport(PlayerId.Player1, 9000, 1, navalTurrets);
        EnableCameraCutsceneMode();
        cutsceneCamera.areUnitsVisibleOutsideOfLevelLimits = true;
        cutsceneCamera.TeleportTo(GetLocation("L_entryExit").position, 110f, 0.2f);
    }

    protected override void OnServerUpdate()
    {
        // Frames 1 to 20 make one tick: the counter is zeroed on frame 20 and missionTimerSec
        // rises by one.
        serverFrameCount++;
        if (serverFrameCount % 20 == 0)
        {
            serverFrameCount = 0;
            missionTimerSec++;

            // Patrol vehicles are refilled on every tick. Heavy tanks are refilled only after
            // dropping below 0.9.
            if(vehiclePatA!=null)vehiclePatA.state.resources.fuel = 1f;
            if(vehiclePatB!=null)vehiclePatB.state.resources.fuel = 1f;
            if (hTank1!=null && hTank1.state.resources.fuel < 0.9) hTank1.state.resources.fuel = 1f;
            if (hTank2!=null && hTank2.state.resources.fuel < 0.9) hTank2.state.resources.fuel = 1f;

            // At second 1 the core group goes to Player3 and the truck drives off. Objective 1
            // later hands the group to Player1.
            if (missionTimerSec == 1)
            {
                SetPlayerForUnitGroup(coreGroup, PlayerId.Player3);
                MoveToLocation(bedford, "L_befordDest", MoveMode.EdgeWalk);
                
            }
            // Camera cues fire on exact seconds relative to the helper's title delay. For example,
            // with a delay of 10 the camera follows the truck at second 7 and turns at second 12.
            // Because of the else-if, healing never runs while startState is 1.
            if(startState == 1)
            {
                if(missionTimerSec == MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec - 3)
                {
                    cutsceneCamera.FollowUnit(bedford, 0.5f);
                }
                else if(missionTimerSec == MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 2)
                {
                    cutsceneCamera.TurnTo(0f, 10f);
                }
            }else if (oasisActive)
            {
                foreach (ServerUnit su in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
                {
                    if (su != null && su.state.player == PlayerId.Player1 && su.prototype.type == UnitType.Infantry && oasisLoc.IsInLocation(su))
                    {
                        // Per tick, hp below 0.2 gains 0.2 and suffering is cleared (0.15 becomes
                        // 0.35). Hp below 0.9 gains 0.1 (0.5 becomes 0.6). Anything higher is set
                        // to full.
                        if (su.state.hp < 0.2f) { su.state.hp+=0.2f; su.state.isSuffering = false; }
                        else if (su.state.hp < 0.9f) su.state.hp += 0.1f;
                        else su.state.hp = 1f;

                    }
                }
            }
            // The flag is cleared first so this block runs once. Then the first-phase objectives
            // are deleted and phase 3 starts.
            if (obj2Completed)
            {
                obj2Completed = false;
                DeleteObjective(pointerObj5);
                DeleteObjective(pointerObj4);
                DeleteObjective(pointerObj3);
                DeleteObjective(pointerObj2);
                StartPhase3Stuff();
            }

            // Same one-shot pattern for the second phase: objectives 6 to 10 are deleted and
            // objective 11 is created.
            if (obj6Completed)
            {
                obj6Completed = false;
                DeleteObjective(pointerObj10);
                DeleteObjective(pointerObj9);
                DeleteObjective(pointerObj8);
                DeleteObjective(pointerObj7);
                DeleteObjective(pointerObj6);
                CreateObjective<B03_DesertRaid_Obj11>("b3_obj11");
            }

        }

    }
    /// <summary>
    /// Enlarges the play area and creates objectives 6 to 10 with their targets. It then starts the
    /// airfield 2 and fuel patrols and sends each non-null heavy tank west with a callback.
    /// </summary>
    private void StartPhase3Stuff()
    {
        IncreaseLevelLimits();
        pointerObj6 = CreateObjective<B03_DesertRaid_Obj6>("b3_obj6");
        pointerObj7 = CreateObjective<B03_DesertRaid_Obj7>("b3_obj7", 0, 2);
        // Objectives 8 to 10 reuse the first-phase text keys with the larger targets.
        pointerObj8 = CreateObjective<B03_DesertRaid_Obj8>("b3_obj3", 0, MoreAirplanes);
        pointerObj9 = CreateObjective<B03_DesertRaid_Obj9>("b3_obj4", 0, MoreFuel);
        pointerObj10 = CreateObjective<B03_DesertRaid_Obj10>("b3_obj5", 0, MoreAmmo);

        for (int i = 0; i < 4; ++i)
        {
            AttackMoveOnPath(airf2PatGroup[i],"P_LoopPatrolAirf2", MoveMode.Patrol);
        }
        for (int i = 0; i < 4; ++i)
        {
            AttackMoveOnPath(fuelPatGroup[i], "P_LoopPatrolFuel2", MoveMode.Patrol);
        }

        if(hTank1!=null) AttackMoveOnPath(hTank1, "P_heavy1ToWest", MoveMode.Normal, H1ToEast);
        if (hTank2 != null) AttackMoveOnPath(hTank2, "P_heavy2ToWest", MoveMode.Normal, H2ToEast);
    }

    /// <summary>
    /// When a tank arrives, it waits 12 seconds and then takes the opposite path with the opposite
    /// callback. Tanks therefore alternate west and east while their field is non-null.
    /// </summary>
    private void H1ToEast(ServerUnit su, UnitCommand uc)
    {
        if (hTank1 != null) DelayCall(12f, ()=>AttackMoveOnPath(hTank1, "P_heavy1ToEast", MoveMode.Normal, H1ToWest));
    }

    private void H1ToWest(ServerUnit su, UnitCommand uc)
    {
        if (hTank1 != null) DelayCall(12f, () => AttackMoveOnPath(hTank1, "P_heavy1ToWest", MoveMode.Normal, H1ToEast));
    }

    private void H2ToEast(ServerUnit su, UnitCommand uc)
    {
        if (hTank2 != null) DelayCall(12f, () => AttackMoveOnPath(hTank2, "P_heavy2ToEast", MoveMode.Normal, H2ToWest));
    }

    private void H2ToWest(ServerUnit su, UnitCommand uc)
    {
        if (hTank2 != null) DelayCall(12f, () => AttackMoveOnPath(hTank2, "P_heavy2ToWest", MoveMode.Normal, H2ToEast));
    }

    internal override void OnUnitDied(ServerUnit unit)
    {
        // Any mine's death triggers this, and each such death calls StartTimer again.
        if (unit.prototype.type == UnitType.Mine)
        {
            AttackMoveOnPath(vehiclePatA, "P_LoopPatrolTanks", MoveMode.EdgeWalk);
            AttackMoveOnPath(vehiclePatB, "P_LoopPatrolTanks", MoveMode.EdgeWalk);
            StartTimer("unload_delay", 5);
        }
    }

    internal override void OnTimerEnded(string timerString)
    {
        // In the intro, the truck unloads, the camera zooms, and a 3-second timer leads to the
        // first chatter. Otherwise the core group is given to Player1.
        if (timerString == "unload_delay")
        {
            bedford.crewManager.UnloadAllUnit(null);
            if (startState == 1)
            {
                cutsceneCamera.ZoomTo(1f, 6f);
                StartTimer("obj1chat", 3);
            }
            else
            {
                SetPlayerForUnitGroup(coreGroup, PlayerId.Player1);
            }
            
        }
        else if(timerString == "obj1chat")
        {
            startState = 2;
            MissionChatter(Portrait.GB_LRDG_Officer, "b3_brit_sgt01", 0f, 4f, MissionVoiceMode.Normal);
        }

    }

    internal override void OnChatterEnded()
    {
        // Only the chatter started by obj1chat advances the intro. Later chatters find startState
        // 3 and are ignored here.
        if(startState == 2)
        {
            startState = 3;
            DisableCameraCutsceneMode();
            CreateObjective<B03_DesertRaid_Obj1>("b3_obj1");
        }
    }

    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Each line plays once, because its location is disabled on Player1's first entry.
        if(unit.state.player == PlayerId.Player1)
        {
            if(locationName == "L_trashTalk01")
            {
                DisableLocation(locationName);
                MissionChatter(Portrait.GB_LRDG_Officer, "soldierRandom03", 0f, 2f, MissionVoiceMode.Normal);
            }
            else if (locationName == "L_trashTalk02")
            {
                DisableLocation(locationName);
                MissionChatter(Portrait.GB_LRDG_Officer, "soldierRandom08", 0f, 2f, MissionVoiceMode.Normal);
            }
            else if (locationName == "L_trashTalk03")
            {
                DisableLocation(locationName);
                MissionChatter(Portrait.GB_LRDG_Officer, "soldierRandom01", 0f, 2f, MissionVoiceMode.Normal);
            }
            else if (locationName == "L_trashTalk04")
            {
                DisableLocation(locationName);
                MissionChatter(Portrait.GB_LRDG_Officer, "soldierRandom11", 0f, 2f, MissionVoiceMode.Normal);
            }
            else if (locationName == "L_trashTalk05")
            {
                DisableLocation(locationName);
                MissionChatter(Portrait.GB_LRDG_Officer, "soldierRandom02", 0f, 2f, MissionVoiceMode.Normal);
            }
            else if (locationName == "L_trashTalk06")
            {
                DisableLocation(locationName);
                MissionChatter(Portrait.GB_LRDG_Officer, "soldierRandom06", 0f, 2f, MissionVoiceMode.Normal);
            }
            else if (locationName == "L_trashTalk07")
            {
                DisableLocation(locationName);
                MissionChatter(Portrait.GB_LRDG_Officer, "soldierRandom07", 0f, 2f, MissionVoiceMode.Normal);
            }
            else if (locationName == "L_trashTalk08")
            {
                DisableLocation(locationName);
                MissionChatter(Portrait.GB_LRDG_Officer, "soldierRandom04", 0f, 2f, MissionVoiceMode.Normal);
            }
            else if (locationName == "L_trashTalk09")
            {
                DisableLocation(locationName);
                MissionChatter(Portrait.GB_LRDG_Officer, "soldierRandom05", 0f, 2f, MissionVoiceMode.Normal);
            } else if (locationName == "L_crashSite")
            {
                DisableLocation(locationName);
                MissionChatter(Portrait.GB_LRDG_Officer, "a2_us01_sldB_02", 0f, 2f, MissionVoiceMode.Normal);
            }
        }
    }

    internal override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        // Indices double as delays for the staggered release of the prisoner groups.
        if(wipedGroup.name == "G_IT_prisonDef")
        {
            for (int i = 0; i < 12; ++i)
            {
                DelayedPrisonerFreeing1(i);
            }
        }else if (wipedGroup.name == "G_IT_prisonDefVill")
        {
            for (int i = 0; i < 9; ++i)
            {
                DelayedPrisonerFreeing2(i);
            }
        }
    }

    /// <summary>
    /// Index 0 is freed at once, and index n after n/2 seconds; for example, 5 is freed after 2.5
    /// s. The whole-number float formats without decimals, giving names like G_prisoners5.
    /// </summary>
    void DelayedPrisonerFreeing1(float delaySec)
    {
        if(delaySec < 1)
        {
            ShowUnitGroup("G_prisoners" + delaySec, true);
            AttackMoveToLocation("G_prisoners" + delaySec, "L_prisoners1linepos" + delaySec, MoveMode.Directional, ToPlayer1);
        }
        else
        {
            DelayCall(delaySec / 2, () =>
            {
                ShowUnitGroup("G_prisoners" + delaySec, true);
                AttackMoveToLocation("G_prisoners" + delaySec, "L_prisoners1linepos" + delaySec, MoveMode.Directional, ToPlayer1);
            });
        }
        
    }
    /// <summary>
    /// Same staggering for the village prisoners, using the B group names and the second line
    /// positions.
    /// </summary>
    void DelayedPrisonerFreeing2(float delaySecAndIndex)
    {
        if (delaySecAndIndex < 1)
        {
            ShowUnitGroup("G_prisonersB" + delaySecAndIndex, true);
            AttackMoveToLocation("G_prisonersB" + delaySecAndIndex, "L_prisoners2linepos" + delaySecAndIndex, MoveMode.Directional, ToPlayer1);
        }
        else
        {
            DelayCall(delaySecAndIndex / 2, () =>
            {
                ShowUnitGroup("G_prisonersB" + delaySecAndIndex, true);
                AttackMoveToLocation("G_prisonersB" + delaySecAndIndex, "L_prisoners2linepos" + delaySecAndIndex, MoveMode.Directional, ToPlayer1);
            });
        }
    }

    /// <summary>
    /// Runs when a freed group reaches its position: the group is given to Player1 and merged into
    /// the core group.
    /// </summary>
    private void ToPlayer1(UnitGroup ug)
    {
        SetPlayerForUnitGroup(ug, PlayerId.Player1);
        MoveUnitsToAnotherGroup(ug, coreGroup);
    }
}
