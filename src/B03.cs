/*
 * Three chained objectives script a mission's closing act, sharing the mission instance m (its
 * coreGroup, cutsceneCamera and attackGroundCannon). Obj11 hands each Player1 unit that reaches
 * the exit to Player3 and into coreGroup, and recounts the remaining Player1 soldiers every 20
 * server frames. When none remain, it plays a camera cutscene through chained callbacks and then
 * creates Obj12. Obj12 waits for three named groups to be wiped out, plays a cutscene, and steps
 * through a radio dialogue one line per OnChatterEnded call. It then fires a bombardment, returns
 * coreGroup to Player1 and creates Obj13. Obj13 tops up artillery support whenever it runs out,
 * and after the target group dies it runs a final cutscene that moves between chatter, camera and
 * location callbacks until RatingsAndVictory.
 */
using System.Xml.Serialization;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;

public class B03_DesertRaid_Obj11 : ObjectiveLogic
{
    B03_DesertRaid m;
    /// <summary>
    /// Progress counter: 1 while collecting units, 2 once no Player1 soldiers remain, 3 when the
    /// trap cutscene camera finishes, 4 and 5 as the closing chatter runs and Obj12 is created.
    /// </summary>
    int stateObj11;
    /// <summary>
    /// Reset to zero on each 20-frame check, so it always holds the latest count and never a
    /// running total.
    /// </summary>
    int p1Counter;
    Marker markerObj11;
    Location exitLoc;
    Location collectorLoc;
    Location rpLoc;

    public override void OnStart()
    {
        // A direct cast, so running this objective in any mission whose instance is not a
        // B03_DesertRaid throws InvalidCastException here.
        m = (B03_DesertRaid)Mission.instance;
        stateObj11 = 1;

        exitLoc = GetLocation("L_obj11_exit");
        collectorLoc = GetLocation("L_obj11BigCollect");
        // The marker is kept in a field so it can be destroyed once the objective succeeds.
        markerObj11 = objective.AddMarker(exitLoc.position, MarkerType.Move, MarkerSize.Small);

        rpLoc = GetLocation("L_obj11_RP");
    }

    /// <summary>
    /// Acts only in state 1 and only for Player1 units entering L_obj11_exit; every other entry is
    /// ignored.
    /// </summary>
    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (stateObj11 == 1)
        {
            if (unit.state.player == PlayerId.Player1)
            {
                if (locationName == "L_obj11_exit")
                {
                    // An ungrouped engineer is not added to coreGroup, but it still passes to
                    // Player3 below. A unit in some other group is added to coreGroup; a unit
                    // already in coreGroup is left as it is.
                    if (!unit.unitGroup)
                    {
                        if (unit.prototype.subtype != Subtype.Engineer)
                        {
                            m.coreGroup.AddUnit(unit, true);
                        }
                    }
                    else if (unit.unitGroup != m.coreGroup)
                    {
                        m.coreGroup.AddUnit(unit, true);
                    }
                    unit.state.controlGroupID = ControlGroupID.None;
                    unit.state.behaviour = UnitState.Behaviour.Defensive;
                    // Once the unit belongs to Player3, the Player1 count in OnServerUpdate stops
                    // counting it, which is how reaching the exit lowers the remaining total.
                    unit.state.player = PlayerId.Player3;
                    // Vehicles are stopped and made invulnerable, and their crew are also passed
                    // to Player3 before being unloaded. The crew therefore do not reappear in the
                    // count as loose Player1 infantry.
                    if (unit.prototype.type != UnitType.Infantry)
                    {
                        StopUnit(unit);
                        unit.state.isInvulnerable = true;
                        foreach (ServerUnit u in unit.crewManager.units)
                        {
                            u.state.controlGroupID = ControlGroupID.None;
                            u.state.behaviour = UnitState.Behaviour.Defensive;
                            u.state.player = PlayerId.Player3;
                        }
                        UnloadAllUnit(unit);
                        // Invulnerability is lifted after four seconds without any state check, so
                        // it also happens if the objective has already moved on.
                        DelayCall(4f, delegate ()
                        {
                            unit.state.isInvulnerable = false;
                        });
                    }

                }
            }
        }
    }

    public override void OnServerUpdate()
    {
        // The check runs once every 20 server frames, and everything below, including the success
        // test, runs only on those frames.
        if (m.serverFrameCount % 20 == 0)
        {
            if (stateObj11 == 1)
            {
                //Count remaining P1 units
                p1Counter = 0;
                for (int i = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count - 1; i >= 0; --i)
                {
                    ServerUnit u = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];
                    // Abandoned units are taken out of coreGroup before the main test, which in
                    // turn skips them.
                    if (u.IsAbandoned() && u.unitGroup)
                    {
                        if (u.unitGroup == m.coreGroup)
                        {
                            m.coreGroup.RemoveUnit(u);
                        }
                    }
                    if (u != null && !u.isDead && !u.isDestroyed && !u.state.isSuffering && !u.IsAbandoned())
                    {
                        if (u.state.player == PlayerId.Player3)
                        {
                            // Player3 infantry standing in the big collection area with no owner
                            // are made invulnerable and walked to rpLoc. Ungrouped non-engineers
                            // among them are also added to coreGroup. Player defeat stays disabled
                            // until CutsceneEnd turns it back on.
                            if (u.prototype.type == UnitType.Infantry && collectorLoc.IsInLocation(u) && !u.HasOwner())
                            {
                                u.state.isInvulnerable = true;
                                MoveToLocation(u, rpLoc, MoveMode.EdgeWalk);
                                MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
                                if (!u.unitGroup)
                                {
                                    if (u.prototype.subtype != Subtype.Engineer)
                                    {
                                        m.coreGroup.AddUnit(u, true);
                                    }
                                }

                            }
                        }
                        else if (u.state.player == PlayerId.Player1)
                        {
                            // Loose infantry count one each, but infantry with an owner are
                            // skipped, and a vehicle adds its whole crew. Two free soldiers plus a
                            // vehicle with three crew give a count of 5.
                            if (u.prototype.type == UnitType.Infantry)
                            {
                                if (!u.HasOwner())
                                {
                                    ++p1Counter;
                                }
                            }
                            else
                            {
                                p1Counter += u.crewManager.units.Count;
                            }
                        }
                    }
                }//Unit count
                // The objective text is refreshed with the count on every check, including the
                // final zero.
                UpdateObjectiveText("b3_obj11update", p1Counter);
                // Setting state 2 right away means this success block can run only once, even
                // though the 20-frame check keeps firing.
                if (p1Counter == 0)
                {
                    stateObj11 = 2;
                    DisableLocation("L_obj11_exit");
                    DisableLocation("L_obj11BigCollect");
                    markerObj11.Destroy();
                    SetObjectiveSuccess();
                    MoveCameraToLocation("L_obj11_exit");

                    // Two seconds after success the two uber groups are shown and sent to their
                    // destinations. The trap cutscene starts at six seconds, so the groups are
                    // already moving when the camera arrives.
                    DelayCall(2f, delegate ()
                    {
                        IncreaseLevelLimits();
                        m.EnableCameraCutsceneMode();
                        ShowUnitGroup(m.uberGroup, true);
                        MoveToLocation(m.uberGroup, GetLocation("L_uberTarget1"), MoveMode.Directional);
                        MoveToLocation(m.uberArtiGroup, GetLocation("L_uberArtiDest"), MoveMode.Directional);
                        ShowUnitGroup(m.uberArtiGroup, true);
                    });
                    DelayCall(6f, this.StartTrapCutscene);

                }//P1 climax
            }
        }//modulo
    }//onServerUpdate

    /// <summary>
    /// Starts a chain of camera callbacks: TeleportTo calls Tele01Ended, which zooms into
    /// ZoomEnded. That moves the camera and calls Move2Ended, which leads on to CutsceneEnd.
    /// coreGroup moves into formation half a second after the camera teleport is scheduled.
    /// </summary>
    private void StartTrapCutscene()
    {
        m.cutsceneCamera.isAllEnemyUnitVisible = true;
        DelayCall(1f, delegate ()
        {
            m.cutsceneCamera.TeleportTo(GetLocation("L_trapCam01").position, 90f, 0.001f, Tele01Ended);
        });
        DelayCall(1.5f, delegate ()
        {
            MoveToLocation(m.coreGroup, GetLocation("L_coreInFormation"), MoveMode.Directional | MoveMode.EdgeWalk, null, 3);
            ShowUnitGroup("G_mines", false);
            ShowUnitGroup("G_passDef1", false);
            ShowUnitGroup("G_passDef1", false);
        });
        
    }

    private void Tele01Ended()
    {
        m.cutsceneCamera.TurnTo(0f, 12f);
        m.cutsceneCamera.MoveToPoint(GetLocation("L_trapCam02").position, 11f);
        DelayCall(5f, delegate ()
        {
            m.cutsceneCamera.ZoomTo(1f, 7f, ZoomEnded);
        });
    }

    private void ZoomEnded()
    {
        DelayCall(4f, delegate ()
        {
            m.cutsceneCamera.MoveToPoint(GetLocation("L_coreInFormation").position, 4f, Move2Ended);
        });
    }

    /// <summary>
    /// State 3 has to be set before the chatter starts, so that OnChatterEnded recognises the end
    /// of sgt05 and goes on to the next line.
    /// </summary>
    private void Move2Ended()
    {
        this.stateObj11 = 3;
        this.MissionChatter(Portrait.GB_LRDG_Officer, "b3_brit_sgt05", 0f, 4f, MissionVoiceMode.Normal);
        DelayCall(2f, this.CutsceneEnd);
    }

    /// <summary>
    /// Hands coreGroup back to Player1 as control group 1 in offensive mode and no longer
    /// invulnerable. It also re-enables player defeat, which was switched off while units were
    /// being collected, and starts the two enemy patrols.
    /// </summary>
    private void CutsceneEnd()
    {
        foreach (ServerUnit u in m.coreGroup.units)
        {
            u.state.controlGroupID = ControlGroupID.Group1;
            u.state.behaviour = UnitState.Behaviour.Offensive;
            u.state.isInvulnerable = false;
        }
        SetPlayerForUnitGroup(m.coreGroup, PlayerId.Player1);
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
        AttackMoveOnPath(GetUnitByName("IT_officer_mainMan"), "P_LoopPatrolOfficer", MoveMode.Patrol);
        AttackMoveOnPath(GetUnitGroup("G_villagePat01"), "P_LoopPatVill01", MoveMode.Patrol);
        m.DisableCameraCutsceneMode();
    }
    /// <summary>
    /// The two checks are separate ifs, so when state 3 moves to 4 the second block runs in the
    /// same call. It creates Obj12 just after sgt06 starts, and no later OnChatterEnded call finds
    /// state 4.
    /// </summary>
    public override void OnChatterEnded()
    {
        if (this.stateObj11 == 3)
        {
            this.stateObj11 = 4;
            MissionChatter(Portrait.GB_LRDG_Officer, "b3_brit_sgt06", 0f, 4f, MissionVoiceMode.Normal);
        }
        if (this.stateObj11 == 4)
        {
            this.stateObj11 = 5;
            DeleteObjective();
            // The next objective is created before this one is destroyed, so the chain passes
            // straight from Obj11 to Obj12.
            this.CreateObjective<B03_DesertRaid_Obj12>("b3_obj12", new object[]
            {
            });
            this.DestroyObjective();
        }
    }//chatter
}//objective class
/// <summary>
/// States: 1 waiting for the three groups to be wiped, 2 cutscene started, 3 camera arrived, 4 to 6
/// radio lines, 7 bombardment, 8 last line, 9 handed off to Obj13.
/// </summary>
public class B03_DesertRaid_Obj12 : ObjectiveLogic
{
    B03_DesertRaid m;
    int stateObj12;
    Marker markerObj12;
    ServerUnit mainMan;
    /// <summary>
    /// Makes sure the sergeant's line plays only the first time the named officer enters combat.
    /// </summary>
    bool pushWas;
    bool bossWiped;
    bool squadWiped;
    /// <summary>
    /// Each flag is set once by group name and never cleared, so the groups may be wiped in any
    /// order.
    /// </summary>
    bool mgsWiped;

    public override void OnStart()
    {
        m = (B03_DesertRaid)Mission.instance;
        stateObj12 = 1;
        markerObj12 = objective.AddMarker(GetLocation("L_obj12mark").position, MarkerType.Destroy, MarkerSize.Large);
        mainMan = GetUnitByName("IT_officer_mainMan");
    }
    public override void OnUnitGotInCombat(ServerUnit unit)
    {
        if (!this.pushWas)
        {
            if (unit == this.mainMan)
            {
                this.pushWas = true;
                this.MissionChatter(Portrait.GB_LRDG_Officer, "a4_al01_sergeant02");
            }
        }
    }
    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        if (wipedGroup.name == "G_radioGuards") { squadWiped = true; }
        if (wipedGroup.name == "G_mainMan") { bossWiped = true; }
        if (wipedGroup.name == "G_radioMGers") { mgsWiped = true; }
        // While the guards and the boss are gone but the machine gunners are not, each wipe-out
        // unloads both MG nests. Each lookup is checked for null before the unload.
        if (squadWiped && bossWiped && !mgsWiped)
        {
            ServerUnit gun = GetUnitByName("IT_MGnest01");
            if (gun != null)
            {
                UnloadAllUnit(gun);
            }
            gun = GetUnitByName("IT_MGnest02");
            if (gun != null)
            {
                UnloadAllUnit(gun);
            }
        }
        // Success is only possible in state 1, and the block immediately moves to state 2 so the
        // cutscene starts only once.
        if (stateObj12 == 1)
        {
            if (squadWiped && bossWiped && mgsWiped)
            {
                stateObj12 = 2;
                SetObjectiveSuccess();
                m.EnableCameraCutsceneMode();
                m.cutsceneCamera.isAllEnemyUnitVisible = true;
                ShowUnitGroup(m.detectAtRadioGroup, true);
                markerObj12.Destroy();
                MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
                // During the cutscene coreGroup is given to Player3, made invulnerable and set
                // standing, and player defeat is switched off. Obj12 later undoes all of this when
                // the bombardment ends.
                SetPlayerForUnitGroup(m.coreGroup, PlayerId.Player3);
                foreach (ServerUnit u in m.coreGroup.units)
                {
                    u.state.isInvulnerable = true;
                    u.state.stance = UnitState.Stance.Standing;
                    u.state.baseStance = UnitState.Stance.Standing;
                }
                MoveToLocation(m.coreGroup, GetLocation("L_obj12mark"));
                // Timeline from success: at 3 s the camera teleports, at 3.5 s coreGroup is
                // stopped and moved to the mark and the surrounding groups advance, and at 3.7 s
                // coreGroup is hidden.
                DelayCall(3f, delegate ()
                {
                    m.cutsceneCamera.TeleportTo(GetLocation("L_obj12mark").position, 90f, 1f, Tele01End);
                });
                DelayCall(3.5f, delegate ()
                {
                    foreach (ServerUnit u in m.coreGroup.units)
                    {
                        StopUnit(u);
                        u.Teleport(GetLocation("L_obj12mark").position);
                    }
                    ShowUnitGroup(m.surroundGroup1, true);
                    MoveToLocation(m.surroundGroup1, GetLocation("L_surroundersCloser1"));
                    ShowUnitGroup(m.surroundGroup2, true);
                    MoveToLocation(m.surroundGroup2, GetLocation("L_surroundersCloser2"));
                    ShowUnitGroup(m.surroundGroup3, true);
                    MoveToLocation(m.surroundGroup3, GetLocation("L_surroundersCloser3"));
                });
                DelayCall(3.7f, delegate ()
                {
                    ShowUnitGroup(m.coreGroup, false);

                });//Cutscene start
            }
        }
    }

    /// <summary>
    /// Runs when the camera teleport ends. State 3 is set so that the end of the sgt07 line, played
    /// two seconds later, begins the dialogue chain.
    /// </summary>
    private void Tele01End()
    {
        m.cutsceneCamera.TurnTo(0f, 20f);
        stateObj12 = 3;
        DelayCall(2f, delegate ()
        {
            MissionChatter(Portrait.GB_LRDG_Officer, "b3_brit_sgt07", 0f, 6f, MissionVoiceMode.Normal);
        });
    }

    /// <summary>
    /// Each finished line moves the state on by one step: 3 leads to 4 and sgt08, 4 to 5 and the HQ
    /// line, 5 to 6 and sgt09, and 6 to 7 with the bombardment. While the state is 7 a finished
    /// chatter does nothing; the delayed block sets 8 and plays sgt10, whose end moves to 9 and
    /// hands off to Obj13.
    /// </summary>
    public override void OnChatterEnded()
    {
        if (this.stateObj12 == 3)
        {
            this.stateObj12 = 4;
            MissionChatter(Portrait.GB_LRDG_Officer, "b3_brit_sgt08radio", 0f, 6f, MissionVoiceMode.Radio);
        }
        else if (this.stateObj12 == 4)
        {
            this.stateObj12 = 5;
            MissionChatter(Portrait.Narration, "b3_hq_01radio", 0f, 5f, MissionVoiceMode.Radio);
        }
        else if (this.stateObj12 == 5)
        {
            this.stateObj12 = 6;
            this.MissionChatter(Portrait.GB_LRDG_Officer, "b3_brit_sgt09radio", 0f, 4f, MissionVoiceMode.Radio);
        }
        else if (this.stateObj12 == 6)
        {
            this.stateObj12 = 7;

            // Uses cannons 0 to 3 against L_navarBombard0 to L_navarBombard3, so
            // attackGroundCannon must hold at least four units. isDumb is cleared while they fire
            // and set again after 11 seconds.
            for (int i = 0; i < 4; i++)//NAVAL BOMBARDING
            {
                m.attackGroundCannon[i].state.isDumb = false;
                AttackGroundToLocation(m.attackGroundCannon[i], "L_navarBombard" + i);
            }
            DelayCall(11f, delegate ()
            {
                for (int i = 0; i < 4; i++)
                {
                    StopUnit(m.attackGroundCannon[i]);
                    m.attackGroundCannon[i].state.isDumb = true;
                }
                // After the bombardment coreGroup is shown again, made vulnerable and returned to
                // Player1, and player defeat is turned back on before the last line.
                ShowUnitGroup(m.coreGroup, true);
                foreach (ServerUnit u in m.coreGroup.units)
                {
                    u.state.isInvulnerable = false;
                }
                AttackMoveToLocation(m.coreGroup, "L_outOfRadioStation", MoveMode.Directional);
                SetPlayerForUnitGroup(m.coreGroup, PlayerId.Player1);
                MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
                this.stateObj12 = 8;
                MissionChatter(Portrait.GB_LRDG_Officer, "b3_brit_sgt10", 0f, 3f, MissionVoiceMode.Normal);
            });
        }
        else if (this.stateObj12 == 8)
        {
            this.stateObj12 = 9;
            ShowUnitGroup(m.detectAtRadioGroup, false);
            DeleteObjective();
            m.DisableCameraCutsceneMode();
            CreateObjective<B03_DesertRaid_Obj13>("b3_obj13");
            DestroyObjective();
        }
    }
}
/// <summary>
/// States: 1 watching artillery supply, 2 waiting to refill it, 3 target destroyed, 4 to 10 steps
/// of the final cutscene.
/// </summary>
public class B03_DesertRaid_Obj13 : ObjectiveLogic
{
    B03_DesertRaid m;
    int stateObj13;
    Marker markerObj13;

    public override void OnStart()
    {
        m = (B03_DesertRaid)Mission.instance;
        stateObj13 = 1;
        markerObj13 = objective.AddMarker(GetLocation("L_obj13mark").position, MarkerType.Attack, MarkerSize.Large);
    }
    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 == 0)
        {
            if (stateObj13 == 1)
            {
                // When Player1's artillery supply reaches zero, one strike is granted eight
                // seconds later. State 2 blocks new checks, so only one refill can be pending. The
                // delayed call re-checks for state 2, so if the target dies during the wait no
                // strike is added.
                if (MonoBehaviourSingleton<GameLogic>.instance.players[0].artillerySupply == 0)
                {
                    stateObj13 = 2;
                    DelayCall(8f, delegate ()
                    {
                        if (stateObj13 == 2)
                        {
                            this.AddNavalSrike();
                            this.stateObj13 = 1;
                        }
                    });
                }
            }
        }
    }

    private void AddNavalSrike()
    {
        AddArtillerySupport(PlayerId.Player1, 1);
        MissionChatter(Portrait.Narration, "a1_al02_cmd08", 0f, 2f);
    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        // The test is state below 3, so it accepts both state 1 and state 2, and the target can be
        // destroyed while a refill is pending.
        if (stateObj13 < 3)
        {
            if (wipedGroup.name == "G_obj13_target")
            {
                stateObj13 = 3;
                SetObjectiveSuccess();
                markerObj13.Destroy();
                MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
                SetPlayerForUnitGroup(m.coreGroup, PlayerId.Player3);
                foreach (ServerUnit u in m.coreGroup.units)
                {
                    u.state.isInvulnerable = true;
                }
                // Timeline after two seconds: unload at +0.5 s, heal and teleport at +0.8 s,
                // formation move at +0.9 s, attack-move at +2 s, stop the first unit at +4 s. At
                // +5.5 s the state becomes 4 and that unit walks to L_obj12mark.
                DelayCall(2f, delegate ()
                {
                    m.EnableCameraCutsceneMode();
                    m.cutsceneCamera.isAllEnemyUnitVisible = true;
                    m.cutsceneCamera.TeleportTo(GetLocation("L_endCutsStartTeleport").position, 0f, 1f, StartTeleEnded);

                    ShowUnitGroup("G_pathGuards1", false);
                    ShowUnitGroup("G_pathGuards2", false);
                    DelayCall(0.5f, delegate ()
                    {
                        foreach (ServerUnit u in m.coreGroup.units)
                        {
                            UnloadAllUnit(u);
                        }
                    });
                    DelayCall(0.8f, delegate ()
                    {
                        foreach (ServerUnit u in m.coreGroup.units)
                        {
                            // Only units below 0.2 are raised: hp 0.15 becomes 0.3, while 0.25
                            // stays as it is.
                            if (u.state.hp < 0.2f)
                            {
                                u.state.hp = 0.3f;
                            }
                            u.state.isSuffering = false;
                            StopUnit(u);
                            u.state.stance = UnitState.Stance.Standing;
                            u.state.baseStance = UnitState.Stance.Standing;
                            u.Teleport(GetLocation("L_endCutsStartTeleport").position);
                        }
                    });
                    DelayCall(0.9f, delegate ()
                    {
                        MoveToLocation(m.coreGroup, GetLocation("L_endCutsStartTeleport"), MoveMode.Directional, null, 3);
                    });
                    DelayCall(2f, delegate ()
                    {
                        AttackMoveToLocation(m.coreGroup, "L_p1exitEnd", MoveMode.EdgeWalk);
                    });
                    DelayCall(4f, delegate ()
                    {
                        // From here on the cutscene drives only coreGroup.units[0], so the group
                        // must still hold at least one unit.
                        StopUnit(m.coreGroup.units[0]);
                    });
                    DelayCall(5.5f, delegate ()
                    {
                        stateObj13 = 4;
                        MissionChatter(Portrait.GB_LRDG_Officer, "b3_brit_sgt11", 0f, 5f, MissionVoiceMode.Normal);
                        MoveToLocation(m.coreGroup.units[0], "L_obj12mark", MoveMode.EdgeWalk);
                    });
                });
            }
        }
    }

    /// <summary>
    /// Runs when the opening camera teleport ends and makes the camera follow the lead unit.
    /// </summary>
    private void StartTeleEnded()
    {
        m.cutsceneCamera.FollowUnit(m.coreGroup.units[0], 1f);
    }

    /// <summary>
    /// The end of sgt11 in state 4 moves to 5, and the lead unit's arrival in OnUnitEnteredLocation
    /// then gives 6. The end of sgt12radio in state 6 starts the final bombardment as state 7.
    /// CamTeleEnded02 sets 8 and ZoomEnded sets 9, and the end of sgt13 in state 9 sets 10 and
    /// triggers victory.
    /// </summary>
    public override void OnChatterEnded()
    {
        if (stateObj13 == 4)
        {
            stateObj13 = 5;

            m.cutsceneCamera.TeleportTo(GetLocation("L_endCutsTeleport").position, -90f, 0.1f, CamTeleEnded01);
            // Both radio structures lose invulnerability here and again in state 6, before the
            // final bombardment.
            GetUnitByName("RadioStationClosed_bm").state.isInvulnerable = false;
            GetUnitByName("Radio_Tower_Dest").state.isInvulnerable = false;
            DelayCall(0.5f, delegate ()
            {
                StopUnit(m.coreGroup.units[0]);
                m.coreGroup.units[0].Teleport(GetLocation("L_endCutsToDoor").position);
                ShowUnitGroup(m.detectAtRadioGroup, true);
            });
            DelayCall(0.8f, delegate ()
            {
                MoveToLocation(m.coreGroup.units[0], "L_obj12mark", MoveMode.Normal);
            });
        }
        else if (stateObj13 == 6)
        {
            stateObj13 = 7;
            m.cutsceneCamera.ZoomTo(1f, 4f);
            GetUnitByName("RadioStationClosed_bm").state.isInvulnerable = false;
            GetUnitByName("Radio_Tower_Dest").state.isInvulnerable = false;

            // The final barrage uses L_navarBombardLast0 to L_navarBombardLast3 and is stopped
            // after five seconds, before the camera moves at eight seconds.
            for (int i = 0; i < 4; i++)//NAVAL BOMBARDING
            {
                m.attackGroundCannon[i].state.isDumb = false;
                AttackGroundToLocation(m.attackGroundCannon[i], "L_navarBombardLast" + i);
            }
            DelayCall(5f, delegate ()
            {
                for (int i = 0; i < 4; i++)
                {
                    StopUnit(m.attackGroundCannon[i]);
                    m.attackGroundCannon[i].state.isDumb = true;
                }
            });//FORCED NAVAL BOMBARDING

            DelayCall(8f, delegate ()
            {
                m.cutsceneCamera.TeleportTo(GetLocation("L_endCutsHiding").position, 0f, 1f, CamTeleEnded02);
            });
            // The lead unit is placed at the hiding spot at 8.5 s, set lying at 8.6 s, sent toward
            // L_obj13mark at 8.7 s and stopped at 9.2 s.
            DelayCall(8.5f, delegate ()
            {
                m.coreGroup.units[0].Teleport(GetLocation("L_endCutsHiding").position);

            });
            DelayCall(8.6f, delegate ()
            {
                m.coreGroup.units[0].state.stance = UnitState.Stance.Lying;
                m.coreGroup.units[0].state.baseStance = UnitState.Stance.Lying;
            });
            DelayCall(8.7f, delegate ()
            {
                MoveToLocation(m.coreGroup.units[0], "L_obj13mark", MoveMode.Normal);
            });
            DelayCall(9.2f, delegate ()
            {
                StopUnit(m.coreGroup.units[0]);

            });
        }
        else if (stateObj13 == 9)
        {
            stateObj13 = 10;
            DelayCall(2f, delegate ()
            {
                m.cutsceneCamera.UnfollowUnits();
                m.cutsceneCamera.TeleportTo(GetLocation("L_endCutsHiding").position, 0f, 1f);
            });
            DelayCall(2.9f, delegate ()
            {
                MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
            });
        }
    }

    private void CamTeleEnded01()
    {
        m.cutsceneCamera.TurnTo(0f, 6f);
    }

    /// <summary>
    /// Runs when the camera reaches the hiding spot. State 8 is set first, and the zoom one second
    /// later leads to ZoomEnded.
    /// </summary>
    private void CamTeleEnded02()
    {
        stateObj13 = 8;
        DelayCall(1f, delegate ()
        {
            m.cutsceneCamera.ZoomTo(0.1f, 1f, ZoomEnded);
        });
    }

    /// <summary>
    /// Sets state 9 before sgt13 so that its end triggers the victory step. The lead unit is set
    /// standing again and walks to the mark while the camera follows it.
    /// </summary>
    private void ZoomEnded()
    {
        stateObj13 = 9;
        MissionChatter(Portrait.GB_LRDG_Officer, "b3_brit_sgt13", 0f, 4f, MissionVoiceMode.Normal);
        m.cutsceneCamera.FollowUnit(m.coreGroup.units[0], 2f);
        m.coreGroup.units[0].state.baseStance = UnitState.Stance.Standing;
        MoveToLocation(m.coreGroup.units[0], "L_obj13mark", MoveMode.Normal);
    }

    /// <summary>
    /// Acts only in state 5 and only when the lead unit reaches L_obj12mark. It moves that unit to
    /// L_obj13mark and plays the radio line whose end starts state 6.
    /// </summary>
    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (stateObj13 == 5 && unit == m.coreGroup.units[0] && locationName == "L_obj12mark")
        {
            m.cutsceneCamera.UnfollowUnits();
            m.coreGroup.units[0].Teleport(GetLocation("L_obj13mark").position);

            stateObj13 = 6;
            MissionChatter(Portrait.GB_LRDG_Officer, "b3_brit_sgt12radio", 2f, 7f, MissionVoiceMode.Radio);
        }
    }
}//OBJ 13
