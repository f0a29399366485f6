/*
 * Runs a four-stage defence objective as a state machine held in stateObj2. In each stage the
 * player holds a defence line while six timed enemy waves attack-move toward it. Wiping out a
 * stage's last wave group in OnUnitGroupWipedOut advances the state. When the following chatter
 * ends, OnChatterEnded sets up the next line: skull markers, eye units, defend markers, an allied
 * retreat and a barrage countdown. OnServerUpdate ticks that countdown, fires the eight-gun
 * barrage, starts an "stopAG" timer and checks the fail areas. That timer's handler in
 * OnTimerEnded clears the skulls, brings in reinforcements and schedules the next stage's waves.
 */
using System;
using UnityEngine;

[System.Serializable]
public class Addon1_AL02_Obj2 : ObjectiveLogic
{
    /// <summary>
    /// Mission singleton cast to this mission's type; supplies the ammo amounts, the eye prototype,
    /// the server frame counter and the battleFailed flag.
    /// </summary>
    Addon1_AL02 m;
	/// <summary>
	/// Defend markers for the line currently being held; they are reassigned for each stage and
	/// destroyed when that stage's last wave is wiped out.
	/// </summary>
	Marker obj2Mark1;
	Marker obj2Mark2;
    Marker obj2Mark3;
    /// <summary>
    /// Only assigned for the fourth line (state 8 to 9), so it is only destroyed on the final
    /// wipe-out.
    /// </summary>
    Marker obj2Mark4;
    /// <summary>
    /// Skull markers at the coming barrage's target points, created in OnChatterEnded and destroyed
    /// after that barrage ends; the eye units below are placed at the same points.
    /// </summary>
    Marker skull1;
    Marker skull2;
    Marker skull3;
    /// <summary>
    /// The last wave group of each stage (the _6 group); wiping it out while in the matching
    /// defending state is what ends that stage.
    /// </summary>
    UnitGroup groupToWipe1;
    UnitGroup groupToWipe2;
    UnitGroup groupToWipe3;
    UnitGroup groupToWipe4;
    /// <summary>
    /// Single gun that shells the defence line between waves; its HE ammo is overwritten with
    /// oneZeroCannonAmmo just before each ground-attack order.
    /// </summary>
    ServerUnit zeroArti;
    /// <summary>
    /// Barrage guns stored at indices 1 to 8 to match the L_barrageN_1 to L_barrageN_8 location
    /// suffixes; index 0 is never filled.
    /// </summary>
    ServerUnit[] geArti = new ServerUnit[9];
    ServerUnit eye1;
    ServerUnit eye2;
    ServerUnit eye3;
    /// <summary>
    /// Stage state: 1, 5, 7 and 9 are the defending states with fail checks; 2, 3, 4, 6, 8 and 10
    /// wait for chatter to end; 11 is reached after victory is triggered.
    /// </summary>
    int stateObj2;
    /// <summary>
    /// -1 means idle; a positive value counts down by one every 20 server frames, and the barrage
    /// fires when it reaches 0.
    /// </summary>
    int barrageDelay1 = -1;
    int barrageDelay2 = -1;
    int barrageDelay3 = -1;
    /// <summary>
    /// Spacing between waves, used to build the six timer delays of every stage.
    /// </summary>
    int delayAtom;

    public override void OnStart()
    {
        // Must run before anything else here touches m; the cast throws if the running mission is
        // not an Addon1_AL02.
        m = (Addon1_AL02)MonoBehaviourSingleton<Mission>.instance;
        
        // init stuff
        stateObj2 = 1;

        // Aims a Player1 artillery strike at the L_skull1b location, the spot the middle skull
        // marker of the first barrage later uses.
        m.AimArtilleryStrike(MonoBehaviourSingleton<GameLogic>.instance.GetLocation("L_skull1b").position, 0f, PlayerId.Player1);

        // wipe out groups
        groupToWipe1 = GetUnitGroup("G_GEmiddle1_6");
        // Fetched once here and compared by reference in OnUnitGroupWipedOut, so these must be the
        // same group objects the wipe-out callback passes in.
        groupToWipe2 = GetUnitGroup("G_GEmiddle2_6");
        groupToWipe3 = GetUnitGroup("G_GEmiddle3_6");
        groupToWipe4 = GetUnitGroup("G_GEmiddle4_6");
        
        // defender markers
        obj2Mark1 = objective.AddMarker("L_DefLine1a", MarkerType.Defend, MarkerSize.Small);
        // Markers for the first line; state 1 needs them to exist because its wipe-out branch
        // destroys them.
        obj2Mark2 = objective.AddMarker("L_DefLine1b", MarkerType.Defend, MarkerSize.Small);
        obj2Mark3 = objective.AddMarker("L_DefLine1c", MarkerType.Defend, MarkerSize.Small);

        // artillery
        zeroArti = GetUnitByName("GE_zeroArtillery");
        // The barrage group is shown only while its guns are looked up by name and hidden again;
        // it is shown next one countdown step before each barrage.
        ShowUnitGroup("G_GE_barage", true);
        for (int i = 1; i <= 8; i++)
            geArti[i] = GetUnitByName("GE_superArtillery" + i);
        ShowUnitGroup("G_GE_barage", false);
        // With 30 the six waves of each stage start after 10, 40, 70, 100, 105 and 130; waves 4
        // and 5 are only 5 apart.
        delayAtom = 30;
        // The first stage starts at once, with no barrage before it, while stateObj2 is already 1.
        StartTimer("sendAttack1_1", 10f);
        StartTimer("sendAttack1_2", 10+delayAtom);
        StartTimer("sendAttack1_3", 10+2*delayAtom);
        StartTimer("sendAttack1_4", 10+3*delayAtom);
        StartTimer("sendAttack1_5", 15+3*delayAtom);
        StartTimer("sendAttack1_6", 15+4*delayAtom);
        
    }

	/// <summary>
	/// Dispatches on the timer name; every timer started in this class has exactly one branch here.
	/// </summary>
	public override void OnTimerEnded(string timerString)
	{
        // Stage 1: every middle wave heads for L_DefLine2b, and the first wave also sends the left
        // and right flank groups.
        if (timerString == "sendAttack1_1")
        {
            ShowUnitGroup("G_GEmiddle1_1", true);
            AttackMoveToLocation("G_GEmiddle1_1", "L_DefLine2b", MoveMode.EdgeWalk);

            ShowUnitGroup("G_geL1-1", true);
            AttackMoveToLocation("G_geL1-1", "L_L1", MoveMode.EdgeWalk);
            ShowUnitGroup("G_geR1-1", true);
            AttackMoveToLocation("G_geR1-1", "L_R1", MoveMode.EdgeWalk);
            
            // Waves 1, 3 and 5 of this stage each add one artillery support for Player1, announced
            // with alternating commander lines.
            AddArtillerySupport(PlayerId.Player1, 1);
            MissionChatter(Portrait.GB_Commander, "a1_al02_cmd07");
        }
        else if (timerString == "sendAttack1_2")
        {
            ShowUnitGroup("G_GEmiddle1_2", true);
            AttackMoveToLocation("G_GEmiddle1_2", "L_DefLine2b", MoveMode.EdgeWalk);

            // Ammo is reset to a fixed amount before each order, so every volley has the same size
            // whatever the gun has left.
            zeroArti.state.resources.ammoHE = m.oneZeroCannonAmmo;
            AttackGroundToLocation(zeroArti, "L_Line1zero4-1", null);
        }
        else if (timerString == "sendAttack1_3")
        {
            ShowUnitGroup("G_GEmiddle1_3", true);
            AttackMoveToLocation("G_GEmiddle1_3", "L_DefLine2b", MoveMode.EdgeWalk);

            zeroArti.state.resources.ammoHE = m.oneZeroCannonAmmo;
            AttackGroundToLocation(zeroArti, "L_Line1zero4-2", null);

            AddArtillerySupport(PlayerId.Player1, 1);
            MissionChatter(Portrait.GB_Commander, "a1_al02_cmd08");
        }
        else if (timerString == "sendAttack1_4")
        {
            ShowUnitGroup("G_GEmiddle1_4", true);
            AttackMoveToLocation("G_GEmiddle1_4", "L_DefLine2b", MoveMode.EdgeWalk);
        }
        else if (timerString == "sendAttack1_5")
        {
            ShowUnitGroup("G_GEmiddle1_5", true);
            AttackMoveToLocation("G_GEmiddle1_5", "L_DefLine2b", MoveMode.EdgeWalk);

            zeroArti.state.resources.ammoHE = m.oneZeroCannonAmmo;
            AttackGroundToLocation(zeroArti, "L_Line1zero4-3", null);

            AddArtillerySupport(PlayerId.Player1, 1);
            MissionChatter(Portrait.GB_Commander, "a1_al02_cmd07");
        }
        else if (timerString == "sendAttack1_6")
        {
            ShowUnitGroup("G_GEmiddle1_6", true);
            AttackMoveToLocation("G_GEmiddle1_6", "L_DefLine2b", MoveMode.EdgeWalk);

            zeroArti.state.resources.ammoHE = m.oneZeroCannonAmmo;
            AttackGroundToLocation(zeroArti, "L_Line1zero4-4", null);
        }
        else if (timerString == "stopAG1")
        {
            // Fires 11 after the first barrage; hides the barrage guns again and clears the skull
            // markers and eye units of that barrage.
            ShowUnitGroup("G_GE_barage", false);

            skull1.Destroy();
            skull2.Destroy();
            skull3.Destroy();
            // Eye units may already be gone, hence the null checks; the skull markers are
            // destroyed without a check because state 2 to 3 always created them.
            if (eye1 != null)
                RemoveUnit(eye1);
            if (eye2 != null)
                RemoveUnit(eye2);
            if (eye3 != null)
                RemoveUnit(eye3);

            // The reinforcement group starts moving now but only becomes Player1's when reinf_L2
            // fires 9 later.
            MoveToLocation("G_GBreinfToLine2", "L_reinfL2", MoveMode.Directional);
            StartTimer("reinf_L2", 9);

            // Replaces the countdown text that OnServerUpdate kept updating with the normal
            // objective text.
            UpdateObjectiveText(objective, "a1_al02_obj2b");

            // Stage 2 waves use the same 10, 40, 70, 100, 105, 130 schedule.
            StartTimer("sendAttack2_1", 10f);
            StartTimer("sendAttack2_2", 10+delayAtom);
            StartTimer("sendAttack2_3", 10+2*delayAtom);
            StartTimer("sendAttack2_4", 10+3*delayAtom);
            StartTimer("sendAttack2_5", 15+3*delayAtom);
            StartTimer("sendAttack2_6", 15+4*delayAtom);
        }
        else if (timerString == "sendAttack2_1")
        {
            ShowUnitGroup("G_GEmiddle2_1", true);
            // From stage 2 on the waves spread over the a, b and c points of the next line instead
            // of one point.
            AttackMoveToLocation("G_GEmiddle2_1", "L_DefLine3c", MoveMode.EdgeWalk);

            AddArtillerySupport(PlayerId.Player1, 1);
            MissionChatter(Portrait.GB_Commander, "a1_al02_cmd07");
        }
        else if (timerString == "sendAttack2_2")
        {
            ShowUnitGroup("G_GEmiddle2_2", true);
            AttackMoveToLocation("G_GEmiddle2_2", "L_DefLine3a", MoveMode.EdgeWalk);

            // Same refill-then-fire pattern as stage 1, aimed at the stage 2 target points.
            zeroArti.state.resources.ammoHE = m.oneZeroCannonAmmo;
            AttackGroundToLocation(zeroArti, "L_Line2zero4-1", null);

            ShowUnitGroup("G_geL2-1", true);
            AttackMoveToLocation("G_geL2-1", "L_L2", MoveMode.EdgeWalk);
            ShowUnitGroup("G_geR2-1", true);
            AttackMoveToLocation("G_geR2-1", "L_R2", MoveMode.EdgeWalk);
        }
        else if (timerString == "sendAttack2_3")
        {
            ShowUnitGroup("G_GEmiddle2_3", true);
            AttackMoveToLocation("G_GEmiddle2_3", "L_DefLine3b", MoveMode.EdgeWalk);

            AddArtillerySupport(PlayerId.Player1, 1);
            MissionChatter(Portrait.GB_Commander, "a1_al02_cmd08");
        }
        else if (timerString == "sendAttack2_4")
        {
            ShowUnitGroup("G_GEmiddle2_4", true);
            AttackMoveToLocation("G_GEmiddle2_4", "L_DefLine3a", MoveMode.EdgeWalk);

            zeroArti.state.resources.ammoHE = m.oneZeroCannonAmmo;
            AttackGroundToLocation(zeroArti, "L_Line2zero4-2", null);            
        }
        else if (timerString == "sendAttack2_5")
        {
            ShowUnitGroup("G_GEmiddle2_5", true);
            AttackMoveToLocation("G_GEmiddle2_5", "L_DefLine3c", MoveMode.EdgeWalk);

            zeroArti.state.resources.ammoHE = m.oneZeroCannonAmmo;
            AttackGroundToLocation(zeroArti, "L_Line2zero4-3", null);

            AddArtillerySupport(PlayerId.Player1, 1);
            MissionChatter(Portrait.GB_Commander, "a1_al02_cmd07");
        }
        else if (timerString == "sendAttack2_6")
        {
            ShowUnitGroup("G_GEmiddle2_6", true);
            AttackMoveToLocation("G_GEmiddle2_6", "L_DefLine3b", MoveMode.EdgeWalk);

            zeroArti.state.resources.ammoHE = m.oneZeroCannonAmmo;
            AttackGroundToLocation(zeroArti, "L_Line2zero4-4", null);
            
            AddArtillerySupport(PlayerId.Player1, 1);
            MissionChatter(Portrait.GB_Commander, "a1_al02_cmd08");
        }
        else if (timerString == "stopAG2")
        {
            ShowUnitGroup("G_GE_barage", false);

            skull1.Destroy();
            skull2.Destroy();
            skull3.Destroy();
            if(eye1 != null) 
                RemoveUnit(eye1);
            if(eye2 != null) 
                RemoveUnit(eye2);
            if(eye3 != null)  
                RemoveUnit(eye3);
                
            MoveToLocation("G_GBreinfToLine3", "L_reinfL3", MoveMode.Directional);
            StartTimer("reinf_L3", 9);

            UpdateObjectiveText(objective, "a1_al02_obj2b");

            StartTimer("sendAttack3_1", 10f);
            StartTimer("sendAttack3_2", 10+delayAtom);
            StartTimer("sendAttack3_3", 10+2*delayAtom);
            StartTimer("sendAttack3_4", 10+3*delayAtom);
            StartTimer("sendAttack3_5", 15+3*delayAtom);
            StartTimer("sendAttack3_6", 15+4*delayAtom);
        }
        else if (timerString == "sendAttack3_1")
        {
            ShowUnitGroup("G_GEmiddle3_1", true);
            AttackMoveToLocation("G_GEmiddle3_1", "L_DefLine4c", MoveMode.EdgeWalk);

            AddArtillerySupport(PlayerId.Player1, 1);
            MissionChatter(Portrait.GB_Commander, "a1_al02_cmd07");
        }
        else if (timerString == "sendAttack3_2")
        {
            ShowUnitGroup("G_GEmiddle3_2", true);
            AttackMoveToLocation("G_GEmiddle3_2", "L_DefLine4a", MoveMode.EdgeWalk);

            zeroArti.state.resources.ammoHE = m.oneZeroCannonAmmo;
            AttackGroundToLocation(zeroArti, "L_Line3zero4-1", null);

            ShowUnitGroup("G_geL3-1", true);
            AttackMoveToLocation("G_geL3-1", "L_L3", MoveMode.EdgeWalk);
            ShowUnitGroup("G_geR3-1", true);
            AttackMoveToLocation("G_geR3-1", "L_R3", MoveMode.EdgeWalk);
        }
        else if (timerString == "sendAttack3_3")
        {
            ShowUnitGroup("G_GEmiddle3_3", true);
            AttackMoveToLocation("G_GEmiddle3_3", "L_DefLine4b", MoveMode.EdgeWalk);

            AddArtillerySupport(PlayerId.Player1, 1);
            MissionChatter(Portrait.GB_Commander, "a1_al02_cmd08");
        }
        else if (timerString == "sendAttack3_4")
        {
            ShowUnitGroup("G_GEmiddle3_4", true);
            AttackMoveToLocation("G_GEmiddle3_4", "L_DefLine4a", MoveMode.EdgeWalk);

            zeroArti.state.resources.ammoHE = m.oneZeroCannonAmmo;
            AttackGroundToLocation(zeroArti, "L_Line3zero4-2", null);
        }
        else if (timerString == "sendAttack3_5")
        {
            ShowUnitGroup("G_GEmiddle3_5", true);
            AttackMoveToLocation("G_GEmiddle3_5", "L_DefLine4c", MoveMode.EdgeWalk);

            zeroArti.state.resources.ammoHE = m.oneZeroCannonAmmo;
            AttackGroundToLocation(zeroArti, "L_Line3zero4-3", null);

            AddArtillerySupport(PlayerId.Player1, 1);
            MissionChatter(Portrait.GB_Commander, "a1_al02_cmd07");
        }
        else if (timerString == "sendAttack3_6")
        {
            ShowUnitGroup("G_GEmiddle3_6", true);
            AttackMoveToLocation("G_GEmiddle3_6", "L_DefLine4b", MoveMode.EdgeWalk);

            zeroArti.state.resources.ammoHE = m.oneZeroCannonAmmo;
            AttackGroundToLocation(zeroArti, "L_Line3zero4-4", null);
        }
        else if (timerString == "stopAG3")
        {
            // Fires 15 after the third barrage; unlike the earlier stops it leaves the skulls and
            // eye units for 3 more via skull3hidedelay and switches to the obj2c text.
            ShowUnitGroup("G_GE_barage", false);
                
            MoveToLocation("G_GBreinfToLine4", "L_reinfL4", MoveMode.Directional);
            StartTimer("reinf_L4", 9);

            UpdateObjectiveText(objective, "a1_al02_obj2c");

            StartTimer("sendAttack4_1", 10f);
            StartTimer("sendAttack4_2", 10+delayAtom);
            StartTimer("sendAttack4_3", 10+2*delayAtom);
            StartTimer("sendAttack4_4", 10+3*delayAtom);
            StartTimer("sendAttack4_5", 15+3*delayAtom);
            StartTimer("sendAttack4_6", 15+4*delayAtom);
            // Delays removal of the third barrage's skull markers and eye units.
            StartTimer("skull3hidedelay", 3f);
        }
        else if (timerString == "skull3hidedelay")
        {
            // Only started from stopAG3, after state 8 to 9 created the third set of skulls.
            skull1.Destroy();
            skull2.Destroy();
            skull3.Destroy();
            if(eye1 != null) 
                RemoveUnit(eye1);
            if(eye2 != null) 
                RemoveUnit(eye2);
            if(eye3 != null)  
                RemoveUnit(eye3);
        }
        else if (timerString == "sendAttack4_1")
        {
            // Stage 4 waves get no zero-gun fire; only waves 1, 3 and 5 add artillery support.
            ShowUnitGroup("G_GEmiddle4_1", true);
            AttackMoveToLocation("G_GEmiddle4_1", "L_DefLine5b", MoveMode.EdgeWalk);

            AddArtillerySupport(PlayerId.Player1, 1);
            MissionChatter(Portrait.GB_Commander, "a1_al02_cmd07");
        }
        else if (timerString == "sendAttack4_2")
        {
            ShowUnitGroup("G_GEmiddle4_2", true);
            AttackMoveToLocation("G_GEmiddle4_2", "L_DefLine5a", MoveMode.EdgeWalk);

            ShowUnitGroup("G_geL4-1", true);
            AttackMoveToLocation("G_geL4-1", "L_L4", MoveMode.EdgeWalk);
            ShowUnitGroup("G_geR4-1", true);
            AttackMoveToLocation("G_geR4-1", "L_R4", MoveMode.EdgeWalk);
        }
        else if (timerString == "sendAttack4_3")
        {
            ShowUnitGroup("G_GEmiddle4_3", true);
            AttackMoveToLocation("G_GEmiddle4_3", "L_DefLine5b", MoveMode.EdgeWalk);

            AddArtillerySupport(PlayerId.Player1, 1);
            MissionChatter(Portrait.GB_Commander, "a1_al02_cmd08");
        }
        else if (timerString == "sendAttack4_4")
        {
            ShowUnitGroup("G_GEmiddle4_4", true);
            AttackMoveToLocation("G_GEmiddle4_4", "L_DefLine5c", MoveMode.EdgeWalk);
        }
        else if (timerString == "sendAttack4_5")
        {
            ShowUnitGroup("G_GEmiddle4_5", true);
            AttackMoveToLocation("G_GEmiddle4_5", "L_DefLine5b", MoveMode.EdgeWalk);

            AddArtillerySupport(PlayerId.Player1, 1);
            MissionChatter(Portrait.GB_Commander, "a1_al02_cmd07");
        }
        else if (timerString == "sendAttack4_6")
        {
            ShowUnitGroup("G_GEmiddle4_6", true);
            AttackMoveToLocation("G_GEmiddle4_6", "L_DefLine5b", MoveMode.EdgeWalk);
        }
        else if (timerString == "mission_failed")
        {
            // Reached 5 after a fail check; that check has already marked the objective failed.
            Defeat();
        }
        else if (timerString == "reinf_L2")
        {
            // The three reinforcement handlers are identical apart from the group name: hand the
            // group to Player1, warn on the minimap at its first unit and set every unit to
            // offensive.
            UnitGroup grp = GetUnitGroup("G_GBreinfToLine2");
            MissionChatter(Portrait.GB_Commander, "cmd_reinf");
            SetPlayerForUnitGroup(grp.name, PlayerId.Player1);
            // units[0] needs the group to still have at least one unit when the timer fires.
            SendMinimapWarning(MinimapWarningType.Reinforcement, grp.units[0].ServerPosition);
            foreach (ServerUnit unit in grp.units)
                unit.state.behaviour = UnitState.Behaviour.Offensive;
        }
        else if (timerString == "reinf_L3")
        {
            UnitGroup grp = GetUnitGroup("G_GBreinfToLine3");
            MissionChatter(Portrait.GB_Commander, "cmd_reinf");
            SetPlayerForUnitGroup(grp.name, PlayerId.Player1);
            SendMinimapWarning(MinimapWarningType.Reinforcement, grp.units[0].ServerPosition);
            foreach (ServerUnit unit in grp.units)
                unit.state.behaviour = UnitState.Behaviour.Offensive;
        }
        else if (timerString == "reinf_L4")
        {
            UnitGroup grp = GetUnitGroup("G_GBreinfToLine4");
            MissionChatter(Portrait.GB_Commander, "cmd_reinf");
            SetPlayerForUnitGroup(grp.name, PlayerId.Player1);
            SendMinimapWarning(MinimapWarningType.Reinforcement, grp.units[0].ServerPosition);
            foreach (ServerUnit unit in grp.units)
                unit.state.behaviour = UnitState.Behaviour.Offensive;
        }
	}

    public override void OnServerUpdate()
    {
        // Countdowns and fail checks run once every 20 server frames, not every frame.
        if (m.serverFrameCount % 20u == 0u)
        {            
            // Decrement comes before the tests below. Starting from 22: the step reaching 1 shows
            // the guns, the next step reaching 0 fires. That gives 22 steps, or 440 frames, from
            // the chatter's end.
            if (0 < barrageDelay1)
            {
                barrageDelay1--;
                // Shows the remaining step count in the objective text; the step that reaches 0
                // shows 0.
                UpdateObjectiveText(objective, "a1_al02_obj2arti", barrageDelay1);
            }
            if (barrageDelay1 == 1)
            {
                // Shows the guns one step (20 frames) before they fire.
                ShowUnitGroup("G_GE_barage", true);
            }
            else if (barrageDelay1 == 0)
            {
                // Resetting to -1 makes the barrage fire once; without it the 0 branch would
                // repeat every step.
                barrageDelay1 = -1;

                for (int i = 1; i <= 8; i++)
                {
                    // Each gun gets three times the one-barrage ammo before its ground attack; the
                    // third barrage uses twice the amount.
                    geArti[i].state.resources.ammoHE = m.oneBarrageCannonAmmo * 3f;                    
                    AttackGroundToLocation(geArti[i], "L_barrage1_" + i, null);
                }

                // The stop timer's length sets how long the barrage runs before cleanup and the
                // next stage begin.
                StartTimer("stopAG1", 11f);
            }
            if (0 < barrageDelay2)
            {
                barrageDelay2--;
                UpdateObjectiveText(objective, "a1_al02_obj2arti", barrageDelay2);
            }
            if (barrageDelay2 == 1)
            {
                ShowUnitGroup("G_GE_barage", true);
            }
            else if (barrageDelay2 == 0)
            {
                barrageDelay2 = -1;

                for (int i = 1; i <= 8; i++)
                {
                    geArti[i].state.resources.ammoHE = m.oneBarrageCannonAmmo * 3f;                    
                    AttackGroundToLocation(geArti[i], "L_barrage2_" + i, null);
                }

                // Second barrage: same sequence on the L_barrage2_ points, with a 13 stop delay.
                StartTimer("stopAG2", 13f);
            }
            if (0 < barrageDelay3)
            {
                barrageDelay3--;
                UpdateObjectiveText(objective, "a1_al02_obj2arti", barrageDelay3);
            }
            if (barrageDelay3 == 1)
            {
                ShowUnitGroup("G_GE_barage", true);
            }
            else if (barrageDelay3 == 0)
            {
                barrageDelay3 = -1;

                for (int i = 1; i <= 8; i++)
                {
                    geArti[i].state.resources.ammoHE = m.oneBarrageCannonAmmo * 2f;                    
                    AttackGroundToLocation(geArti[i], "L_barrage3_" + i, null);
                }

                // Third barrage stops after 15, the longest of the three.
                StartTimer("stopAG3", 15f);
            }

            // Shared flag, so once any fail path sets it no further fail checks run.
            if (!m.battleFailed)
            {
                // fail number 1
                if (stateObj2 == 1 && 0 < GetPlayerUnitCount(PlayerId.Player2, "L_failDefLine1") && GetPlayerUnitCount(PlayerId.Player1, "L_failDefLine1") == 0)
                {
                    // Only one fail check can match because each is tied to one defending state.
                    // It fails when Player2 has a unit in that line's fail area and Player1 has
                    // none. Defeat follows through the mission_failed timer.
                    m.battleFailed = true;
                    SetObjectiveFailed();
                    StartTimer("mission_failed", 5);
                }
                // fail number 2
                else if (stateObj2 == 5 && 0 < GetPlayerUnitCount(PlayerId.Player2, "L_failDefLine2") && GetPlayerUnitCount(PlayerId.Player1, "L_failDefLine2") == 0)
                {
                    m.battleFailed = true;
                    SetObjectiveFailed();
                    StartTimer("mission_failed", 5);
                }
                // fail number 3
                else if (stateObj2 == 7 && 0 < GetPlayerUnitCount(PlayerId.Player2, "L_failDefLine3") && GetPlayerUnitCount(PlayerId.Player1, "L_failDefLine3") == 0)
                {
                    m.battleFailed = true;
                    SetObjectiveFailed();
                    StartTimer("mission_failed", 5);
                }
                // fail number 4
                else if (stateObj2 == 9 && 0 < GetPlayerUnitCount(PlayerId.Player2, "L_failDefLine4") && GetPlayerUnitCount(PlayerId.Player1, "L_failDefLine4") == 0)
                {
                    m.battleFailed = true;
                    SetObjectiveFailed();
                    StartTimer("mission_failed", 5);
                }
            }
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        // Both the state and the group must match, so wiping a last wave group outside its own
        // defending state changes nothing.
        if (stateObj2 == 1 && wipedGroup == groupToWipe1)
        {
            stateObj2 = 2;
            // The three markers of the line just held are destroyed; the next set is created in
            // OnChatterEnded.
            obj2Mark1.Destroy();
            obj2Mark2.Destroy();
            obj2Mark3.Destroy();
            // final message of objective 1
            MissionChatter(Portrait.GB_Commander, "cmd_generic03");
        }
        else if (stateObj2 == 5 && wipedGroup == groupToWipe2)
        {
            stateObj2 = 6;
            // hide markers of objective 2
            obj2Mark1.Destroy();
            obj2Mark2.Destroy();
            obj2Mark3.Destroy();
            // final message of objective 2
            MissionChatter(Portrait.GB_Commander, "a1_al02_cmd09");
        }
        else if (stateObj2 == 7 && wipedGroup == groupToWipe3)
        {
            stateObj2 = 8;
            // hide markers of objective 3
            obj2Mark1.Destroy();
            obj2Mark2.Destroy();
            obj2Mark3.Destroy();
            // final message of objective 3
            MissionChatter(Portrait.GB_Commander, "a1_al02_cmd10");
        }
        else if (stateObj2 == 9 && wipedGroup == groupToWipe4)
        {
            // Final stage cleared: the objective succeeds now, and victory is triggered when this
            // chatter ends in state 10.
            stateObj2 = 10;
            // objective completed
            SetObjectiveSuccess();   
            // hide markers of objective 4
            obj2Mark1.Destroy();
            obj2Mark2.Destroy();
            obj2Mark3.Destroy();
            obj2Mark4.Destroy();
            // final message of mission
            MissionChatter(Portrait.GB_Commander, "a1_al02_cmd12");
        }
    }

    public override void OnChatterEnded()
    {
        // Called when any chatter ends; it acts only in states 2, 3, 4, 6, 8 and 10. Chatter that
        // ends in a defending state, such as wave lines or cmd11 in state 9, changes nothing.
        if (stateObj2 == 2)
        {
            stateObj2 = 3;
            // chatter between mission & objective 2
            MissionChatter(Portrait.GB_Commander, "a1_al02_cmd05");

            // First barrage targets: skull markers and Player3 eye units at the three L_skull1
            // points, removed by stopAG1.
            skull1 = objective.AddMarker("L_skull1a", MarkerType.SkullRed, MarkerSize.Small);
            skull2 = objective.AddMarker("L_skull1b", MarkerType.SkullRed, MarkerSize.Small);
            skull3 = objective.AddMarker("L_skull1c", MarkerType.SkullRed, MarkerSize.Small);

            eye1 = CreateUnit(m.eyeProto, "L_skull1a", PlayerId.Player3);
            eye2 = CreateUnit(m.eyeProto, "L_skull1b", PlayerId.Player3);
            eye3 = CreateUnit(m.eyeProto, "L_skull1c", PlayerId.Player3);
        }
        else if (stateObj2 == 3)
        {
            stateObj2 = 4;
            // 2nd part chatter between mission & objective 2
            MissionChatter(Portrait.GB_Commander, "a1_al02_cmd06");
        }
        else if (stateObj2 == 4)
        {
            // Stage 2 begins; from here the fail check on L_failDefLine2 is active.
            stateObj2 = 5;
            // set defender markers
            obj2Mark1 = objective.AddMarker("L_DefLine2a", MarkerType.Defend, MarkerSize.Small);
            obj2Mark2 = objective.AddMarker("L_DefLine2b", MarkerType.Defend, MarkerSize.Small);
            obj2Mark3 = objective.AddMarker("L_DefLine2c", MarkerType.Defend, MarkerSize.Small);
            // french retreat
            FrenchRetreat("G_frenchL1", "G_frenchL2");
            FrenchRetreat("G_frenchR1", "G_frenchR2");
            // artillery barrage
            barrageDelay1 = 22;
            UpdateObjectiveText(objective, "a1_al02_obj2arti", barrageDelay1);
        }
        else if (stateObj2 == 6)
        {
            stateObj2 = 7;
            skull1 = objective.AddMarker("L_skull2a", MarkerType.SkullRed, MarkerSize.Small);
            skull2 = objective.AddMarker("L_skull2b", MarkerType.SkullRed, MarkerSize.Small);
            skull3 = objective.AddMarker("L_skull2c", MarkerType.SkullRed, MarkerSize.Small);

            eye1 = CreateUnit(m.eyeProto, "L_skull2a", PlayerId.Player3);
            eye2 = CreateUnit(m.eyeProto, "L_skull2b", PlayerId.Player3);
            eye3 = CreateUnit(m.eyeProto, "L_skull2c", PlayerId.Player3);

            // set defender markers
            obj2Mark1 = objective.AddMarker("L_DefLine3a", MarkerType.Defend, MarkerSize.Small);
            obj2Mark2 = objective.AddMarker("L_DefLine3b", MarkerType.Defend, MarkerSize.Small);
            obj2Mark3 = objective.AddMarker("L_DefLine3c", MarkerType.Defend, MarkerSize.Small);
            // french retreat
            FrenchRetreat("G_frenchL2", "G_frenchL3");
            FrenchRetreat("G_frenchR2", "G_frenchR3");
            // artillery barrage
            barrageDelay2 = 21;
            UpdateObjectiveText(objective, "a1_al02_obj2arti", barrageDelay2);
        }
        else if (stateObj2 == 8)
        {
            // Stage 4 begins; it has four defend markers and an extra commander line.
            stateObj2 = 9;
            skull1 = objective.AddMarker("L_skull3a", MarkerType.SkullRed, MarkerSize.Small);
            skull2 = objective.AddMarker("L_skull3b", MarkerType.SkullRed, MarkerSize.Small);
            skull3 = objective.AddMarker("L_skull3c", MarkerType.SkullRed, MarkerSize.Small);

            eye1 = CreateUnit(m.eyeProto, "L_skull3a", PlayerId.Player3);
            eye2 = CreateUnit(m.eyeProto, "L_skull3b", PlayerId.Player3);
            eye3 = CreateUnit(m.eyeProto, "L_skull3c", PlayerId.Player3);

            // set defender markers
            obj2Mark1 = objective.AddMarker("L_DefLine4a", MarkerType.Defend, MarkerSize.Small);
            obj2Mark2 = objective.AddMarker("L_DefLine4b", MarkerType.Defend, MarkerSize.Small);
            obj2Mark3 = objective.AddMarker("L_DefLine4c", MarkerType.Defend, MarkerSize.Small);
            obj2Mark4 = objective.AddMarker("L_DefLine4d", MarkerType.Defend, MarkerSize.Small);
            // chatter
            MissionChatter(Portrait.GB_Commander, "a1_al02_cmd11");
            // french retreat
            FrenchRetreat("G_frenchL3", "G_frenchL4");
            FrenchRetreat("G_frenchR3", "G_frenchR4");
            // artillery barrage
            barrageDelay3 = 20;
            UpdateObjectiveText(objective, "a1_al02_obj2arti", barrageDelay3);            
        }
        else if (stateObj2 == 10)
        {
            // State 11 matches no branch here, so later chatter cannot trigger victory twice.
            stateObj2 = 11;
            // select ratings and victory
            MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
        }
    }

    /// <summary>
    /// Moves the whole group aGroupName into bGroupName. It first switches the source group to Dumb
    /// and makes crews leave their vehicles, except armour of the tank and recon-car subtypes.
    /// </summary>
    void FrenchRetreat(string aGroupName, string bGroupName)
    {
        UnitGroup aGroup = GetUnitGroup(aGroupName);
        // Set before moving and unloading.
        ChangeUnitGroupType(aGroup.name, UnitGroup.UnitGroupType.Dumb);        
        // loop through all units backward
		for (var i = aGroup.units.Count - 1; 0 <= i; i--)
		{
			// Backward iteration keeps the remaining indices valid if unloading changes the list.
			var unit = aGroup.units[i];
            
            // Units with no crew are skipped; they are still moved to the new group in the second
            // loop.
            if (0 < unit.crewManager.units.Count)
            {
                // Heavy, medium and light tanks and recon cars keep their crews aboard; other
                // crewed vehicles are emptied, crews left standing.
                if (unit.prototype.type == UnitType.Armor && (unit.prototype.subtype == Subtype.HeavyTank || unit.prototype.subtype == Subtype.MediumTank || unit.prototype.subtype == Subtype.LightTank || unit.prototype.subtype == Subtype.ReconCar))
                {
                    // does nothing, these tanks stay inside
                    continue;
                }
                // force everyone (who can be) to leave the units
                unit.crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
            }
        }
        // loop through all units backward
		for (var i = aGroup.units.Count - 1; 0 <= i ; i--)
		{
			// Walked from the end so indices stay valid if SetUnitGroup removes each unit from
			// aGroup.units.
			SetUnitGroup(aGroup.units[i], bGroupName);
		}
    }
}
