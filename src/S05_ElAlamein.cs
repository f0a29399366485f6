/*
 * Runs a five-stage mission as a chain of ObjectiveLogic classes, each keeping an integer state
 * that its event handlers (server update, timers, unit deaths, location entries and chatter
 * endings) check and advance. Each stage caches the shared Addon4_AL02_Elalamein singleton in
 * OnStart and works through its unit groups and flags. A stage marks success and plays a chatter
 * line; only when a chatter ends in the right state does OnChatterEnded create the next stage and
 * destroy itself. Obj1 meters artillery barrages against twelve guns, Obj2 to Obj4 script a lure,
 * an advance and timed counter-attack waves, and Obj5 ends in ratings and victory.
 */
using System;
using Kite;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class Addon4_AL02_Elalamein_Obj1 : ObjectiveLogic
{

    Addon4_AL02_Elalamein m;
    /// <summary>
    /// Obj1 states: 1 waits for the granted barrage to be spent, 2 waits out the landing delay, 3
    /// plays the verdict chatter, 4 means every gun is destroyed, 5 means finished (next stage
    /// created or Defeat called).
    /// </summary>
    int stateObj1;
    /// <summary>
    /// Counts every gun death since the last reset, whatever killed it, and is cleared only when
    /// the barrageSent timer reads it.
    /// </summary>
    int artiKilledInOneBarrage;
    /// <summary>
    /// Counts barrages that killed no gun. It is never reset by later kills, so the third empty
    /// barrage leads to defeat even if kills happened in between.
    /// </summary>
    int warningState;
    int barrageNumberNow;
    /// <summary>
    /// Expected barrage supply: bumped with each grant, so any later difference from the player's
    /// live supply counts as a barrage being used.
    /// </summary>
    int barrageNumber;
    const int ArtiNum = 4;
    /// <summary>
    /// Twelve guns in total, four per battery; the objective succeeds when this reaches zero.
    /// </summary>
    int artiLeft = ArtiNum * 3;
    /// <summary>
    /// One flag per battery, indexed by battery number minus one, so each battery's guards flee at
    /// most once.
    /// </summary>
    readonly bool[] ranAway = new bool[3];

    // markers
    readonly Marker[] marker1 = new Marker[ArtiNum];
    readonly Marker[] marker2 = new Marker[ArtiNum];
    readonly Marker[] marker3 = new Marker[ArtiNum];

    // artillery auxiliary units so they can be destroyed anytime without actually testing naval artillery or arty group
    readonly ServerUnit[] arti1 = new ServerUnit[ArtiNum];
    readonly ServerUnit[] arti2 = new ServerUnit[ArtiNum];
    readonly ServerUnit[] arti3 = new ServerUnit[ArtiNum];


    public override void OnStart()
    {
        stateObj1 = 1;
        m = (Addon4_AL02_Elalamein)MonoBehaviourSingleton<Mission>.instance;

        // find all artis
        for (int i = 0; i < ArtiNum; i++)
        {
            // Gun names follow "arti{battery}-{n}", e.g. i = 0 looks up "arti1-1", "arti2-1" and
            // "arti3-1"; each marker is placed at that gun's position at start.
            arti1[i] = GetUnitByName("arti1-" + (i + 1));
            arti2[i] = GetUnitByName("arti2-" + (i + 1));
            arti3[i] = GetUnitByName("arti3-" + (i + 1));

            // add markers for the artillery units
            marker1[i] = objective.AddMarker(arti1[i].ServerPosition, MarkerType.Destroy, MarkerSize.Small);
            marker2[i] = objective.AddMarker(arti2[i].ServerPosition, MarkerType.Destroy, MarkerSize.Small);
            marker3[i] = objective.AddMarker(arti3[i].ServerPosition, MarkerType.Destroy, MarkerSize.Small);
        }

        // State 1 is set before this call, so the first grant is already being watched for use.
        AddExternalBarrageWithRandomSpeech();
    }

    public override void OnServerUpdate()
    {
        if (stateObj1 == 1)
        {
            // Only player slot 0 is polled; its supply is compared with the count this objective
            // expects.
            barrageNumberNow = MonoBehaviourSingleton<GameLogic>.instance.players[0].artilleryBarrageSupply;
            if (barrageNumberNow != barrageNumber)
            {
                barrageNumber = barrageNumberNow;
                // Leaving state 1 stops further polling until OnChatterEnded grants the next
                // barrage.
                stateObj1      = 2;
                // Six seconds after the supply changes, the kills are judged; kills landing after
                // that window count toward the next barrage.
                StartTimer("barrageSent", 6);
            }
        }
    }

    public override void OnTimerEnded(string timerString)
    {
        if (timerString == "barrageSent")
        {
            Debug.Log("<color=yellow>barrageSent timer ended.</color>\n");
            // barrage should land in 5 seconds more
            if (stateObj1 == 2)
            {
                stateObj1 = 3;

                // first speeches while random external barrage gaining
                if (artiKilledInOneBarrage > 0)
                {
                    // The chatter line depends on how many guns the last barrage killed, 1 to
                    // ArtiNum. More than ArtiNum kills in one window play the ArtiNum line and
                    // reset the count.
                    if (artiKilledInOneBarrage >= ArtiNum)
                        MissionChatter(Portrait.GB_Commander_desert, "a4al02commanderExtra01");
                    else if (artiKilledInOneBarrage == ArtiNum - 1)
                        MissionChatter(Portrait.GB_Commander_desert, "a4al02commanderExtra02");
                    else if (artiKilledInOneBarrage == ArtiNum - 2)
                        MissionChatter(Portrait.GB_Commander_desert, "a4al02commanderExtra03");
                    else if (artiKilledInOneBarrage == ArtiNum - 3)
                        MissionChatter(Portrait.GB_Commander_desert, "a4al02commanderExtra04");
                    // Reset so the next barrage's count starts from zero; warningState is not
                    // touched on a successful barrage.
                    artiKilledInOneBarrage = 0;
                }
                else
                {
                    // Each empty barrage advances one warning step and plays its line; after step
                    // 3 OnChatterEnded calls Defeat instead of granting another barrage.
                    if (warningState == 0)
                    {
                        warningState = 1;
                        MissionChatter(Portrait.GB_Commander_desert, "a4al02commanderExtra05");
                    }
                    else if (warningState == 1)
                    {
                        warningState = 2;
                        MissionChatter(Portrait.GB_Commander_desert, "a4al02commanderExtra06");
                    }
                    else if (warningState == 2)
                    {
                        warningState = 3;
                        MissionChatter(Portrait.GB_Commander_desert, "a4al02commanderExtra07");
                    }
                }

                // timer for barrages coming
                StartTimer("give_barrage", 3);
            }
        }
        else if (timerString == "give_barrage")
        {
        }
    }



    /// <summary>
    /// Takes a battery number 1 to 3. Switches both guard groups of that battery to Defender and
    /// attack-moves them to their run locations, e.g. i = 2 uses "G_guard2-1" with
    /// "L_guard21runHere" and "G_guard2-2" with "L_guard22runHere".
    /// </summary>
    void GuardsRunAway(int i)
    {
        if (!ranAway[i-1])
        {
            ranAway[i - 1] = true;
            var g1 = GetUnitGroup("G_guard" + i + "-1");
            var g2 = GetUnitGroup("G_guard" + i + "-2");
            g1.ChangeType(UnitGroup.UnitGroupType.Defender);
            g2.ChangeType(UnitGroup.UnitGroupType.Defender);
            AttackMoveToLocation(g1, "L_guard" + i + "1runHere");
            AttackMoveToLocation(g2, "L_guard" + i + "2runHere");
        }
    }

    public override void OnUnitDied(ServerUnit unit)
    {
        // artillery check and guard run away
        for (int i = 0; i<ArtiNum; i++)
        {
            // A unit matches at most one gun slot, so break stops after the first match and each
            // gun death lowers artiLeft once.
            if (unit == arti1[i])
            {
                GuardsRunAway(1);
                artiKilledInOneBarrage++;
                marker1[i].Destroy();
                artiLeft--;
                break;
            }
            else if (unit == arti2[i])
            {
                GuardsRunAway(2);
                artiKilledInOneBarrage++;
                marker2[i].Destroy();
                artiLeft--;
                break;
            }
            else if (unit == arti3[i])
            {
                GuardsRunAway(3);
                artiKilledInOneBarrage++;
                marker3[i].Destroy();
                artiLeft--;
                break;
            }
        }

        // Also runs for gun deaths; a death in any of a battery's three patrol groups makes that
        // battery's guards flee too.
        if (unit.unitGroup)
        {
            if (unit.unitGroup == m.groupTankPat1 || unit.unitGroup == m.groupInfPat11 || unit.unitGroup == m.groupInfPat12)
            {
                GuardsRunAway(1);
            }
            else if (unit.unitGroup == m.groupTankPat2 || unit.unitGroup == m.groupInfPat21 || unit.unitGroup == m.groupInfPat22)
            {
                GuardsRunAway(2);
            }
            else if (unit.unitGroup == m.groupTankPat3 || unit.unitGroup == m.groupInfPat31 || unit.unitGroup == m.groupInfPat32)
            {
                GuardsRunAway(3);
            }
        }

        // The state check stops this block from running twice; it can fire in states 1 to 3,
        // whenever the last gun dies.
        if (stateObj1 < 4 && artiLeft == 0)
        {
            // State 4 also means a later barrageSent timer (which needs state 2) and
            // OnChatterEnded's state 3 branch no longer apply.
            stateObj1 = 4;
            SetObjectiveSuccess();
            // remove dummy units
            RemoveUnit(GetUnitByName("DetectorDummy1"));
            RemoveUnit(GetUnitByName("DetectorDummy2"));
            RemoveUnit(GetUnitByName("DetectorDummy3"));

            // stop rigging anti-tank units
            m.refillTankFuel = false;
            // move defensive tanks to original patrol units and defend hills
            MoveUnitsToAnotherGroup(m.groupTankPat1, m.defTank1);
            MoveUnitsToAnotherGroup(m.groupTankPat2, m.defTank2);
            MoveUnitsToAnotherGroup(m.groupTankPat3, m.defTank3);

            // Tanks first join the defence groups, then those groups are sent to the three hill
            // stop locations.
            MoveToLocation(m.defTank1, GetLocation("L_tankStop1"));
            MoveToLocation(m.defTank2, GetLocation("L_tankStop2"));
            MoveToLocation(m.defTank3, GetLocation("L_tankStop3"));

            // When this chatter ends in state 4, OnChatterEnded creates the second objective.
            MissionChatter(Portrait.GB_Commander_desert, "a4al02commander03");
        }
    }

    public override void OnChatterEnded()
    {
        // State 3 is entered only after the barrageSent timer plays its verdict line, so this
        // branch reacts to that line ending.
        if (stateObj1 == 3)
        {
            if (warningState == 3)
            {
                stateObj1 = 5;
                Defeat();
            }
            else
            {
                stateObj1 = 1;
                // Back to state 1 with a new barrage granted; chatters ending in state 1 do
                // nothing, so the loop waits for the barrage to be spent.
                AddExternalBarrageWithRandomSpeech();
            }
        }
        else if (stateObj1 == 4)
        {
            stateObj1 = 5;
            // find objectives
            CreateObjective<Addon4_AL02_Elalamein_Obj2>("a4_al02_obj2", 0, 2);
            // The next objective is created before this one is destroyed.
            DestroyObjective();
        }
    }

    /// <summary>
    /// Grants Player1 one barrage, bumps the expected count to match, and plays one of three
    /// commander lines chosen by a server random value.
    /// </summary>
    void AddExternalBarrageWithRandomSpeech()
    {
        AddArtilleryBarrage(PlayerId.Player1, 1);
        barrageNumber++;
        // Only 0, 1 and 2 select a line; any other value plays nothing.
        int rand = Kite.ServerRandom.Range(0, 3);
        if (rand == 0)
            MissionChatter(Portrait.GB_Commander_desert, "a4al02commanderBarrage01");
        else if (rand == 1)
            MissionChatter(Portrait.GB_Commander_desert, "a4al02commanderBarrage02");
        else if (rand == 2)
            MissionChatter(Portrait.GB_Commander_desert, "a4al02commanderBarrage03");
    }
}


/// <summary>
/// Obj2 states: 1 waits for the HQ unit's death, 2 plays the success line, 3 plays the withdrawal
/// line, 4 has handed over to Obj3.
/// </summary>
public class Addon4_AL02_Elalamein_Obj2 : ObjectiveLogic
{

    Addon4_AL02_Elalamein m;
    int stateObj2;
    Marker markerObj2;


    public override void OnStart()
    {
        stateObj2 = 1;
        m = (Addon4_AL02_Elalamein)MonoBehaviourSingleton<Mission>.instance;
        // show buddies
        if (m.GetCurrentChallenge() == ChallengeType.First)
        {
            ShowUnitGroup("G_FolgoreChallenge", true);
        }

        // bypass folgore invulnerability
        foreach (var u in m.groupFolgore.units)
            u.state.isInvulnerable = false;

        // The HQ unit's death completes this objective, so it is made vulnerable here.
        m.hqUnit.state.isInvulnerable = false;

        // cause a false target for P3
        ShowUnitGroup(m.groupLuring, true);
        ShowUnitGroup(m.groupP3Luring, true);
        // Both lure groups start as Player3 and edge-walk in; arriving at their locations triggers
        // OnUnitEnteredLocation.
        MoveToLocation(m.groupLuring, GetLocation("L_lureComesIn"), MoveMode.EdgeWalk);
        MoveToLocation(m.groupP3Luring, GetLocation("L_P3lureComesIn"), MoveMode.EdgeWalk);
        MoveCameraToLocation("L_lureComesIn");

        // show mine fields
        ShowUnitGroup(m.groupMines, true);
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Checks owner and group so only a lure unit still held by Player3 triggers the handover.
        if (unit.state.player == PlayerId.Player3 && unit.unitGroup && unit.unitGroup == m.groupLuring)
        {
            if (locationName == "L_lureComesIn")
            {
                // Disabling the location makes the handover happen once, on the first lure unit to
                // arrive.
                DisableLocation("L_lureComesIn");

                // luring units are desired for players 1's and scanned by P3 BUT CANNOT BE ATTACKED, VERY WEIRD CODE
                SetPlayerForUnitGroup(m.groupLuring, PlayerId.Player1);

                // Sorts the handed-over units into control groups: armour to Tanks, everything
                // else to Infantry.
                foreach (var un in m.groupLuring.units)
                {
                    if (un.prototype.type == UnitType.Armor)
                        un.state.controlGroupID = ControlGroupID.Tanks;
                    else
                        un.state.controlGroupID = ControlGroupID.Infantry;
                }

                // WARNING HQ LOCATION MAY CHANGE
                markerObj2 = objective.AddMarker("L_HQ_obj2", MarkerType.Destroy, MarkerSize.Large);
            }
        }

        // The Player3 lure does not change owner; it waits five seconds after arriving and then
        // attacks.
        if (unit.state.player == PlayerId.Player3 && unit.unitGroup && unit.unitGroup == m.groupP3Luring)
        {
            if (locationName == "L_P3lureComesIn")
            {
                DisableLocation("L_P3lureComesIn");
                StartTimer("startP3attack", 5);
            }
        }
    }


    public override void OnTimerEnded(string timerString)
    {
        if (timerString == "startP3attack")
        {
            AttackMoveToLocation(m.groupP3Luring, "L_P3lureAttack");
        }
    }


    public override void OnUnitDied(ServerUnit unit)
    {
        // Only the first HQ death while in state 1 counts.
        if (stateObj2 == 1 && unit == m.hqUnit)
        {
            stateObj2 = 2;
            // The marker exists only if the lure arrived first; the HQ can die before that,
            // leaving it null.
            if (markerObj2 != null)
                markerObj2.Destroy();
            SetObjectiveSuccess();

            MissionChatter(Portrait.GB_Commander_desert, "a4al02commander03b");

            // show dummy unit group
            ShowUnitGroup(m.groupStrongPanzer, true);
            // The strong panzer group appears only after success and edge-walks to its
            // destination.
            MoveToLocation(m.groupStrongPanzer, GetLocation("L_obj2panzerDesti"), MoveMode.EdgeWalk);
        }
    }

    public override void OnChatterEnded()
    {
        // Runs when the success line ends: the Player3 lure turns Defender, withdraws, and another
        // line plays.
        if (stateObj2 == 2)
        {
            stateObj2 = 3;
            // give order to P3 luring to go back
            ChangeUnitGroupType(m.groupP3Luring, UnitGroup.UnitGroupType.Defender);
            MoveToLocation(m.groupP3Luring, GetLocation("L_lureWithdrawP3"));
            MissionChatter(Portrait.GB_Commander_desert, "a4al02commander04");
        }
        else if (stateObj2 == 3)
        {
            // The withdrawal line's end hands over to Obj3.
            stateObj2 = 4;
            // find objectives
            CreateObjective<Addon4_AL02_Elalamein_Obj3>("a4_al02_obj3", 0, 2);
            DestroyObjective();
        }
    }
}


/// <summary>
/// Obj3 states: 1 waits for a Player1 unit at "L_obj3", 2 to 4 play three commander lines in
/// sequence, 5 has handed over to Obj4.
/// </summary>
public class Addon4_AL02_Elalamein_Obj3 : ObjectiveLogic
{

    Addon4_AL02_Elalamein m;
    int stateObj3;
    Marker markerObj3;

    public override void OnStart()
    {
        stateObj3 = 1;
        m = (Addon4_AL02_Elalamein)MonoBehaviourSingleton<Mission>.instance;

        // show core troop here
        ShowUnitGroup(m.groupCore, true);

        // increase level cap here
        IncreaseLevelLimits();

        // Move marker for the advance; it is removed when a Player1 unit enters "L_obj3".
        markerObj3 = objective.AddMarker("L_obj3Mark", MarkerType.Move, MarkerSize.Large);
        // liberate P1 troops
        SetPlayerForUnitGroup(m.groupCore, PlayerId.Player1);
        // liberate buddies too
        if (m.GetCurrentChallenge() == ChallengeType.First)
        {
            ShowUnitGroup("G_FolgoreChallenge", true);
            ShowUnitGroup("G_GreenDevilChallenge", true);
        }



        // p3 then does attack routines
        AttackMoveOnPath(m.groupP3Patrol1, "P_p3patrol1", MoveMode.Patrol);
        AttackMoveOnPath(m.groupP3Patrol2, "P_p3patrol2", MoveMode.Patrol);
        AttackMoveOnPath(m.groupP3Patrol3, "P_p3patrol3", MoveMode.Patrol);

        // enable contraptions and units
        ShowUnitGroup(m.groupGEfront1, true);
        // Patrol orders are issued just above, before these groups are shown.
        ShowUnitGroup(m.groupGEfront2, true);
        ShowUnitGroup(m.groupP3AtRailway, true);
        ShowUnitGroup(m.groupP3Patrol1, true);
        ShowUnitGroup(m.groupP3Patrol2, true);
        ShowUnitGroup(m.groupP3Patrol3, true);

        // provide reconnaissance plane to show hill mission
        AddAirSupport(PlayerId.Player2, AircraftType.Recon, 1, 1);
        // Air support is granted to Player2 first, so the recon strike at the hill location has a
        // plane to use.
        CallAirStrike(AircraftType.Recon, "L_germanReconPlane", PlayerId.Player2);
    }
    
    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // new objective 3
        if (unit.state.player == PlayerId.Player1 && locationName == "L_obj3")
        {
            // Disabling the location makes success fire once, on the first Player1 unit to enter.
            DisableLocation("L_obj3");
            SetObjectiveSuccess();
            markerObj3.Destroy();

            stateObj3 = 2;
            // The first counter-attack group is revealed and sent here; Obj4 re-issues its order
            // with an arrival callback.
            ShowUnitGroup(m.counterAttack01Group, true);
            AttackMoveToPoint(m.counterAttack01Group, GetLocation("L_obj4StrongComeIn").position, MoveMode.EdgeWalk);
            MissionChatter(Portrait.GB_Commander_desert, "a4al02commander05pre", 3, 5);
        }
    }

    public override void OnChatterEnded()
    {
        // Each chatter ending advances one step, so the three lines play in order before Obj4 is
        // created.
        if (stateObj3 == 2)
        {
            stateObj3 = 3;
            MissionChatter(Portrait.GB_Commander_desert, "a4al02commander05", 0, 5);
        }
        else if (stateObj3 == 3)
        {
            stateObj3 = 4;
            MissionChatter(Portrait.GB_Commander_desert, "a4al02commander06", 0, 5);
        }
        else if (stateObj3 == 4)
        {
            stateObj3 = 5;
            // find objectives
            CreateObjective<Addon4_AL02_Elalamein_Obj4>("a4_al02_obj4", 0, 2);
            DestroyObjective();
        }
    }
}




/// <summary>
/// Obj4 sends four counter-attack groups one at a time; each next group appears ten seconds after
/// the previous one is wiped out, and wiping or routing the last one, the Str group, completes the
/// stage.
/// </summary>
public class Addon4_AL02_Elalamein_Obj4 : ObjectiveLogic
{

    Addon4_AL02_Elalamein m;
    int stateObj4;
    /// <summary>
    /// Per-group retarget counters: 0 means inactive (not arrived yet or wiped), a positive value
    /// counts update ticks since the last retarget.
    /// </summary>
    int coreTargetTimer01;
    int coreTargetTimer02;
    int coreTargetTimer03;
    int coreTargetTimerStr;
    /// <summary>
    /// Counter threshold. After a retarget the counter restarts at 1 and needs 29 more ticks of 20
    /// frames, so a group retargets about every 580 server frames.
    /// </summary>
    const int RefreshLimit = 30;

    /// <summary>
    /// Re-issues group 01's attack-move, this time with the arrival callback that starts its
    /// retarget counter.
    /// </summary>
    public override void OnStart()
    {
        stateObj4 = 1;

        m = (Addon4_AL02_Elalamein)MonoBehaviourSingleton<Mission>.instance;

        // make them coming to player
        AttackMoveToPoint(m.counterAttack01Group, GetLocation("L_obj4StrongComeIn").position, MoveMode.EdgeWalk, CounterAttacker01Arrived);

        // provide some planes as cheat
        AddAirSupport(PlayerId.Player1, AircraftType.Recon, 1, 1);
        AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 3, 3);
        MissionChatter(Portrait.GB_Commander_desert, "cmd_generic07");
    }

    public override void OnServerUpdate()
    {
        // Counters advance only on every 20th server frame and stop once the stage leaves state 1.
        if (stateObj4 == 1 && m.serverFrameCount % 20 == 0)
        {
            if (coreTargetTimer01 > 0)
            {
                coreTargetTimer01++;
                if (coreTargetTimer01 >= RefreshLimit)
                {
                    // Each retarget picks a Player1 core unit through MissionHelper and
                    // attack-moves the group to where that unit is now.
                    ServerUnit unit = MissionHelper.GetFixCoreUnit(PlayerId.Player1);
                    Debug.Log("<color=yellow>New target for CounterAttacker 01 group: " + unit.name + "</color>\n");
                    AttackMoveToPoint(m.counterAttack01Group, unit.ServerPosition);
                    // Restarts at 1, not 0, because 0 would mark the group inactive.
                    coreTargetTimer01 = 1;
                }
            }

            if (coreTargetTimer02 > 0)
            {
                coreTargetTimer02++;
                if (coreTargetTimer02 >= RefreshLimit)
                {
                    ServerUnit unit = MissionHelper.GetFixCoreUnit(PlayerId.Player1);
                    Debug.Log("<color=yellow>New target for CounterAttacker 02 group: " + unit.name + "</color>\n");
                    AttackMoveToPoint(m.counterAttack02Group, unit.ServerPosition);
                    coreTargetTimer02 = 1;
                }
            }

            if (coreTargetTimer03 > 0)
            {
                coreTargetTimer03++;
                if (coreTargetTimer03 >= RefreshLimit)
                {
                    ServerUnit unit = MissionHelper.GetFixCoreUnit(PlayerId.Player1);
                    Debug.Log("<color=yellow>New target for CounterAttacker 03 group: " + unit.name + "</color>\n");
                    AttackMoveToPoint(m.counterAttack03Group, unit.ServerPosition);
                    coreTargetTimer03 = 1;
                }
            }

            if (coreTargetTimerStr > 0)
            {
                coreTargetTimerStr++;
                if (coreTargetTimerStr >= RefreshLimit)
                {
                    ServerUnit unit = MissionHelper.GetFixCoreUnit(PlayerId.Player1);
                    Debug.Log("<color=yellow>New target for CounterAttacker Str group: " + unit.name + "</color>\n");
                    AttackMoveToPoint(m.counterAttackStrGroup, unit.ServerPosition);
                    coreTargetTimerStr = 1;
                }
            }
        }
    }


    /// <summary>
    /// Setting the counter straight to RefreshLimit makes the next 20-frame tick push it past the
    /// limit, so the group retargets right after arriving.
    /// </summary>
    void CounterAttacker01Arrived(UnitGroup ug)
    {
        coreTargetTimer01 = RefreshLimit;
        // The number passed (1 to 4) matches the wave that has arrived.
        UpdateObjectiveText("a4_al02_obj4counter", 1);
    }

    void CounterAttacker02Arrived(UnitGroup ug)
    {
        coreTargetTimer02 = RefreshLimit;
        UpdateObjectiveText("a4_al02_obj4counter", 2);
    }

    void CounterAttacker03Arrived(UnitGroup ug)
    {
        coreTargetTimer03 = RefreshLimit;
        UpdateObjectiveText("a4_al02_obj4counter", 3);
    }
    void CounterAttackerStrArrived(UnitGroup ug)
    {
        coreTargetTimerStr = RefreshLimit;
        UpdateObjectiveText("a4_al02_obj4counter", 4);
    }

    public override void OnTimerEnded(string timerString)
    {
        // Each timer reveals the next group and sends it to its entry point with its own arrival
        // callback.
        if (timerString == "timer02group")
        {
            ShowUnitGroup(m.counterAttack02Group, true);
            AttackMoveToPoint(m.counterAttack02Group, GetLocation("L_obj4comeInFor02").position, MoveMode.EdgeWalk, CounterAttacker02Arrived);
        }
        else if (timerString == "timer03group")
        {
            ShowUnitGroup(m.counterAttack03Group, true);
            AttackMoveToPoint(m.counterAttack03Group, GetLocation("L_obj4comeInFor03").position, MoveMode.EdgeWalk, CounterAttacker03Arrived);
        }
        else if (timerString == "timerSTRgroup")
        {
            ShowUnitGroup(m.counterAttackStrGroup, true);
            AttackMoveToPoint(m.counterAttackStrGroup, GetLocation("L_obj4StrongComeIn").position, MoveMode.EdgeWalk, CounterAttackerStrArrived);
        }
    }


    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        if (stateObj4 == 1)
        {
            // Zeroing the wiped group's counter stops retargeting it, then air support is granted
            // and the next wave is timed for ten seconds later.
            if (wipedGroup == m.counterAttack01Group)
            {
                coreTargetTimer01 = 0;
                Debug.Log("<color=yellow>A 01 group wiped! Next comes.</color>\n");
                AddAirSupport(PlayerId.Player1, AircraftType.Recon, 1, 1);
                AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 3, 3);
                MissionChatter(Portrait.GB_Commander_desert, "cmd_generic07");
                StartTimer("timer02group", 10);
            }
            else if (wipedGroup == m.counterAttack02Group)
            {
                coreTargetTimer02 = 0;
                Debug.Log("<color=yellow>A 02 group wiped! Next comes.</color>\n");
                AddAirSupport(PlayerId.Player1, AircraftType.Recon, 1, 1);
                AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 3, 3);
                MissionChatter(Portrait.GB_Commander_desert, "cmd_generic07");
                StartTimer("timer03group", 10);
            }
            else if (wipedGroup == m.counterAttack03Group)
            {
                coreTargetTimer03 = 0;
                Debug.Log("<color=yellow>A 03 group wiped! Next comes.</color>\n");
                // Before the final Str wave the air grant is larger than for the earlier waves.
                AddAirSupport(PlayerId.Player1, AircraftType.Recon, 2, 2);
                AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 4, 4);
                MissionChatter(Portrait.GB_Commander_desert, "cmd_generic07");
                StartTimer("timerSTRgroup", 10);
            }
            else if (wipedGroup == m.counterAttackStrGroup)
            {
                // objective complete
                stateObj4 = 2;
                // State 2 stops all retargeting and ignores any later wipe or retreat events.
                Debug.Log("<color=yellow>Str group wiped!</color>\n");

                if (coreTargetTimer01 > 0)
                    m.counterAttack01Group.courage = UnitGroup.CourageLevel.Normal;
                if (coreTargetTimer02 > 0)
                    m.counterAttack02Group.courage = UnitGroup.CourageLevel.Normal;
                if (coreTargetTimer03 > 0)
                    m.counterAttack03Group.courage = UnitGroup.CourageLevel.Normal;

                // As in the other stages, this chatter's end hands over to the next objective.
                SetObjectiveSuccess();
                MissionChatter(Portrait.GB_Commander_desert, "a4al02commander07");
            }
        }
    }


    // for resolving metagame
    public override void OnUnitGroupRetreated(UnitGroup retreatedGroup)
    {
        // A retreat of the Str group completes the stage as a wipe would.
        if (stateObj4 == 1 && retreatedGroup == m.counterAttackStrGroup)
        {
            stateObj4 = 2;
            Debug.Log("<color=yellow>Str group retreated!</color>\n");
            SetObjectiveSuccess();
            MissionChatter(Portrait.GB_Commander_desert, "a4al02commander07");
        }
    }
    public override void OnChatterEnded()
    {
        // Any chatter ending in state 2 creates Obj5.
        if (stateObj4 == 2)
        {
            stateObj4 = 3;
            // find objectives
            CreateObjective<Addon4_AL02_Elalamein_Obj5>("a4_al02_obj5", 0, 2);
            DestroyObjective();
        }
    }
}


/// <summary>
/// Obj5 states: 1 waits for the mission's obj5GroupWiped flag, 2 waits for a Player1 unit inside
/// "L_obj5", 3 plays the closing line, 4 has triggered ratings and victory.
/// </summary>
public class Addon4_AL02_Elalamein_Obj5 : ObjectiveLogic
{
    Addon4_AL02_Elalamein m;
    int stateObj5;
    Marker markerObj5;
    /// <summary>
    /// Reinforcement group that starts under Player3 and is handed to Player1 on arrival.
    /// </summary>
    UnitGroup groupReinf;

    public override void OnStart()
    {
        stateObj5 = 1;
        m = (Addon4_AL02_Elalamein)MonoBehaviourSingleton<Mission>.instance;
        // marker for field ambush
        markerObj5 = objective.AddMarker("L_markObj5", MarkerType.Destroy, MarkerSize.Large);


        // provide some planes as cheat
        AddAirSupport(PlayerId.Player1, AircraftType.Recon, 2, 2);
        AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 2);
        MissionChatter(Portrait.GB_Commander_desert, "cmd_generic07");
        
        // send reinforcement
        groupReinf = GetUnitGroup("G_reinf");
        MoveToLocation(groupReinf, GetLocation("L_reinfIn"));
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Any Player3 unit reaching "L_reinfIn" triggers the handover, not only members of the
        // reinforcement group.
        if (unit.state.player == PlayerId.Player3 && locationName == "L_reinfIn")
        {
            DisableLocation("L_reinfIn");
            // Disabling the location makes the handover and its chatter happen once.
            SetPlayerForUnitGroup(groupReinf, PlayerId.Player1);
            MissionChatter(Portrait.SU_Commander, "cmd_reinf");
        }
    }

    public override void OnServerUpdate()
    {
        // Both checks run only on every 20th server frame.
        if (m.serverFrameCount % 20 == 0)
        {
            // The flag is kept on the mission object; this stage only reads it.
            if (stateObj5 == 1 && m.obj5GroupWiped)
            {
                stateObj5 = 2;
                MissionChatter(Portrait.GB_Commander_desert, "a4al02commander08b", 5);
            }

            // No else here, so the move to state 2 and the area check can both happen in the same
            // tick.
            if (stateObj5 == 2)
            {
                // Succeeds as soon as at least one Player1 unit counts inside "L_obj5".
                if (GetPlayerUnitCount(PlayerId.Player1, "L_obj5") > 0)
                {
                    stateObj5 = 3;
                    markerObj5.Destroy();
                    SetObjectiveSuccess();

                    MissionChatter(Portrait.GB_Commander_desert, "a4al02commander09", 6, 6);
                }
            }
        }
    }

    public override void OnChatterEnded()
    {
        if (stateObj5 == 3)
        {
            stateObj5 = 4;
            // The closing line's end finishes the mission through MissionHelper; state 4 stops
            // this from running again.
            MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
        }
    }
}
