/*
 * Scripted autotest that plays the Player1 side of a mission server-side, reacting to game events
 * and polling a small state machine. Objective creation and deletion, marker creation and
 * reinforcement arrival each drive part of the script. The objective hooks find the supply,
 * repair, carrier and matiProto units and send them to named locations, while OnServerUpdate fires
 * a fixed series of artillery strikes at ship targets. The integer obj2Progress is shared by the
 * update loop, the marker hook and many delayed callbacks, and each branch moves it to a new value
 * before its timers run so it cannot fire twice. The marker steps man one defensive line after
 * another, and each step unloads the buildings stored by the previous step, so they must run in
 * that order.
 */
using System.Collections.Generic;
using UnityEngine;

public class Addon1_AL02Test : MissionTest {
    /// <summary>
    /// Matched by reference against each unit's prototype: the first three pick out the objective 1
    /// vehicles, and matiProto picks out the units moved during objective 2.
    /// </summary>
    public UnitPrototype supplyProto;
    public UnitPrototype repairProto;
    public UnitPrototype carrierProto;
    public UnitPrototype matiProto;

    /// <summary>
    /// Filled by scans when objectives start. The objective 1 update step waits until supplyUnit
    /// and repairUnit are both set.
    /// </summary>
    ServerUnit repairUnit;
    ServerUnit supplyUnit;
    ServerUnit carrierUnit;
    /// <summary>
    /// The gun named AAobj1c, looked up when the carrier's move callback runs.
    /// </summary>
    ServerUnit boforsToTow;
    /// <summary>
    /// First and second matiProto units found by a scan. Both are reset to null before every marker
    /// rescan so the scan can assign them again; any further matiProto unit gets no orders.
    /// </summary>
    ServerUnit matiA;
    ServerUnit matiB;
    /// <summary>
    /// The three buildings of the line being manned. Each marker step after the first unloads these
    /// before overwriting them, so until its delayed rescan they still point at the previous line.
    /// </summary>
    ServerUnit targetBuilding1;
    ServerUnit targetBuilding2;
    ServerUnit targetBuilding3;

    /// <summary>
    /// Rebuilt at each marker step: Player1 infantry to split across the three buildings, and other
    /// movable Player1 units sent to the line's misc point.
    /// </summary>
    readonly List<ServerUnit> p1InfUnits = new List<ServerUnit>();
    readonly List<ServerUnit> p1MiscUnits = new List<ServerUnit>();

    /// <summary>
    /// Player 0's artillery supply, copied every server frame. Every strike step in OnServerUpdate
    /// runs only while it equals exactly 2.
    /// </summary>
    int artiNumberNow;
    /// <summary>
    /// Integer third of the infantry count for the current line. Any remainder goes to the third
    /// building.
    /// </summary>
    int thirdOfInfNum;
    /// <summary>
    /// 0 before any reinforcement, 1 after the line-2 group was handled, 2 after the line-3 group.
    /// Later arrivals only log.
    /// </summary>
    int reinfCounter;

    /// <summary>
    /// Reset to 0 at each multiple of 20, so the state checks run on every 20th server frame.
    /// </summary>
    ulong testServerFrameCount;
    Location rearInfantryLoc;

    /// <summary>
    /// -1 until objective 1 is created, 0 while waiting for usable supply and repair units, 1 once
    /// the vehicles have been sent out.
    /// </summary>
    int obj1Progress = -1;
    /// <summary>
    /// -1 until objective 2 starts and its 4 s delay ends. Values 4, 13 and 18 wait for
    /// OnMarkerCreated. No branch handles 23 or 24, so the script stops there.
    /// </summary>
    int obj2Progress = -1;

    /// <summary>
    /// Nothing is prepared at start; every unit lookup waits for the objective hooks.
    /// </summary>
    protected override void OnServerStart() {
    }

    /// <summary>
    /// Each obj2Progress branch bumps the value at once and schedules a strike. A second timer, a
    /// few seconds after the strike, sets the next waiting value. So the next strike cannot be
    /// scheduled until the previous one has fired and that later timer has run.
    /// </summary>
    protected override void OnServerUpdate() {
        artiNumberNow = GameLogic.instance.players[0].artillerySupply;

        testServerFrameCount++;
        if (testServerFrameCount % 20 == 0) {
            testServerFrameCount = 0;

            // Objective 1 advances only after its units were found and the supply unit's track is
            // undamaged.
            if (obj1Progress == 0 && supplyUnit != null && repairUnit != null && !supplyUnit.state.trackDamaged) {
                obj1Progress = 1;
                MoveToPoint(supplyUnit, GetLocation("L_obj1a").position, false, null);
                MoveToPoint(repairUnit, GetLocation("L_repairPrep1").position, false, null);
                MoveToPoint(carrierUnit, GetLocation("L_carrPrep1").position, false, null);
            }

            // The first strike fires at once; the 5 s timer moves the script to the next waiting
            // value.
            if (obj2Progress == 0 && artiNumberNow == 2) {
                obj2Progress = 1;
                Mission.instance.CallArtilleryStrike(GetLocation("L_shipTarget01").position, 0f, PlayerId.Player1);
                Debug.Log("<color=yellow>AUTOTEST, 1st ship shot.</color>\n");
                DelayCall(5f, delegate { obj2Progress = 2; });

            } else if (obj2Progress == 2 && artiNumberNow == 2) {
                // Example of the step pattern: at 2 the value becomes 3, the strike fires 27 s
                // later, and at 30 s the value becomes 4, which hands control to OnMarkerCreated
                // instead of this loop.
                obj2Progress = 3;
                DelayCall(27f, delegate {
                    Mission.instance.CallArtilleryStrike(GetLocation("L_shipTarget01").position, 0f, PlayerId.Player1);
                    Debug.Log("<color=yellow>AUTOTEST, 2nd ship shot.</color>\n");
                });
                DelayCall(30f, delegate { obj2Progress = 4; });

            } else if (obj2Progress == 5 && artiNumberNow == 2) {
                // Value 5 is set once the second line is manned, and the strikes switch to the
                // second target. Values 7, 9 and 11 repeat the pattern with shorter delays until
                // 13 hands over to the marker hook again.
                obj2Progress = 6;
                DelayCall(30f, delegate {
                    Mission.instance.CallArtilleryStrike(GetLocation("L_shipTarget02").position, 0f, PlayerId.Player1);
                    Debug.Log("<color=yellow>AUTOTEST, 3rd ship shot.</color>\n");
                });
                DelayCall(32f, delegate { obj2Progress = 7; });
            }
            else if (obj2Progress == 7 && artiNumberNow == 2)
            {
                obj2Progress = 8;
                DelayCall(10f, delegate {
                    Mission.instance.CallArtilleryStrike(GetLocation("L_shipTarget02").position, 0f, PlayerId.Player1);
                    Debug.Log("<color=yellow>AUTOTEST, 4th ship shot.</color>\n");
                });
                DelayCall(13f, delegate { obj2Progress = 9; });

            } else if (obj2Progress == 9 && artiNumberNow == 2) {
                obj2Progress = 10;
                DelayCall(5f, delegate {
                    Mission.instance.CallArtilleryStrike(GetLocation("L_shipTarget02").position, 0f, PlayerId.Player1);
                    Debug.Log("<color=yellow>AUTOTEST, 5th ship shot.</color>\n");
                });
                DelayCall(8f, delegate { obj2Progress = 11; });

            } else if (obj2Progress == 11 && artiNumberNow == 2) {
                obj2Progress = 12;
                DelayCall(5f, delegate {
                    Mission.instance.CallArtilleryStrike(GetLocation("L_shipTarget02").position, 0f, PlayerId.Player1);
                    Debug.Log("<color=yellow>AUTOTEST, 6th ship shot.</color>\n");
                });
                DelayCall(8f, delegate { obj2Progress = 13; });

            } else if (obj2Progress == 14 && artiNumberNow == 2) {
                // Value 14 follows the third-line loading and targets the third ship position. 16
                // leads on to 18, the last marker handover.
                obj2Progress = 15;
                DelayCall(35f, delegate {
                    Mission.instance.CallArtilleryStrike(GetLocation("L_shipTarget03").position, 0f, PlayerId.Player1);
                    Debug.Log("<color=yellow>AUTOTEST, 7th ship shot.</color>\n");
                });
                DelayCall(38f, delegate { obj2Progress = 16; });

            } else if (obj2Progress == 16 && artiNumberNow == 2) {
                obj2Progress = 17;
                DelayCall(5f, delegate {
                    Mission.instance.CallArtilleryStrike(GetLocation("L_shipTarget03").position, 0f, PlayerId.Player1);
                    Debug.Log("<color=yellow>AUTOTEST, 8th ship shot.</color>\n");
                });
                DelayCall(8f, delegate { obj2Progress = 18; });

            } else if (obj2Progress == 19 && artiNumberNow == 2) {
                obj2Progress = 20;
                DelayCall(25f, delegate {
                    Mission.instance.CallArtilleryStrike(GetLocation("L_shipTarget04").position, 0f, PlayerId.Player1);
                    Debug.Log("<color=yellow>AUTOTEST, 9th ship shot.</color>\n");
                });
                DelayCall(28f, delegate { obj2Progress = 21; });

            } else if (obj2Progress == 21 && artiNumberNow == 2) {
                // The last step schedules three strikes, at 30, 60 and 90 s, from one check. The
                // value then becomes 23 and later 24, and no branch handles either, so no more
                // strikes are scheduled.
                obj2Progress = 22;
                Debug.Log("<color=yellow>AUTOTEST, reinf igazítás 4. vonalon ide!</color>\n");
                DelayCall(30f, delegate {
                    Mission.instance.CallArtilleryStrike(GetLocation("L_shipTarget04").position, 0f, PlayerId.Player1);
                    Debug.Log("<color=yellow>AUTOTEST, 10th ship shot.</color>\n");
                });
                DelayCall(31f, delegate { obj2Progress = 23; });

                DelayCall(60f, delegate {
                    Mission.instance.CallArtilleryStrike(GetLocation("L_shipTarget04").position, 0f, PlayerId.Player1);
                    Debug.Log("<color=yellow>AUTOTEST, 11th ship shot.</color>\n");
                });
                DelayCall(62f, delegate { obj2Progress = 24; });

                DelayCall(90f, delegate {
                    Mission.instance.CallArtilleryStrike(GetLocation("L_shipTarget04").position, 0f, PlayerId.Player1);
                    Debug.Log("<color=yellow>AUTOTEST, 12th ship shot.</color>\n");
                });
                DelayCall(92f, delegate { obj2Progress = 24; });
            }
        }
    }

    /// <summary>
    /// Objectives are matched by the full type name of their logic object, namespace included. If
    /// that name changes, these branches no longer run.
    /// </summary>
    internal override void OnObjectiveCreated(Objective obj) {
        var objName = obj.objectiveLogic.GetType().ToString();
        if (objName == "Addon1_AL02_Obj1") {
            Debug.Log("<color=yellow>AUTOTEST, " + GameLogic.instance.frameCount + ". frame. obj-1 lett!-----------</color>\n");
            obj1Progress = 0;

            // Scans unowned Player1 units and stops once all three slots are filled. Until then, a
            // later unit with the same prototype replaces an earlier match.
            foreach (ServerUnit su in GameLogic.instance.activeServerUnits) {
                if (su.HasOwner()) {
                    continue;
                }
                if (su.state.player == PlayerId.Player1) {
                    if (su.prototype == supplyProto) {
                        supplyUnit = su;
                    } else if (su.prototype == repairProto) {
                        repairUnit = su;
                    } else if (su.prototype == carrierProto) {
                        carrierUnit = su;
                    }
                    if (supplyUnit != null && repairUnit != null && carrierUnit != null) {
                        break;
                    }
                }
            }
            return;
        }

        if (objName == "Addon1_AL02_Obj2") {
            Debug.Log("<color=yellow>AUTOTEST, " + GameLogic.instance.frameCount + ". frame. obj-2 lett!-----------</color>\n");
            // Only aims at the first target now. The first actual strike comes from OnServerUpdate
            // after this delay sets obj2Progress to 0.
            Mission.instance.AimArtilleryStrike(GetLocation("L_shipTarget01").position, 0f, PlayerId.Player1);
            DelayCall(4f, delegate { // varni az első lövést!
                obj2Progress = 0;

                // Considers only unowned, non-building Player1 units. Infantry inside the rear
                // location moves as one group. Of the matiProto units, the first found goes to the
                // B01 point and the second to the A01 point.
                rearInfantryLoc = GetLocation("L_ofRearInf");
                var packableInfList = new List<ServerUnit>();
                foreach (ServerUnit su in GameLogic.instance.activeServerUnits) {
                    if (su.HasOwner()) { continue; }

                    if (su.prototype.type == UnitType.Building) { continue; }
                    if (su.state.player != PlayerId.Player1) { continue; }
                    if (su.prototype.type == UnitType.Infantry) {
                        if (rearInfantryLoc.IsInLocation(su)) {
                            packableInfList.Add(su);
                        }
                    } else if (su.prototype == matiProto) {
                        if (matiA == null) {
                            matiA = su;
                            MoveToPoint(matiA, GetLocation("L_autoMatB01").position, false, null);
                        }
                        else if (matiB == null) {
                            matiB = su;
                            MoveToPoint(matiB, GetLocation("L_autoMatA01").position, false, null);
                        }
                    }
                }
                MoveToPoint(packableInfList, GetLocation("L_barrage1_5").position, false);
            });
            return;
        }
    }

    /// <summary>
    /// Chains the objective 1 moves: removing 1a sends the repair unit to the 1b point, and
    /// removing 1b sends the carrier next to the gun.
    /// </summary>
    internal override void OnObjectiveDestroyed(Objective deletedObj) {
        var objName = deletedObj.objectiveLogic.GetType().ToString();
        if (objName == "Addon1_AL02_Obj1a") {
            Debug.Log("<color=yellow>AUTOTEST, Addon1_AL02_Obj1a deleted.</color>\n");
            DelayCall(4f, delegate {
                MoveToPoint(repairUnit, GetLocation("L_obj1b").position, false, null);
                MoveToPoint(carrierUnit, GetLocation("L_carrPrep2").position, false, null);
            });
        } else if (objName == "Addon1_AL02_Obj1b") {
            Debug.Log("<color=yellow>AUTOTEST, Addon1_AL02_Obj1b deleted.</color>\n");
            DelayCall(3f, delegate {
                // This move passes true and CarrierArrived as its callback, and the tow step is
                // started only from that callback.
                MoveToPoint(carrierUnit, GetLocation("L_carrNextToBofors").position, true, CarrierArrived);
            });
        }
    }

    /// <summary>
    /// Follows the command-callback signature; neither parameter is used. The gun is found by its
    /// unit name.
    /// </summary>
    private void CarrierArrived(ServerUnit executor, UnitCommand command) {
        boforsToTow = GetUnitByName("AAobj1c");
        Debug.Log("<color=yellow>AUTOTEST, AA gun, towing command : " + boforsToTow.name + "</color>\n");

        // The gun's player is changed before its RequestTow command, which targets the carrier, is
        // added. The carrier is sent on 8 s later whether or not the tow has finished.
        boforsToTow.state.player = GameLogic.instance.localPlayer;
        AddTestCommand(boforsToTow, new UnitCommand(UnitCommandType.RequestTow) { targetUnit = carrierUnit }, false);
        DelayCall(8f, delegate {
            MoveToPoint(carrierUnit, GetLocation("L_carrTowDest").position, false, null);
        });
    }

    /// <summary>
    /// A marker created while obj2Progress is 4, 13 or 18 mans the second, third or fourth line. At
    /// any other value markers are ignored. Each branch bumps the value first, so a second marker
    /// cannot run it again.
    /// </summary>
    internal override void OnMarkerCreated(Marker marker) {
        if (obj2Progress == 4) { //loadolni
            obj2Progress = 5;
            p1InfUnits.Clear();
            p1MiscUnits.Clear();
            matiA = null;
            matiB = null;

            // Uses only living, unowned, non-abandoned, non-building Player1 units. Each of the
            // first two matiProto units gets two moves, the second of them passing true. Other
            // infantry and movable units are sorted into the two lists.
            foreach (ServerUnit su in GameLogic.instance.activeServerUnits) {
                if (su.HasOwner() || su.state.player != PlayerId.Player1 || 
                    su.prototype.type == UnitType.Building || su.isDead || su.isDestroyed || su.IsAbandoned()) {
                    continue;
                }

                if (su.prototype == matiProto) {
                    if (matiA == null) {
                        matiA = su;
                        MoveToPoint(matiA, GetLocation("L_autoMatB02").position, false, null);
                        MoveToPoint(matiA, GetLocation("L_autoMatB03").position, true, null);
                    }
                    else if (matiB == null) {
                        matiB = su;
                        MoveToPoint(matiB, GetLocation("L_autoMatA02").position, false, null);
                        MoveToPoint(matiB, GetLocation("L_autoMatA03").position, true, null);
                    }
                }else if (su.prototype.type == UnitType.Infantry) {
                    p1InfUnits.Add(su);
                }else if (su.CanMove()) {
                    p1MiscUnits.Add(su);
                    Debug.Log("<color=yellow>AUTOTEST, 1. misc ami CAN MOVE unit name:" + su.name + ". crewnum: " + su.CrewManager.GetActiveCrewNumber() + "</color>\n");
                }
            }

            // Example: 10 infantry gives a third of 3. Indices 0 to 2 go to the left building, 3
            // to 5 to the middle one, and 6 to 9 to the right one. With fewer than 3 infantry the
            // third is 0, and all of them go to the right building.
            thirdOfInfNum = p1InfUnits.Count / 3;
            targetBuilding1 = GetUnitByName("2ndLineLeft");
            targetBuilding2 = GetUnitByName("2ndLineMiddle");
            targetBuilding3 = GetUnitByName("2ndLineRight");

            for (int i = 0; i < p1InfUnits.Count; i++) {
                if (i + 1 <= thirdOfInfNum) {
                    LoadUnitIntoUnit(p1InfUnits[i], targetBuilding1, false);
                } else if (i + 1 <= 2 * thirdOfInfNum) {
                    LoadUnitIntoUnit(p1InfUnits[i], targetBuilding2, false);
                } else {
                    LoadUnitIntoUnit(p1InfUnits[i], targetBuilding3, false);
                }
            }
            // Movable units that are neither infantry nor matiProto are sent together to the
            // line's misc point.
            MoveToPoint(p1MiscUnits, GetLocation("L_line2misc").position, false);

        } else if (obj2Progress == 13) { //loadolni
            // Third line. The scan runs 2 s after the unload calls and skips any unit that still
            // has an owner.
            obj2Progress = 14;
            p1InfUnits.Clear();
            p1MiscUnits.Clear();
            matiA = null;
            matiB = null;

            // These fields still hold the second-line buildings here; the delayed callback
            // replaces them with the third-line ones.
            targetBuilding3.CrewManager.UnloadAllUnit(null);
            targetBuilding1.CrewManager.UnloadAllUnit(null);
            targetBuilding2.CrewManager.UnloadAllUnit(null);
            DelayCall(2f, delegate { 
                foreach (ServerUnit su in GameLogic.instance.activeServerUnits) {
                    if (su.HasOwner() || su.state.player != PlayerId.Player1 ||
                        su.prototype.type == UnitType.Building || su.isDead || su.isDestroyed || su.IsAbandoned()) {
                        continue;
                    }

                    if (su.prototype == matiProto) {
                        if (matiA == null) {
                            matiA = su;
                            MoveToPoint(matiA, GetLocation("L_autoMatB04").position, false, null);
                            MoveToPoint(matiA, GetLocation("L_autoMatB05").position, true, null);
                        } else if (matiB == null) {
                            matiB = su;
                            MoveToPoint(matiB, GetLocation("L_autoMatA04").position, false, null);
                            MoveToPoint(matiB, GetLocation("L_autoMatA05").position, true, null);
                        }
                    } else if (su.prototype.type == UnitType.Infantry) {
                        p1InfUnits.Add(su);
                    } else if (su.CanMove()) {
                        p1MiscUnits.Add(su);
                        Debug.Log("<color=yellow>AUTOTEST, 2. misc ami CAN MOVE unit name:" + su.name + ". crewnum: " + su.CrewManager.GetActiveCrewNumber() + "</color>\n");
                    }
                } 

                // Same split by thirds as the second line, now into the third-line buildings.
                thirdOfInfNum = p1InfUnits.Count / 3;
                targetBuilding1 = GetUnitByName("3rdLineLeft");
                targetBuilding2 = GetUnitByName("3rdLineMiddle");
                targetBuilding3 = GetUnitByName("3rdLineRight");

                for (int i = 0; i < p1InfUnits.Count; i++) {
                    if (i + 1 <= thirdOfInfNum) {
                        LoadUnitIntoUnit(p1InfUnits[i], targetBuilding1, false);
                    } else if (i + 1 <= 2 * thirdOfInfNum) {
                        LoadUnitIntoUnit(p1InfUnits[i], targetBuilding2, false);
                    } else {
                        LoadUnitIntoUnit(p1InfUnits[i], targetBuilding3, false);
                    }
                }
                MoveToPoint(p1MiscUnits, GetLocation("L_line3misc").position, false);
            });

        } else if (obj2Progress == 18) { //loadolni
            obj2Progress = 19;
            p1InfUnits.Clear();
            p1MiscUnits.Clear();
            matiA = null;
            matiB = null;

            targetBuilding3.CrewManager.UnloadAllUnit(null);
            targetBuilding1.CrewManager.UnloadAllUnit(null);
            targetBuilding2.CrewManager.UnloadAllUnit(null);
            DelayCall(2f, delegate {
                foreach (ServerUnit su in GameLogic.instance.activeServerUnits) {
                    if (su.HasOwner() || su.state.player != PlayerId.Player1 ||
                        su.prototype.type == UnitType.Building || su.isDead || su.isDestroyed || su.IsAbandoned()) {
                        continue;
                    }

                    if (su.prototype == matiProto) {
                        if (matiA == null) {
                            matiA = su;
                            MoveToPoint(matiA, GetLocation("L_autoMatB06").position, false, null);
                            MoveToPoint(matiA, GetLocation("L_autoMatB07").position, true, null);
                        } else if (matiB == null) {
                            matiB = su;
                            MoveToPoint(matiB, GetLocation("L_autoMatA06").position, false, null);
                            MoveToPoint(matiB, GetLocation("L_autoMatA07").position, true, null);
                        }
                    } else if (su.prototype.type == UnitType.Infantry) {
                        p1InfUnits.Add(su);
                    } else if (su.CanMove()) {
                        p1MiscUnits.Add(su);
                        Debug.Log("<color=yellow>AUTOTEST, 2. misc ami CAN MOVE unit name:" + su.name + ". crewnum: " + su.CrewManager.GetActiveCrewNumber() + "</color>\n");
                    }
                }

                thirdOfInfNum = p1InfUnits.Count / 3;
                targetBuilding1 = GetUnitByName("4thLineLeft");
                targetBuilding2 = GetUnitByName("4thLineMiddle");
                targetBuilding3 = GetUnitByName("4thLineRight");

                for (int i = 0; i < p1InfUnits.Count; i++) {
                    if (i + 1 <= thirdOfInfNum) {
                        LoadUnitIntoUnit(p1InfUnits[i], targetBuilding1, false);
                    } else if (i + 1 <= 2 * thirdOfInfNum) {
                        LoadUnitIntoUnit(p1InfUnits[i], targetBuilding2, false);
                    } else {
                        LoadUnitIntoUnit(p1InfUnits[i], targetBuilding3, false);
                    }
                }
                MoveToPoint(p1MiscUnits, GetLocation("L_line4misc").position, false);
            });
        } 
    }

    /// <summary>
    /// Ignores the group passed in and picks a named group by arrival count, so the first two
    /// arrivals drive this script whichever group they were.
    /// </summary>
    internal override void OnReinforcementArrived(UnitGroup ug) {
        Debug.Log("<color=yellow>AUTOTEST, OnReinforcementArrived!</color>\n");
        if (reinfCounter == 0) {
            reinfCounter = 1;
            UnitGroup reinfGroup = GetUnitGroup("G_GBreinfToLine2");
            Debug.Log("<color=yellow>AUTOTEST, reinf1 arrived :" + reinfGroup.name + "</color>\n");
            List<ServerUnit> suList = new List<ServerUnit>();
            // Only the group's armor and infantry attack-move in formation to the line position;
            // other members get no command here.
            foreach (ServerUnit su in reinfGroup.units) {
                if (su.prototype.type == UnitType.Armor || su.prototype.type == UnitType.Infantry) {
                    suList.Add(su);
                }
            }
            AttackMoveToPointWithFormation(suList, GetLocation("L_line2reinfPos").position, 0f, 3, false, null);

        } else if (reinfCounter == 1) {
            reinfCounter = 2;
            UnitGroup reinfGroup = GetUnitGroup("G_GBreinfToLine3");
            Debug.Log("<color=yellow>AUTOTEST, reinf2 arrived :" + reinfGroup.name + "</color>\n");
            List<ServerUnit> suList = new List<ServerUnit>();
            // Keeps the group's supply-subtype unit for the resupply below; if there are several,
            // the last one found is kept.
            ServerUnit northSupplyUnit = null;
            foreach (ServerUnit su in reinfGroup.units) {
                if (su.prototype.type == UnitType.Armor || su.prototype.type == UnitType.Infantry) {
                    suList.Add(su);
                } else if (su.prototype.subtype == Subtype.Supply) {
                    northSupplyUnit = su;
                }
            }
            AttackMoveToPointWithFormation(suList, GetLocation("L_line3reinfPos").position, 0f, 3, false, null);

            //resupp aktiválás autoops-al
            suList.Clear();
            // The list is reused for every unowned armor unit in the game, of any player, and
            // GetCombatVehiclesFromList filters it inside the delayed call.
            foreach (ServerUnit su in GameLogic.instance.activeServerUnits) {
                if (su.HasOwner()) { continue; }

                if (su.prototype.type == UnitType.Armor) {
                    suList.Add(su);
                }
            }
            // Starts one second later with the group's supply unit as the only supplier. If the
            // group had none, that list holds a single null.
            DelayCall(1f, delegate {
                StartSupplyOperation(GetCombatVehiclesFromList(suList, true, true, true, true), new List<ServerUnit>() { northSupplyUnit }, true, true, 0.6f, 0.9f, 0.6f, 0.9f);
            });
            
        }
    }
}
