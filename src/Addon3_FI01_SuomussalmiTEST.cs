/*
 * Runs a scripted test of a mission by reacting to server callbacks. At start it switches on a set
 * of trigger locations. It then moves the player's core group and reinforcement groups between
 * those locations as objectives are created and units arrive. Each reinforcement group's unit list
 * is stored when the group is received, and later handlers reuse those lists to move, unhitch or
 * load units into trenches and a tank wreck. Delayed calls move the repaired tank back after an
 * enemy group is wiped out, and launch an air strike after heavy bombers arrive.
 */
using System.Collections.Generic;
using UnityEngine;


public class Addon3_FI01_SuomussalmiTEST : MissionTest
{
    /// <summary>
    /// Incremented once every 20 server frames by OnServerUpdate.
    /// </summary>
    private ulong testTimerSec;
    
    /// <summary>
    /// Each reinforcement list is replaced by the group's own unit list when that group is received
    /// in OnUnitGroupReceivedForPlayer.
    /// </summary>
    private List<ServerUnit> reinf1Units;
    private List<ServerUnit> reinf2Units;
    private List<ServerUnit> reinf3Units;
    /// <summary>
    /// Units of the core group, which are attack-moved along the test route by the objective and
    /// location handlers.
    /// </summary>
    private List<ServerUnit> startingUnits;
    /// <summary>
    /// Infantry taken from the second reinforcement group and loaded into the tank wreck when the
    /// northern enemy group is wiped out; objective 4 moves them again.
    /// </summary>
    private List<ServerUnit> tankInfantryUnits;

    /// <summary>
    /// The only prototype in the grenade target list set up for objective 4.
    /// </summary>
    public UnitPrototype suT26;

    // constructor for the class 
    public Addon3_FI01_SuomussalmiTEST()
    {
    }

    /// <summary>
    /// Each location switched on here fires OnUnitEnteredLocation, and the handler switches it off
    /// once its condition is met, so each test step runs a single time.
    /// </summary>
    protected override void OnServerStart()
    {
        this.reinf1Units = new List<ServerUnit>();
        this.reinf2Units = new List<ServerUnit>();
        this.startingUnits = new List<ServerUnit>();

        // These are the units that objectives 1 and 2 and the first two test locations send
        // forward.
        this.startingUnits = GetUnitGroup("G_player1_Core").units;
        
        // initial activation of testlocations
        GetLocation("L_testmap_1").activeLocation = true;
        GetLocation("L_testmap_2").activeLocation = true;
        GetLocation("L_testmap_def_1").activeLocation = true;
        GetLocation("L_testmap_def_reinf2").activeLocation = true;
        GetLocation("L_testmap_airstrike").activeLocation = true;
        GetLocation("L_testmap_def_2").activeLocation = true;

    }

    protected override void OnServerUpdate()
    {
        
        // Only frames whose count divides by 20 get past this check; for example, frames 0, 20 and
        // 40 increment the timer, and frames 1 to 19 return early.
        if (GameLogic.instance.frameCount % 20 != 0) { return; }
        
        testTimerSec++;
    }


    internal override void OnObjectiveCreated(Objective obj)
    {
        // Objectives are told apart by the runtime type name of their logic object, so each string
        // below must match that class name exactly.
        string name = obj.objectiveLogic.GetType().ToString();

        if (name == "Addon3_FI01_Suomussalmi_Obj1")
        {
            this.AttackMoveToPoint(startingUnits, GetLocation("L_testmap_1").position, false, null, null, 0.0f);
        }
        if (name == "Addon3_FI01_Suomussalmi_Obj2")
        {
            this.AttackMoveToPoint(startingUnits, GetLocation("L_testmap_def_1").position, false, null, null, 0.0f);
        }
        
        if (name == "Addon3_FI01_Suomussalmi_Obj4")
        {
            this.MoveToPoint(tankInfantryUnits, GetLocation("L_testmap_def_1").position, false, null, null, 0.0f);
            // The counter rises before the range checks, so the first unit gets 1. Units 1–6 go to
            // Trench12, 7–13 to Trench11, 14–20 to Trench10, and 21 onward to Trench15. Only
            // player one infantry not already in a building is counted.
            int loadedInfantry = 0;
            foreach (ServerUnit item in GameLogic.instance.activeServerUnits)
            {
                if (item.GetUnitType() == UnitType.Infantry && !item.IsInBuilding() && item.state.player == PlayerId.One)
                {
                    loadedInfantry++;
                    if (loadedInfantry < 7)
                    {
                        this.LoadUnitIntoUnit(item, GetUnitByName("Trench12"), false);
                    }
                    if (loadedInfantry < 14 && loadedInfantry >= 7)
                    {
                        this.LoadUnitIntoUnit(item, GetUnitByName("Trench11"), false);
                    }
                    if (loadedInfantry < 21 && loadedInfantry >= 14)
                    {
                        this.LoadUnitIntoUnit(item, GetUnitByName("Trench10"), false);
                    }
                    if (loadedInfantry >= 21)
                    {
                        this.LoadUnitIntoUnit(item, GetUnitByName("Trench15"), false);
                    }
                }
            }
            // Grenade setup follows the trench loading, with suT26 as the single target prototype.
            AddGrenadiers(startingUnits);
            AddGrenadeTargetPrototype(new List<UnitPrototype> { suT26 });
        }
        
        if (name == "Addon3_FI01_Suomussalmi_Obj5")
        {
            // Each sniper is loaded only if its name lookup finds a unit, so absent snipers are
            // skipped; all of them go into the same church tower.
            if (GetUnitByName("FIN_sniper1") != null)
            {
                this.LoadUnitIntoUnit(GetUnitByName("FIN_sniper1"), GetUnitByName("Finn_Church_Tower01"), false);
            }
            if (GetUnitByName("FIN_sniper2") != null)
            {
                this.LoadUnitIntoUnit(GetUnitByName("FIN_sniper2"), GetUnitByName("Finn_Church_Tower01"), false);
            }
            if (GetUnitByName("FIN_sniper3") != null)
            {
                this.LoadUnitIntoUnit(GetUnitByName("FIN_sniper3"), GetUnitByName("Finn_Church_Tower01"), false);
            }
            if (GetUnitByName("FIN_sniper4") != null)
            {
                this.LoadUnitIntoUnit(GetUnitByName("FIN_sniper4"), GetUnitByName("Finn_Church_Tower01"), false);
            }
            
        }
        
    }
    
    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Units of other players never trigger any step below.
        if (unit.state.player != PlayerId.One) { return; }

        // The route runs from L_testmap_1 to L_testmap_2 and then to L_testmap_def_1. Each stop
        // switches itself off on first entry, so units arriving later do not reissue the order.
        if (locationName == "L_testmap_1")
        {
            GetLocation(locationName).activeLocation = false;
            this.AttackMoveToPoint(startingUnits, GetLocation("L_testmap_2").position, false, null, null, 0.0f);
            
            Debug.Log("L_testmap_1 **** IN");
        }

        if (locationName == "L_testmap_2")
        {
            GetLocation(locationName).activeLocation = false;
            // move the core forward again
            this.AttackMoveToPoint(startingUnits, GetLocation("L_testmap_def_1").position, false, null, null, 0.0f);
            
            Debug.Log("L_testmap_2 **** IN");
        }

        // This location stays active until the named vehicle itself arrives, and other player
        // units entering it are ignored. Its arrival unhitches the towed units of the second
        // reinforcement group.
        if (locationName == "L_testmap_def_2" && unit.name == "FIN_Latil 2")
        {
            this.UnHitchTowedUnits(reinf2Units, false);
            GetLocation(locationName).activeLocation = false;
            
            Debug.Log("L_testmap_def_2 **** IN");
        }

        if (locationName == "L_testmap_def_1" && unit.name == "FIN_Latil")
        {
            this.UnHitchTowedUnits(reinf1Units, false);
            GetLocation(locationName).activeLocation = false;
            
            Debug.Log("L_testmap_def_1 **** IN");
            
            // Every mortar and rifle unit is null-checked before loading, so absent ones are
            // skipped, and all of them go into Trench10.
            if (GetUnitByName("FIN_mortar1") != null)
            {
                this.LoadUnitIntoUnit(GetUnitByName("FIN_mortar1"), GetUnitByName("Trench10"), false);
            }
            if (GetUnitByName("FIN_mortar2") != null)
            {
                this.LoadUnitIntoUnit(GetUnitByName("FIN_mortar2"), GetUnitByName("Trench10"), false);
            }
            if (GetUnitByName("FIN_mortar3") != null)
            {
                this.LoadUnitIntoUnit(GetUnitByName("FIN_mortar3"), GetUnitByName("Trench10"), false);
            }
            if (GetUnitByName("FIN_rifle_early") != null)
            {
                this.LoadUnitIntoUnit(GetUnitByName("FIN_rifle_early"), GetUnitByName("Trench10"), false);
            }
            if (GetUnitByName("FIN_rifle_early (1)") != null)
            {
                this.LoadUnitIntoUnit(GetUnitByName("FIN_rifle_early (1)"), GetUnitByName("Trench10"), false);
            }
            if (GetUnitByName("FIN_rifle_early (2)") != null)
            {
                this.LoadUnitIntoUnit(GetUnitByName("FIN_rifle_early (2)"), GetUnitByName("Trench10"), false);
            }
        }

        // The checks below read the unit's group name, so units without a group stop here.
        if (unit.unitGroup == null) { return; }

        if (locationName == "L_testmap_def_reinf2" &&
            unit.unitGroup.name == "G_player_reinf_2")
        {
            Debug.Log("L_testmap_def_reinf2 **** IN");
            // If the wreck still exists and is alive, the group detours to the repair location
            // first; otherwise it heads straight to L_testmap_def_2.
            if (GetUnitByName("SU_T-26_wreck_1") != null && !GetUnitByName("SU_T-26_wreck_1").isDead)
            {
                // repair tank first
                Debug.Log("MOVETOPOINT L_testmap_def_2 -------------");
                this.MoveToPoint(reinf2Units, GetLocation("L_obj_3_north_repair").position, false, null, null, 0.0f);
            }
            else
                this.MoveToPoint(reinf2Units, GetLocation("L_testmap_def_2").position, false, null, null, 0.0f);
                
            // Switching this off after the first group unit arrives means the move order is given
            // once, not once per unit.
            GetLocation(locationName).activeLocation = false;
        }

        
    }

    internal override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        // Runs only when this specific enemy group is wiped out while the wreck still exists and
        // is alive.
        if (wipedGroup.name == "G_p2_reinf_north" && 
            GetUnitByName("SU_T-26_wreck_1")!= null &&
            !GetUnitByName("SU_T-26_wreck_1").isDead)
        {
            // The extracted infantry is also kept in tankInfantryUnits, so objective 4 can move
            // the same units later.
            tankInfantryUnits = GetInfantryFromList(reinf2Units);
            
            this.LoadUnitsIntoUnit(tankInfantryUnits, GetUnitByName("SU_T-26_wreck_1"), false);
            
            // The delegate looks the wreck up by name again when it fires, not at the moment it is
            // created.
            Mission.TimeEvent.EndDelegate endFunction = (() =>
            {
                MoveToPoint(GetUnitByName("SU_T-26_wreck_1"), GetLocation("L_testmap_def_2").position, false, null);
            });
            
            this.DelayCall(11f, endFunction); // give tank 11s to repair - then order tank back into defenses
        }
    }

    internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
    {
        if (reinforcementGroup.name == "G_player1_Core")
        {
            // Receiving the core group makes the truck unload all its carried units in standing
            // stance.
            GetUnitByName("FIN_Latil_truck").crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
        }
        if (reinforcementGroup.name == "G_player_reinf_1")
        {
            // The stored list is what the L_testmap_def_1 handler later unhitches when the truck
            // arrives there.
            this.reinf1Units = reinforcementGroup.units;
            this.MoveToPoint(reinf1Units, GetLocation("L_testmap_def_1").position, false, null, null, 0.0f);
        }
        if (reinforcementGroup.name == "G_player_reinf_2")
        {
            // The stored list is reused for the detour decision, unhitching and tank infantry
            // extraction.
            this.reinf2Units = reinforcementGroup.units;
            this.MoveToPoint(reinf2Units, GetLocation("L_testmap_def_reinf2").position, false, null, null, 0.0f);
        }
        if (reinforcementGroup.name == "G_player_reinf_3")
        {
            this.reinf3Units = reinforcementGroup.units;
            this.MoveToPoint(reinf3Units, GetLocation("L_testmap_2").position, false, null, null, 0.0f);
        }
    }

    internal override void OnAirSupportRecievedForPlayer(AircraftType type, int reserve, int supply)
    {
        // Only heavy bombers trigger a strike, and other aircraft types are ignored; the strike on
        // L_testmap_airstrike follows after a 5 second delay.
        if (type == AircraftType.HeavyBomber)
        {
            Mission.TimeEvent.EndDelegate endFunction = (() =>
            {
                CallAirStrike(AircraftType.HeavyBomber, GetLocation("L_testmap_airstrike"));
            });

            this.DelayCall(5f, endFunction);
        }
    }
}
