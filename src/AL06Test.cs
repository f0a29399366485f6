/*
 * Drives an automated run of one mission by reacting to each objective as it is created and
 * issuing scripted unit orders for it. OnServerStart resolves every named unit, group and location
 * once, and the objective handler and the GoSouth callbacks reuse these references. Most orders go
 * out through DelayCall, so the delays and callbacks set their timing rather than the order of
 * statements. The spaceInTrench counters are shared across objectives and callbacks, so a unit
 * placed in a trench by one step reduces the places left for every later step.
 */
using System.Collections.Generic;
using UnityEngine;

public class AL06Test : MissionTest
{
    /// <summary>
    /// Unit types are matched against these by reference equality on unit.prototype, both when
    /// sorting the campfire group and when choosing gun crews in ArrivedSouth.
    /// </summary>
    public UnitPrototype rifleProto;
    public UnitPrototype smgProto;
    public UnitPrototype bazookaProto;
    UnitGroup reconGroup;
    UnitGroup campfireGroup;

    ServerUnit reconGuy;
    ServerUnit house;
    ServerUnit mgNest;
    ServerUnit atGun1;
    ServerUnit atGun2;
    ServerUnit atGun3;
    ServerUnit trench1A;
    ServerUnit trench1B;
    ServerUnit trench2;
    ServerUnit trench3;
    ServerUnit trench4;
    ServerUnit trench7;
    ServerUnit trench8;

    ServerUnit ht1;
    ServerUnit ht2;
    ServerUnit ht3;
    ServerUnit supplyTruck;

    Location reconAmLoc;
    Location bazookaCampLoc;


    /// <summary>
    /// Places still free per trench, counted down as units are loaded. A counter that reaches zero
    /// sends the next unit to the next trench in that step's order.
    /// </summary>
    int spaceInTrench1A = 12;
    int spaceInTrench1B = 11;
    int spaceInTrench2 = 10;
    int spaceInTrench3 = 10;
    int spaceInTrench4 = 10;
    int spaceInTrench7 = 10;
    int spaceInTrench8 = 10;

    bool wasUpdate;

    /// <summary>
    /// Looks up every unit, group and location by its scene name once. Later handlers use these
    /// fields directly, so they rely on this having run first.
    /// </summary>
    protected override void OnServerStart()
    {
        reconAmLoc = GetLocation("L_test_reconAM");
        bazookaCampLoc = GetLocation("L_test_bazooka");

        reconGroup = GetUnitGroup("G_recon_team");
        campfireGroup = GetUnitGroup("G_aroundCampfire");

        reconGuy = GetUnitByName("US_reconSoldier");
        house = GetUnitByName("observationpost");
        mgNest = GetUnitByName("US_MGnestAtStart");
        atGun1 = GetUnitByName("US_76mm_M5_1");
        atGun2 = GetUnitByName("US_76mm_M5_2");
        atGun3 = GetUnitByName("US_76mm_M5_3");
        ht1 = GetUnitByName("US_halftrack_1");
        ht2 = GetUnitByName("US_halftrack_2");
        ht3 = GetUnitByName("US_halftrack_3");
        supplyTruck = GetUnitByName("US_supplyTruck01");

        trench1A = GetUnitByName("Trench 1a");
        trench1B = GetUnitByName("Trench 1b");
        trench2 = GetUnitByName("Trench 2");
        trench3 = GetUnitByName("Trench 3");
        trench4 = GetUnitByName("Trench 4");
        trench7 = GetUnitByName("Trench 7");
        trench8 = GetUnitByName("Trench 8");
    }

    protected override void OnServerUpdate()
    {
        if (!wasUpdate)
        {
            wasUpdate = true;
        }
    }

    internal override void OnObjectiveCreated (Objective obj)
    {
        // Type.ToString gives the namespace-qualified name, so a case matches only when that full
        // name equals the string exactly.
        switch (obj.objectiveLogic.GetType().ToString())
        {
            case "AL06_Obj1":
                Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, obj-1 lett!-----------\n");

                reconGuy.state.behaviour = UnitState.Behaviour.Defensive;
                // Setting the behaviour before loading means the recon soldier is already
                // defensive once it is inside the house.
                LoadUnitIntoUnit(reconGuy, house);
                break;

            case "AL06_Obj2":
                Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, obj-2 lett!-----------\n");
                break;

            case "AL06_Obj3":
                Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, obj-3 lett!-----------\n");

                var tc = new UnitCommand(UnitCommandType.UnloadAllUnit);
                // The unload gets a target point, so the units leaving the house are sent toward
                // L_test_runBack instead of stopping at the building.
                tc.targetPoint = GetLocation("L_test_runBack").position;
                AddTestCommand(house, tc, false);
                break;

            case "AL06_Obj4":
                Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, obj-4 lett!-----------\n");

                // The third argument is passed through to the formation helper unchanged.
                AttackMoveToPointWithFormation(reconGroup.units, reconAmLoc, 1);
                reconGuy.state.behaviour = UnitState.Behaviour.Offensive;
                LoadUnitIntoUnit(reconGuy, mgNest);
                break;

            case "AL06_Obj5":
                Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, obj-5 lett!-----------\n");

                var tc2 = new UnitCommand(UnitCommandType.UnloadAllUnit);
                AddTestCommand(mgNest, tc2, false);

                // The one-second delay gives the nest time to unload before the group is ordered
                // away. GoSouth1 is handed to MoveToPoint as its callback and starts the chain
                // GoSouth1, GoSouth2, GoSouth3, ArrivedSouth, where each hop issues the next move.
                DelayCall(1f, delegate
                {
                    MoveToPoint(reconGroup.units, GetLocation("L_test_runForest").position, false, null, GoSouth1);
                });
                break;

            case "AL06_Obj6":
                Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, obj-6 lett!-----------\n");

                // The group is copied before the delay, so the delegate works on the membership
                // captured at this moment, not on the group's members one second later.
                List<ServerUnit> tempUnitList = new List<ServerUnit>(campfireGroup.units);

                DelayCall(1f, delegate
                {
                    foreach (ServerUnit cfgunit in tempUnitList)
                    {
                        if (cfgunit.prototype == bazookaProto)
                        {
                            // Bazooka units skip the trenches. Every other unit fills Trench 1b
                            // first, then Trench 1a, then goes to L_test_south3. With 11 places in
                            // 1b, the twelfth non-bazooka unit is the first to go into 1a.
                            MoveToPoint(cfgunit, bazookaCampLoc.position);
                        }
                        else
                        {
                            if (spaceInTrench1B > 0)
                            {
                                spaceInTrench1B--;
                                LoadUnitIntoUnit(cfgunit, trench1B);
                            }
                            else if (spaceInTrench1A > 0)
                            {
                                spaceInTrench1A--;
                                LoadUnitIntoUnit(cfgunit, trench1A);
                            }
                            else
                                MoveToPoint(cfgunit, GetLocation("L_test_south3").position);
                        }
                    }
                    // The list is reused as a one-element list, so each halftrack gets its own
                    // formation move to its own location.
                    tempUnitList.Clear();
                    tempUnitList.Add(ht1);
                    MoveToPointWithFormation(tempUnitList, GetLocation("L_test_ht1"), 6);

                    tempUnitList.Clear();
                    tempUnitList.Add(ht2);
                    MoveToPointWithFormation(tempUnitList, GetLocation("L_test_ht2"), 6);

                    tempUnitList.Clear();
                    tempUnitList.Add(ht3);
                    MoveToPointWithFormation(tempUnitList, GetLocation("L_test_ht3"), 6);
                });
                break;

            case "AL06_Obj7":
                Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, obj-7 lett! (3xtow)-----------\n");

                // The three tow requests pair each gun with one halftrack. The trench unload
                // reuses a single command object for both trenches.
                DelayCall(25f, delegate
                {
                    var commm = new UnitCommand(UnitCommandType.RequestTow);
                    commm.targetUnit = ht1;
                    AddTestCommand(atGun1, commm);

                    commm = new UnitCommand(UnitCommandType.RequestTow);
                    commm.targetUnit = ht2;
                    AddTestCommand(atGun2, commm);

                    commm = new UnitCommand(UnitCommandType.RequestTow);
                    commm.targetUnit = ht3;
                    AddTestCommand(atGun3, commm);

                    commm = new UnitCommand(UnitCommandType.UnloadAllUnit);
                    AddTestCommand(trench1A, commm);
                    AddTestCommand(trench1B, commm);
                });

                // Two seconds after the trenches are emptied, the freed campfire units and the
                // recon group attack-move to two separate points.
                DelayCall(27f, delegate
                {
                    AttackMoveToPoint(campfireGroup.units, GetLocation("L_test_campersObj7a").position);
                    AttackMoveToPoint(reconGroup.units, GetLocation("L_test_campersObj7b").position);
                });

                // The halftracks are ordered twenty seconds after the tow requests were issued.
                DelayCall(45f, delegate
                {
                    List<ServerUnit> atgslist = new List<ServerUnit>() { ht1, ht2, ht3 };
                    AttackMoveToPoint(atgslist, GetLocation("L_test_atGunsObj7").position);
                });

                DelayCall(55f, delegate
                {
                    MoveToPoint(supplyTruck, GetLocation("L_mainForce").position);
                });
                break;

            case "AL06_Obj8":
                Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, obj-8 lett!-----------\n");

                // Campfire, right-flank and recon units are merged into one list and fill Trench
                // 4, then 3, then 2. With the starting 10 places each, 25 defenders put 10 in 4,
                // 10 in 3 and 5 in 2. Any unit past the last free place gets no order here.
                DelayCall(2f, delegate
                {
                    List<ServerUnit> defenders = new List<ServerUnit>(campfireGroup.units);
                    defenders.AddRange(GetUnitGroup("G_rightInfantry").units);
                    defenders.AddRange(reconGroup.units);

                    foreach (ServerUnit militia in defenders)
                    {
                        if (spaceInTrench4 > 0)
                        {
                            spaceInTrench4--;
                            LoadUnitIntoUnit(militia, trench4);
                        }
                        else if (spaceInTrench3 > 0)
                        {
                            spaceInTrench3--;
                            LoadUnitIntoUnit(militia, trench3);
                        }
                        else if (spaceInTrench2 > 0)
                        {
                            spaceInTrench2--;
                            LoadUnitIntoUnit(militia, trench2);
                        }
                    }

                    MoveToPointWithFormation(GetUnitGroup("G_rightTanks").units, GetLocation("L_test_tanksObj8"), 6);
                });

                // All three halftracks are given the same UnTow command object.
                DelayCall(20f, delegate
                {
                    var ycm = new UnitCommand(UnitCommandType.UnTow);

                    AddTestCommand(ht1, ycm);
                    AddTestCommand(ht2, ycm);
                    AddTestCommand(ht3, ycm);
                });
                break;

            case "AL06_Obj9":
                Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, obj-9 lett!-----------\n");

                // Left-flank infantry fill Trench 8, then Trench 7. With the starting 10 places
                // each, units beyond the twentieth are left without orders.
                DelayCall(2f, delegate
                {
                    List<ServerUnit> defenders = new List<ServerUnit>(GetUnitGroup("G_leftInfantry").units);

                    foreach (ServerUnit militia in defenders)
                    {
                        if (spaceInTrench8 > 0)
                        {
                            spaceInTrench8--;
                            LoadUnitIntoUnit(militia, trench8);
                        }
                        else if (spaceInTrench7 > 0)
                        {
                            spaceInTrench7--;
                            LoadUnitIntoUnit(militia, trench7);
                        }
                    }
                });
                break;

            case "AL06_Obj10":
                Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, obj-10 lett!-----------\n");

                // Five trenches are emptied two seconds before the general attack order, so their
                // occupants are already out when that scan runs.
                DelayCall(2f, delegate
                {
                    var vfm = new UnitCommand(UnitCommandType.UnloadAllUnit);

                    AddTestCommand(trench2, vfm);
                    AddTestCommand(trench3, vfm);
                    AddTestCommand(trench4, vfm);
                    AddTestCommand(trench7, vfm);
                    AddTestCommand(trench8, vfm);
                });

                DelayCall(4f, delegate
                {
                    // The unit count is read once before the loop, and units are read by index, so
                    // the loop runs exactly that many times.
                    int uCount = GameLogic.instance.activeServerUnits.Count;
                    for (int i = 0; i < uCount; i++)
                    {
                        var unit = GameLogic.instance.activeServerUnits[i];
                        // Only live, undestroyed units whose state.player is 0 get the attack-move
                        // toward L_reserveBase.
                        if (unit.state.player == 0 && !unit.isDead && !unit.isDestroyed)
                        {
                            AttackMoveToPoint(unit, GetLocation("L_reserveBase").position);
                        }
                    }
                });

                // Three tactical bomber strikes on the same location, four seconds apart, starting
                // 26 seconds after the attack-move.
                DelayCall(30f, delegate
                {
                    CallAirStrike(AircraftType.TacBomber, GetLocation("L_reserveBase"));
                });

                DelayCall(34f, delegate
                {
                    CallAirStrike(AircraftType.TacBomber, GetLocation("L_reserveBase"));
                });

                DelayCall(38f, delegate
                {
                    CallAirStrike(AircraftType.TacBomber, GetLocation("L_reserveBase"));
                });
                break;
        }
    }

    /// <summary>
    /// First hop of the recon group's route south. It waits 29 seconds before moving and registers
    /// GoSouth2 as the callback for that move.
    /// </summary>
    void GoSouth1(UnitGroup ug)
    {
        DelayCall(29f, delegate
        {
            MoveToPoint(reconGroup.units, GetLocation("L_test_south1").position, false, null, GoSouth2);
        });
    }
    /// <summary>
    /// Second hop. It moves at once and chains GoSouth3.
    /// </summary>
    void GoSouth2(UnitGroup ug)
    {
        MoveToPoint(reconGroup.units, GetLocation("L_test_south2").position, false, null, GoSouth3);
    }
    /// <summary>
    /// Last hop. It chains ArrivedSouth, which assigns the group's units to guns and trenches.
    /// </summary>
    void GoSouth3(UnitGroup ug)
    {
        MoveToPoint(reconGroup.units, GetLocation("L_test_south3").position, false, null, ArrivedSouth);
    }
    /// <summary>
    /// Crews the three anti-tank guns from the recon group, taking at most two rifle or SMG units
    /// per gun and filling gun 1, then 2, then 3. The quotas are local, so they reset on every
    /// call. Riflemen beyond the sixth, and every other unit type, go into Trench 1a.
    /// </summary>
    void ArrivedSouth(UnitGroup ug)
    {
        int reqS1 = 2;
        int reqS2 = 2;
        int reqS3 = 2;

        // Iterates over a copy of the group, so the loop works on the membership as it stood at
        // arrival.
        List<ServerUnit> tempUnitList = new List<ServerUnit>(reconGroup.units);
        foreach (ServerUnit rifle in tempUnitList)
        {
            if (rifle.prototype == rifleProto || rifle.prototype == smgProto)
            {
                if (0 < reqS1)
                {
                    reqS1--;
                    LoadUnitIntoUnit(rifle, atGun1);
                    Debug.Log(GameLogic.instance.frameCount + "gun1-be loaded unit:" + rifle.name + "\n");
                }
                else if (0 < reqS2)
                {
                    reqS2--;
                    LoadUnitIntoUnit(rifle, atGun2);
                    Debug.Log(GameLogic.instance.frameCount + "gun2-be loaded unit:" + rifle.name + "\n");
                }
                else if (0 < reqS3)
                {
                    reqS3--;
                    LoadUnitIntoUnit(rifle, atGun3);
                    Debug.Log(GameLogic.instance.frameCount + "gun3-be loaded unit:" + rifle.name + "\n");
                }
                else
                {
                    Debug.Log(GameLogic.instance.frameCount + "smg/rifle unit, de nem kell már atgun-ba, megy a trench A-ba:" + rifle.name + "\n");
                    // Trench 1a is loaded here without checking its counter, but the decrement
                    // still lowers the places that the obj-6 branch reads from the same field.
                    spaceInTrench1A--;
                    LoadUnitIntoUnit(rifle, trench1A);
                }
            }
            else
            {
                Debug.Log(GameLogic.instance.frameCount + "NEM smg/rifle unit, megy a trench A-ba:" + rifle.name + "\n");
                spaceInTrench1A--;
                LoadUnitIntoUnit(rifle, trench1A);
            }
        }
    }
}
