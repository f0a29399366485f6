/*
 * Scripted autotest that plays the player's side of the AL01 mission by reacting to mission
 * callbacks. At server start it builds unit lists from named groups and caches map positions. Each
 * new objective records its number in currentObjective and issues move or attack-move orders, some
 * delayed. Reinforcements arriving during objectives 3 to 5 are merged into lists or sent along
 * one of three routes. Wiped bridge defenders trigger TNT laying and a delayed detonation, and
 * wiping three artillery-related groups stops the combined force. Every log line is prefixed with
 * testTimerSec, a counter advanced every 20 frames.
 */
using System.Collections.Generic;
using UnityEngine;

public class AL01Test : MissionTest
{
    /// <summary>
    /// Compared against each dying unit's prototype in OnUnitDied. It is not assigned anywhere in
    /// this class.
    /// </summary>
    public UnitPrototype br1Proto;
    /// <summary>
    /// Units of G_officer. They are also the first members of paraGroup1, so orders given to
    /// paraGroup1 reach them too.
    /// </summary>
    List<ServerUnit> officerParaGroup;
    /// <summary>
    /// Officers plus G_f1 to G_f4. During objective 3 the north squad's units are appended to it.
    /// </summary>
    List<ServerUnit> paraGroup1;
    List<ServerUnit> paraGroup2;
    List<ServerUnit> northGroup;
    List<ServerUnit> southGroup;
    List<ServerUnit> unitedGroup;
    /// <summary>
    /// Stays 0 until the first recognised objective is created. OnUnitGroupReceivedForPlayer reads
    /// it to choose between the squad-merging branch (3) and the routing branch (4 or 5).
    /// </summary>
    int currentObjective;
    /// <summary>
    /// Counts wipes of G_artiSupport, G_arti1 and G_arti2. When it reaches 3 it is pushed to 4, so
    /// the stop order fires only once.
    /// </summary>
    int artiGroupsWiped;
    /// <summary>
    /// Latch so that only the first death of a br1Proto unit redirects the groups.
    /// </summary>
    bool br1Died;

    /// <summary>
    /// Advanced once every 20 logic frames. After 400 frames it reads 20, and logs treat that value
    /// as seconds.
    /// </summary>
    ulong testTimerSec = 0;
    /// <summary>
    /// These positions are resolved once in OnServerStart and reused by the objective 5 orders and
    /// the three path helpers.
    /// </summary>
    Vector3 preAttackVector3;
    Vector3 radarVector3;
    Vector3 hqVector3;
    Vector3 depotVector3;
    Vector3 upper0Vector3;
    Vector3 upper1Vector3;
    Vector3 upper2Vector3;
    Vector3 middle1Vector3;
    Vector3 middle2Vector3;
    Vector3 lower1Vector3;
    Vector3 lower2Vector3;

    protected override void OnServerStart() {

        // new List copies the group's unit list, so the AddRange calls below never modify the
        // group objects themselves.
        officerParaGroup = new List<ServerUnit>(GetUnitGroup("G_officer").units);
        //Ami 1. part 
        paraGroup1 = new List<ServerUnit>(officerParaGroup);
        // paraGroup1 started as a copy of the officer list, so the officer units appear in both
        // officerParaGroup and paraGroup1.
        paraGroup1.AddRange(GetUnitGroup("G_f1").units);
        paraGroup1.AddRange(GetUnitGroup("G_f2").units);
        paraGroup1.AddRange(GetUnitGroup("G_f3").units);
        paraGroup1.AddRange(GetUnitGroup("G_f4").units);

        //Ami 2. part 
        paraGroup2 = new List<ServerUnit>(GetUnitGroup("G_f5").units);
        paraGroup2.AddRange(GetUnitGroup("G_f6").units);

        //Ami kóbor found
        northGroup = new List<ServerUnit>(GetUnitGroup("G_northParaSquad").units);
        southGroup = new List<ServerUnit>(GetUnitGroup("G_southParaSquad").units);

        //Ami united
        unitedGroup = new List<ServerUnit>(paraGroup1);
        // unitedGroup is an independent copy taken at start. Units appended to paraGroup1 or
        // paraGroup2 later do not appear in it.
        unitedGroup.AddRange(paraGroup2);
        unitedGroup.AddRange(northGroup);
        unitedGroup.AddRange(southGroup);


        // Each location name is looked up once here, so every one of them must exist when the
        // server starts.
        preAttackVector3 = GetLocation("L_test_preAttack").position;
        radarVector3 = GetLocation("L_test_radar").position;
        hqVector3 = GetLocation("L_test_hq").position;
        depotVector3 = GetLocation("L_OBJ_depot").position;
        upper0Vector3 = GetLocation("L_test_upper0").position;
        upper1Vector3 = GetLocation("L_test_upper1").position;
        upper2Vector3 = GetLocation("L_test_upper2").position;
        middle1Vector3 = GetLocation("L_test_middle1").position;
        middle2Vector3 = GetLocation("L_test_middle2").position;
        lower1Vector3 = GetLocation("L_test_lower1").position;
        lower2Vector3 = GetLocation("L_test_lower2").position;
    }

    protected override void OnServerUpdate() {
        // With frameCount at 20, 40, 60 and so on the counter goes up by one.
        if(GameLogic.instance.frameCount % 20 == 0) {
            testTimerSec++;
        }
    }


    internal override void OnObjectiveCreated(Objective obj) {
        // Type.ToString returns the full type name, including any namespace. The string
        // comparisons below therefore match only classes named exactly AL01_Obj1 to AL01_Obj5.
        var type = obj.objectiveLogic.GetType();
        string type1 = type.ToString();

        //AL1 Obj 1.
        if(type1 == "AL01_Obj1") {
            currentObjective = 1;
            Debug.Log(testTimerSec + "s, AUTOTEST, obj-1 lett!-----------\n");

            // Only the first call omits the true flag, so the officers get a route through L_f1,
            // L_f2, L_f3, L_f5, L_f4 and L_f6 in that written order.
            MoveToPoint(officerParaGroup, GetLocation("L_f1").position);
            MoveToPoint(officerParaGroup, GetLocation("L_f2").position, true);
            MoveToPoint(officerParaGroup, GetLocation("L_f3").position, true);
            MoveToPoint(officerParaGroup, GetLocation("L_f5").position, true);
            MoveToPoint(officerParaGroup, GetLocation("L_f4").position, true);
            MoveToPoint(officerParaGroup, GetLocation("L_f6").position, true);

        }
        //AL1 Obj 2.
        else if(type1 == "AL01_Obj2") {

            currentObjective = 2;
            Debug.Log(testTimerSec + "s, AUTOTEST, obj-2 lett!-----------\n");

            //elindulnak, de majd elkanyarodnak
            DelayCall(3, delegate {
                // Both groups head for L_test_obj1a. OnUnitDied later redirects them to
                // L_test_obj1b once a br1Proto unit dies.
                AttackMoveToPoint(paraGroup1, GetLocation("L_test_obj1a").position);
                AttackMoveToPoint(paraGroup2, GetLocation("L_test_obj1a").position);
                Debug.Log(testTimerSec + "s, AUTOTEST, két group indult első hídhoz 3seccel obj2 után.\n");
            });


        }
        //AL1 Obj 3.
        else if(type1 == "AL01_Obj3") {
            currentObjective = 3;
            Debug.Log(testTimerSec + "s, AUTOTEST, obj-3 lett!-----------\n");

            DelayCall(1, delegate {
                // paraGroup1 takes the north route and paraGroup2 the south route. Each route ends
                // at the point where its lost squad is found, and OnUnitGroupReceivedForPlayer
                // then merges that squad in.
                AttackMoveToPoint(paraGroup1, GetLocation("L_test_obj2north").position);
                AttackMoveToPoint(paraGroup1, GetLocation("L_northSquadFound").position, true);

                AttackMoveToPoint(paraGroup2, GetLocation("L_test_obj2south").position);
                AttackMoveToPoint(paraGroup2, GetLocation("L_southSquadFound").position, true);

                Debug.Log(testTimerSec + "s, AUTOTEST, elveszett groupokhoz: " + testTimerSec + "sec\n");
            });



        }

        //AL1 Obj 4.
        else if(type1 == "AL01_Obj4") {
            currentObjective = 4;
            Debug.Log(testTimerSec + "s, AUTOTEST, obj-4 lett!-----------\n");

            //paradrop1
            CallAirStrike(AircraftType.ParatrooperPlane, GetLocation("L_test_paradrop1").position);

            DelayCall(15, delegate {
                // unitedGroup sweeps the artillery points from B3 down to B0. OnUnitGroupWipedOut
                // stops it after the three artillery-related groups are wiped.
                AttackMoveToPoint(unitedGroup, GetLocation("L_artiB3").position);
                AttackMoveToPoint(unitedGroup, GetLocation("L_artiB2").position, true);
                AttackMoveToPoint(unitedGroup, GetLocation("L_artiB1").position, true);
                AttackMoveToPoint(unitedGroup, GetLocation("L_artiB0").position, true);

                Debug.Log(testTimerSec + "s, AUTOTEST, ágyúkereső csapatok indulnak!\n");

                //paradrop2
                CallAirStrike(AircraftType.ParatrooperPlane, GetLocation("L_test_paradrop2").position);

            });


           

        }

        //AL1 Obj 5.
        else if(type1 == "AL01_Obj5") {
            currentObjective = 5;
            Debug.Log(testTimerSec + "s, AUTOTEST, obj-5 lett!-----------\n");

            DelayCall(2, delegate {
                // Objective 5 sends the combined force through the pre-attack point, then the
                // radar, then the HQ.
                AttackMoveToPoint(unitedGroup, preAttackVector3);
                AttackMoveToPoint(unitedGroup, radarVector3, true);
                AttackMoveToPoint(unitedGroup, hqVector3, true);

            });



        }
    }

    /// <summary>
    /// Each path helper waits 1 before ordering. The upper route's first leg, to upper0, is a plain
    /// MoveToPoint; the rest are attack-moves through upper1 and upper2, then the radar and the HQ.
    /// </summary>
    void UpperPath(UnitGroup actualGroup) {
        DelayCall(1, delegate {
            MoveToPoint(actualGroup.units, upper0Vector3);
            AttackMoveToPoint(actualGroup.units, upper1Vector3, true);
            AttackMoveToPoint(actualGroup.units, upper2Vector3, true);
            AttackMoveToPoint(actualGroup.units, radarVector3, true);
            AttackMoveToPoint(actualGroup.units, hqVector3, true);

            Debug.Log(testTimerSec + "s, AUTOTEST, " + actualGroup.name + " indult!\n");
        });
    }
    /// <summary>
    /// Goes through middle1 and middle2, then the HQ and finally the depot.
    /// </summary>
    void MiddlePath(UnitGroup actualGroup) {
        DelayCall(1, delegate {
            AttackMoveToPoint(actualGroup.units, middle1Vector3);
            AttackMoveToPoint(actualGroup.units, middle2Vector3, true);
            AttackMoveToPoint(actualGroup.units, hqVector3, true);
            AttackMoveToPoint(actualGroup.units, depotVector3, true);

            Debug.Log(testTimerSec + "s, AUTOTEST, " + actualGroup.name + " indult!\n");
        });
    }
    /// <summary>
    /// Goes through lower1 and lower2, then the depot before the HQ, the reverse of the middle
    /// route's ending.
    /// </summary>
    void LowerPath(UnitGroup actualGroup) {
        DelayCall(1, delegate {
            AttackMoveToPoint(actualGroup.units, lower1Vector3);
            AttackMoveToPoint(actualGroup.units, lower2Vector3, true);
            AttackMoveToPoint(actualGroup.units, depotVector3, true);
            AttackMoveToPoint(actualGroup.units, hqVector3, true);

            Debug.Log(testTimerSec + "s, AUTOTEST, " + actualGroup.name + "-nek move parancs kiadva!\n");
        });
    }

    /// <summary>
    /// Squads arriving in objective 3 are merged and sent to town. Groups arriving in objectives 4
    /// or 5 are logged and unloaded, then routed by name; a name missing from the three lists is
    /// unloaded but gets no route.
    /// </summary>
    internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinfGroup) {
        
        

        //obj3-hoz, hogy ne mozogjanak az elveszett group-ok
        if(currentObjective == 3) {
            // The whole enlarged paraGroup1, officers included, attack-moves to L_town straight
            // away.
            if(reinfGroup.name == "G_northParaSquad") {
                paraGroup1.AddRange(reinfGroup.units);
                AttackMoveToPoint(paraGroup1, GetLocation("L_town").position);
                Debug.Log(testTimerSec + "s, AUTOTEST, g1 városba indul: " + testTimerSec + "sec\n");
            }
            else if(reinfGroup.name == "G_southParaSquad") {
                paraGroup2.AddRange(reinfGroup.units);

                // The south squad waits 20. Then both the base stance and the current stance of
                // every unit in paraGroup2 are set to Standing before the group attack-moves to
                // town.
                DelayCall(20, delegate {
                    foreach(ServerUnit unit in paraGroup2) {
                        unit.state.baseStance = UnitState.Stance.Standing;
                        unit.state.stance = UnitState.Stance.Standing;
                    }
                    AttackMoveToPoint(paraGroup2, GetLocation("L_town").position);
                    Debug.Log(testTimerSec + "s, AUTOTEST, g2 városba indul: " + testTimerSec + "sec\n");

                });
            }
        }


        //obj4, 5 -höz
        if(currentObjective == 4 || currentObjective == 5) {

            Debug.Log(testTimerSec + "s, AUTOTEST, group p1 lett: " + reinfGroup.name + "\n");

            // Unloading is ordered right away, while the route orders come later because each path
            // helper waits 1 first.
            UnloadPassengers(reinfGroup.units, false);

            if(reinfGroup.name == "G_L_jeep1"
                || reinfGroup.name == "G_H_antiAir1"
                || reinfGroup.name == "G_L_jeep2"
                || reinfGroup.name == "G_L_12inf2"
                || reinfGroup.name == "G_H_sherman2") 
            {
                UpperPath(reinfGroup);
            }

            else if(reinfGroup.name == "G_H_halftrack1"
                || reinfGroup.name == "G_H_20inf1"
                || reinfGroup.name == "G_H_20inf2"
                || reinfGroup.name == "G_H_Hellcat2") 
            {
                MiddlePath(reinfGroup);
            }

            else if(reinfGroup.name == "G_H_sherman1"
                || reinfGroup.name == "G_L_12inf1"
                || reinfGroup.name == "G_L_12inf_south"
                || reinfGroup.name == "G_H_antiAir2"
                || reinfGroup.name == "G_H_halftrack2") 
            {
                LowerPath(reinfGroup);
            }
        }
    }

    /// <summary>
    /// Completion handler of the first bridge's LayTNT command: the unit that laid the charge
    /// retreats to L_test_obj1a.
    /// </summary>
    void RunBackFirst(ServerUnit executor, UnitCommand command) {

        RunBack(executor, GetLocation("L_test_obj1a"));
        
    }

    /// <summary>
    /// The same as RunBackFirst, but the retreat point is L_test_obj1b for the second bridge.
    /// </summary>
    void RunBackSecond(ServerUnit executor, UnitCommand command) {
        RunBack(executor, GetLocation("L_test_obj1b"));
    }

    void RunBack(ServerUnit executor, Location location) {
        // Stays null if no living Player1 TNT unit is found in the scan below.
        ServerUnit tntUnit = null;
        MoveToPoint(executor, location.position);

        // Takes the first living Player1 TNT unit in activeServerUnits order. This is not
        // necessarily the charge just laid by this executor.
        foreach(var unit in GameLogic.instance.activeServerUnits) {
            if(unit.state.player != PlayerId.Player1)
                continue;

            if(unit.prototype.type != UnitType.TNT)
                continue;

            if(!unit.IsAlive())
                continue;
            tntUnit = unit;
            break;
        }

        UnitCommand cmdDetonateTnt = new UnitCommand(UnitCommandType.DetonateTNT);
        // The TNT unit is chosen now, but the detonate command is issued 6 later, after the
        // executor has started retreating.
        DelayCall(6, delegate { AddTestCommand(tntUnit, cmdDetonateTnt, false); });
    }

    //hidegységek kiirtása
    internal override void OnUnitGroupWipedOut(UnitGroup unitGroup) {

        // After the first bridge's defenders are wiped, the first paraGroup1 unit carrying TNT
        // lays it at L_bridge1. The break limits this to one charge.
        if(unitGroup.name == "G_bridgeDef1") {
            Debug.Log(testTimerSec + "s, AUTOTEST, hid1 tiszta\n");


            //Lerakjuk a tünyót
            foreach(ServerUnit unit in paraGroup1) {
                if(unit.state.resources.tnt > 0) {

                    UnitCommand cmdLayTnt = new UnitCommand(UnitCommandType.LayTNT) { targetPoint = GetLocation("L_bridge1").position };
                    cmdLayTnt.CompletionDelegate += RunBackFirst;
                    AddTestCommand(unit, cmdLayTnt, false);
                    break;
                }
            }
    }

    else if(unitGroup.name == "G_bridgeDef2")  {
        Debug.Log(testTimerSec + "s, AUTOTEST, hid2 tiszta\n");

        // paraGroup1 moves off to L_f5, and the first paraGroup2 unit with TNT mines L_bridge2.
        AttackMoveToPoint(paraGroup1, GetLocation("L_f5").position);

        foreach(ServerUnit unit in paraGroup2) {
            if(unit.state.resources.tnt > 0)  {

                UnitCommand cmdLayTnt = new UnitCommand(UnitCommandType.LayTNT) { targetPoint = GetLocation("L_bridge2").position };
                cmdLayTnt.CompletionDelegate += RunBackSecond;
                AddTestCommand(unit, cmdLayTnt, false);
                break;

            }
        }
        }

        else if(unitGroup.name == "G_artiSupport") { 
            Debug.Log(testTimerSec + "s, AUTOTEST, wiped arti support\n");
            // This increment and the two below feed the single threshold check after the if-chain,
            // whatever order the three groups are wiped in.
            artiGroupsWiped++;
        }
        else if(unitGroup.name == "G_arti1") {
            Debug.Log(testTimerSec + "s, AUTOTEST, wiped arti1\n");
            artiGroupsWiped++;
        }
        else if(unitGroup.name == "G_arti2") {
            Debug.Log(testTimerSec + "s, AUTOTEST, wiped arti2\n");
            artiGroupsWiped++;
        }

        // For example, wiping G_arti2, then G_artiSupport, then G_arti1 reaches 3 and halts
        // unitedGroup. The counter then moves to 4, so no later wipe can equal 3 again.
        if(artiGroupsWiped == 3) {
            artiGroupsWiped++;
            StopUnits(unitedGroup, false);
            Debug.Log(testTimerSec + "s, AUTOTEST, ágyú csoport wiped, stop united\n");
        }

    }

    internal override void OnUnitDied(ServerUnit unit) {
        // Only the first death of a unit whose prototype is br1Proto counts. Both para groups are
        // then sent on to L_test_obj1b.
        if(!br1Died && unit.prototype == br1Proto) {
            
            br1Died = true;
            AttackMoveToPoint(paraGroup1, GetLocation("L_test_obj1b").position);
            AttackMoveToPoint(paraGroup2, GetLocation("L_test_obj1b").position);
        }
    }


    }
