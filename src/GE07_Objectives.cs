/*
 * Runs two chained objectives of the GE07 mission. GE07_Obj3 releases the three truck convoys one
 * after another in the order 2, 3, 1. At set truck indices it reveals enemy attack groups and air
 * strikes, and it keeps putting stopped trucks back onto their paths. It tallies lost and
 * delivered trucks in counters held on the shared GE07 instance. Once every truck is accounted
 * for, it plays two commander chatter lines, then creates GE07_Obj4 and destroys itself. GE07_Obj4
 * closes a pocket by spawning tank groups from a timer and respawns any pincher group that is
 * wiped out; it wins once no Player1 units remain after at least one has escaped.
 */
using System;
using UnityEngine;

using LOC = GE07LocalizedStrings;

[Serializable]
public class GE07_Obj3 : ObjectiveLogic
{
    /// <summary>
    /// Stays at 1 while the convoys run. CheckObj3 sets it to -1, and OnChatterEnded then steps it
    /// to -2 and -3 to sequence the two chatter lines before handing over to GE07_Obj4. Marker
    /// cleanup in OnUnitGroupWipedOut only happens while it is 1.
    /// </summary>
    int stateObj3;
    GE07 m;
    /// <summary>
    /// Slot k holds the marker for attack group G_c_attack(k+1). It is set when OnServerUpdate
    /// reveals that group and destroyed when the group is wiped out.
    /// </summary>
    Marker[] convoyAttackMarker = new Marker[6];

    /// <summary>
    /// convoy members create timers
    /// </summary>
    uint c1nextUnitCreateTimer = 0;
    /// <summary>
    /// A value of 0 leaves a convoy idle and 1 arms it. Only c2 is armed in OnStart. Finishing
    /// convoy 2 arms c3 and finishing convoy 3 arms c1, so the convoys run one after another, not
    /// in parallel.
    /// </summary>
    uint c2nextUnitCreateTimer = 0;
    uint c3nextUnitCreateTimer = 0;

    /// <summary>
    /// indices of GE07.convoyXprototype
    /// </summary>
    int convoy1createIndex = 0;
    /// <summary>
    /// These also count how many trucks of each convoy have been created so far; the stuck checks
    /// only scan indices below them.
    /// </summary>
    int convoy2createIndex = 0;
    int convoy3createIndex = 0;

    /// <summary>
    /// next unit index to check if they are stopped.
    /// </summary>
    int iCheck1 = 0;
    /// <summary>
    /// Round-robin cursors that advance one index per tick and go back to 0 once they reach the
    /// create index. With n trucks created, a full sweep takes n+1 ticks.
    /// </summary>
    int iCheck2 = 0;
    int iCheck3 = 0;
    /// <summary>
    /// order other unit to deliver truck if it was stuck(stopped) by player1 units.
    /// to reduce lag, we check only 1 unit every 20 frame.
    /// </summary>
    ServerUnit[] c1truck;
    /// <summary>
    /// Sized to the prototype arrays in OnStart. Entries are never cleared after a truck dies or is
    /// removed, so the checks test for null and isDead.
    /// </summary>
    ServerUnit[] c2truck;
    ServerUnit[] c3truck;

    /// <summary>
    /// time in seconds between convoy truck spawned
    /// </summary>
    const uint CONVOY_DELAY = 15;

    /// <summary>
    /// Must run before OnServerUpdate, which reads m set here. Only the convoy 2 timer is armed, so
    /// convoy 2 is the first to roll.
    /// </summary>
    public override void OnStart()
    {
        stateObj3 = 1;
        m = MonoBehaviourSingleton<Mission>.instance as GE07;
        c1truck = new ServerUnit [m.convoy1prototype.Length];
        c2truck = new ServerUnit [m.convoy2prototype.Length];
        c3truck = new ServerUnit [m.convoy3prototype.Length];
        c2nextUnitCreateTimer = 1;
    }

    /// <summary>
    /// An attack group's marker is removed once the group is wiped out. After the objective
    /// completes (stateObj3 no longer 1), wipes are ignored.
    /// </summary>
    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        if(stateObj3 == 1)
        {
            if(wipedGroup.name == "G_c_attack1")
            {
                // The marker stays null until the spawn schedule has revealed its group, hence the
                // check.
                if(convoyAttackMarker[0] != null)
                    convoyAttackMarker[0].Destroy();
            }
            else if(wipedGroup.name == "G_c_attack2")
            {
                if(convoyAttackMarker[1] != null)
                    convoyAttackMarker[1].Destroy();
            }
            else if(wipedGroup.name == "G_c_attack3")
            {
                if(convoyAttackMarker[2] != null)
                    convoyAttackMarker[2].Destroy();
            }
            else if(wipedGroup.name == "G_c_attack4")
            {
                if(convoyAttackMarker[3] != null)
                    convoyAttackMarker[3].Destroy();
            }
            else if(wipedGroup.name == "G_c_attack5")
            {
                if(convoyAttackMarker[4] != null)
                    convoyAttackMarker[4].Destroy();
            }
            else if(wipedGroup.name == "G_c_attack6")
            {
                if(convoyAttackMarker[5] != null)
                    convoyAttackMarker[5].Destroy();
            }
        }
    }

    public override void OnServerUpdate()
    {
        // All convoy work runs once every 20 server frames; each such pass is one tick below.
        if(m.serverFrameCount % 20 == 0)
        {
            // A timer starting at 1 reaches 16 after 15 ticks, and 16 is the first value above
            // CONVOY_DELAY. So one truck spawns every 15 ticks, i.e. every 300 server frames.
            if(0 < c1nextUnitCreateTimer)
            {
                c1nextUnitCreateTimer++;
            }
            if(CONVOY_DELAY < c1nextUnitCreateTimer)
            {
                // Extra events are keyed to the index of the truck about to be created. The fifth
                // truck of convoy 1 (index 4) brings an air strike and attack group 5; the ninth
                // (index 8) brings attack group 6.
                if(convoy1createIndex == 4)
                {
                    var bomb4 = CallAirStrike(AircraftType.TacBomber, "L_airStrike2", PlayerId.Player2);
                    bomb4.state.resources.ammoAP = 4;
                    ShowUnitGroup("G_c_attack5");
                    AttackMoveToLocation("G_c_attack5", "L_obj3_5th");
                    convoyAttackMarker[4] = objective.AddMarker("L_obj3_5th", MarkerType.Normal, MarkerSize.Large);
                }

                if(convoy1createIndex == 8)
                {
                    ShowUnitGroup("G_c_attack6");
                    AttackMoveToLocation("G_c_attack6", "L_obj2_1");
                    convoyAttackMarker[5] = objective.AddMarker("L_obj2_1", MarkerType.Normal, MarkerSize.Large);
                }
                // Trucks belong to Player3. convoyTruckAlive rises on each spawn and falls on each
                // death or delivery.
                c1truck[convoy1createIndex] = CreateUnit(m.convoy1prototype[convoy1createIndex], "L_convoy1start", PlayerId.Player3);
                m.convoyTruckAlive++;
                this.MoveOnPath(c1truck[convoy1createIndex], "Path01", MoveMode.EdgeWalk, ConvoyMemberEscaped);

                convoy1createIndex++;
                //short delay between Trucks
                if(convoy1createIndex < m.convoy1prototype.Length)
                {
                    // Rearms for the next truck. After its last truck, convoy 1 stays idle for
                    // good, because nothing arms c1 again.
                    c1nextUnitCreateTimer = 1;
                }
                else
                {
                    c1nextUnitCreateTimer = 0;
                }
            }

            if(0 < c2nextUnitCreateTimer)
            {
                c2nextUnitCreateTimer++;
            }
            if(CONVOY_DELAY < c2nextUnitCreateTimer)
            {
                // The first truck of convoy 2, which is also the first truck of the mission,
                // reveals attack group 1 and sends G_reinf2 along its path.
                if(convoy2createIndex == 0)
                {
                    ShowUnitGroup("G_c_attack1");
                    AttackMoveToLocation("G_c_attack1", "L_obj2_3");
                    convoyAttackMarker[0] = objective.AddMarker("L_obj2_3", MarkerType.Normal, MarkerSize.Large);

                    ShowUnitGroup("G_reinf2");
                    AttackMoveOnPath("G_reinf2", "Path05_reinf2");
                }
                // The sixth truck of convoy 2 (index 5) brings an air strike and attack group 2.
                if(convoy2createIndex == 5)
                {
                    var bomb5 = CallAirStrike(AircraftType.TacBomber, "L_airStrike2", PlayerId.Player2);
                    bomb5.state.resources.ammoAP = 4;
                    ShowUnitGroup("G_c_attack2");
                    AttackMoveToLocation("G_c_attack2", "L_obj2_4");
                    convoyAttackMarker[1] = objective.AddMarker("L_obj2_4", MarkerType.Normal, MarkerSize.Large);
                }
                c2truck[convoy2createIndex] = CreateUnit(m.convoy2prototype[convoy2createIndex], "L_convoy2start", PlayerId.Player3);
                m.convoyTruckAlive++;
                this.MoveOnPath(c2truck[convoy2createIndex], "Path02", MoveMode.EdgeWalk, ConvoyMemberEscaped);

                convoy2createIndex++;
                if(convoy2createIndex < m.convoy2prototype.Length)
                {
                    c2nextUnitCreateTimer = 1;
                }
                else
                {
                    // Convoy 2 is done, so convoy 3 is armed. Its block below runs in this same
                    // tick and already bumps the timer to 2, so convoy 3's first truck comes 14
                    // ticks later rather than 15.
                    c2nextUnitCreateTimer = 0;
                    c3nextUnitCreateTimer = 1;
                }
            }

            if(0 < c3nextUnitCreateTimer)
            {
                c3nextUnitCreateTimer++;
            }
            if(CONVOY_DELAY < c3nextUnitCreateTimer)
            {
                // The first truck of convoy 3 brings an air strike at L_airStrike3 and attack
                // group 3.
                if(convoy3createIndex == 0)
                {
                    var bomb3 = CallAirStrike(AircraftType.TacBomber, "L_airStrike3", PlayerId.Player2);
                    bomb3.state.resources.ammoAP = 4;
                    ShowUnitGroup("G_c_attack3");
                    AttackMoveToLocation("G_c_attack3", "L_obj2_8");
                    convoyAttackMarker[2] = objective.AddMarker("L_obj2_8", MarkerType.Normal, MarkerSize.Large);
                }
                if(convoy3createIndex == 7)
                {
                    ShowUnitGroup("G_c_attack4");
                    AttackMoveToLocation("G_c_attack4", "L_obj3_4th");
                    convoyAttackMarker[3] = objective.AddMarker("L_obj3_4th", MarkerType.Normal, MarkerSize.Large);
                }
                c3truck[convoy3createIndex] = CreateUnit(m.convoy3prototype[convoy3createIndex], "L_convoy3start", PlayerId.Player3);
                m.convoyTruckAlive++;
                this.MoveOnPath(c3truck[convoy3createIndex], "Path03", MoveMode.EdgeWalk, ConvoyMemberEscaped);

                convoy3createIndex++;
                if(convoy3createIndex < m.convoy3prototype.Length)
                {
                    c3nextUnitCreateTimer = 1;
                }
                else
                {
                    // Convoy 3 is done, so convoy 1 is armed. Convoy 1's block has already run
                    // this tick, so it waits the full 15 ticks.
                    c3nextUnitCreateTimer = 0;
					c1nextUnitCreateTimer = 1;//restart from 1
				}
            }
            // Example with 3 trucks created: successive ticks check indices 0, 1 and 2, the fourth
            // tick resets the cursor, and the fifth checks index 0 again.
            if(iCheck1 < convoy1createIndex)
            {
                if(c1truck[iCheck1] != null)//Just in case unit not created
                {
                    if(!c1truck[iCheck1].isDead && c1truck[iCheck1].IsStopped())
                    {
                        this.MoveOnPath(c1truck[iCheck1], "Path01", MoveMode.EdgeWalk, ConvoyMemberEscaped);
                    }
                }
                iCheck1++;
            }
            else
            {
                // The tick that resets the cursor checks no truck.
                iCheck1 = 0;
            }

            if(iCheck2 < convoy2createIndex)
            {
                if(c2truck[iCheck2] != null)
                {
                    if(!c2truck[iCheck2].isDead && c2truck[iCheck2].IsStopped())
                    {
                        this.MoveOnPath(c2truck[iCheck2], "Path02", MoveMode.EdgeWalk, ConvoyMemberEscaped);
                    }
                }
                iCheck2++;
            }
            else
            {
                iCheck2 = 0;
            }

            if(iCheck3 < convoy3createIndex)
            {
                if(c3truck[iCheck3] != null)
                {
                    if(!c3truck[iCheck3].isDead &&  c3truck[iCheck3].IsStopped())
                    {
                        this.MoveOnPath(c3truck[iCheck3], "Path03", MoveMode.EdgeWalk, ConvoyMemberEscaped);
                    }
                }
                iCheck3++;
            }
            else
            {
                iCheck3 = 0;
            }
        }
    }//server update

    /// <summary>
    /// Only units with the convoy truck prototype count. With convoyMembers 32 and
    /// mustSurviveNumber 5, up to 27 losses are tolerated and the 28th fails the objective and the
    /// mission. The failure test comes before CheckObj3, so a death that fails the mission never
    /// also completes the objective.
    /// </summary>
    public override void OnUnitDied(ServerUnit unit)
    {
        if(unit.prototype == m.geConvoyTruck)
        {
            m.convoyTruckDied++;
            m.convoyTruckAlive--;
            UpdateObjectiveText(objective, "ge07_obj03", m.mustSurviveNumber, m.convoyMembers, m.convoyTruckDied, m.convoyTruckSaved);
            if((m.convoyMembers - m.mustSurviveNumber) < m.convoyTruckDied)
            {
                SetObjectiveFailed();
                Defeat();
            }
            else
            {
                CheckObj3();
            }
        }
    }

    /// <summary>
    /// Passed as the callback of every MoveOnPath call here. Its body is empty, so deliveries are
    /// counted in OnUnitEnteredLocation instead.
    /// </summary>
    internal void ConvoyMemberEscaped(ServerUnit unit, UnitCommand cmd)
    {
    }

    /// <summary>
    /// A truck reaching either exit location is taken off the map and counted as delivered.
    /// </summary>
    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if(unit.prototype == m.geConvoyTruck)
        {
            if(locationName == "L_convoy1-2exit" || locationName == "L_convoy3exit")
            {
                RemoveUnit(unit);
                m.convoyTruckAlive--;
                m.convoyTruckSaved++;
                UpdateObjectiveText(objective, "ge07_obj03", m.mustSurviveNumber, m.convoyMembers, m.convoyTruckDied, m.convoyTruckSaved);
                CheckObj3();
            }
        }
    }

    /// <summary>
    /// Success needs all convoyMembers trucks to be resolved as died or saved, so it can only fire
    /// after every truck has spawned and met its end. Example: 20 saved plus 12 died gives 32 and
    /// succeeds.
    /// </summary>
    internal void CheckObj3()
    {
        if(m.convoyTruckDied + m.convoyTruckSaved == m.convoyMembers)
        {
            SetObjectiveSuccess();
            // Setting -1 also stops OnUnitGroupWipedOut from touching markers and lets
            // OnChatterEnded chain the next steps.
            stateObj3 = -1;
            MissionChatter(Portrait.GE_Commander, "ge07_cmdr05");
        }
    }

    /// <summary>
    /// Each chatter end advances the state. The end of cmdr05 plays cmdr06, and the end of cmdr06
    /// creates GE07_Obj4 and destroys this objective. At -3, further chatter ends are ignored.
    /// </summary>
    public override void OnChatterEnded()
    {
        if(stateObj3 == -1)
        {
            stateObj3 = -2;
            MissionChatter(Portrait.GE_Commander, "ge07_cmdr06");
        }
        else if(stateObj3 == -2)
        {
            stateObj3 = -3;
            this.CreateObjective<GE07_Obj4>("ge07_obj04");
            DestroyObjective();
        }
    }
}//Obj3
//===============================================
//===============================================
//===============================================
//===============================================
[Serializable]
public class GE07_Obj4 : ObjectiveLogic
{
    /// <summary>
    /// Stays 0 until OnStart. From 1 it rises by one every tick and is never reset, so each
    /// scheduled event below fires once, at its value.
    /// </summary>
    uint pocketCloseTimer = 0;

    /// <summary>
    /// Must run before OnServerUpdate and the other handlers, which all dereference m as it is set
    /// here.
    /// </summary>
    public override void OnStart()
    {
        Marker obj4Marker = objective.AddMarker("L_obj4_escape", MarkerType.Normal, MarkerSize.Large);

        pocketCloseTimer = 1;

		m = MonoBehaviourSingleton<Mission>.instance as GE07;
        m.obj4started = true;

        // Location names are built as L_obj4_p3observer1 to L_obj4_p3observer14, so all 14
        // locations must exist.
        for(int i=1; i<=14; i++)
        {
            ServerUnit temp = CreateUnit(m.geRifle, "L_obj4_p3observer" + i, PlayerId.Player3);
            temp.state.baseStance = UnitState.Stance.Lying;
        }

        MoveToLocation("G_2ndPzDiv", "L_convoy1-2exit", MoveMode.Directional | MoveMode.EdgeWalk);
    }

    GE07 m;
    public override void OnServerUpdate()
    {
        if(m.serverFrameCount % 20 == 0)
        {
            // Player1 is recounted only after a death or an escape has set checkP1number, and the
            // flag is cleared after one count.
            if(checkP1number)
			{
				int priEnemyCount = GetPlayerUnitCount(PlayerId.Player1);
				// Escaped units were switched to Player3, so they no longer count here. Example:
				// the player has 3 units, one escapes and two die; the count reaches 0 with
				// atLeastOneEscaped set, and the mission is won. With no escape, a count of 0 does
				// nothing in this branch.
				if(priEnemyCount == 0)
				{
					if(m.atLeastOneEscaped == true)
					{
						SetObjectiveSuccess();
						MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
					}
				}
				else if(priEnemyCount < 5)
				{
					//count remaining units(including hidden) that can move
					var totalremUnits = 1;  // take escaped unit into account
					for(int i=0, count=MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count; i<count; ++i)
					{
						var unit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];
						if(unit.state.player == PlayerId.Player1 && !unit.isDead && !unit.isDestroyed && !unit.IsNeutralTarget())
						{
							totalremUnits++;
						}
					}                    
				}

				checkP1number = false;
			}

			// The first tick turns 1 into 2, so G_pincherNW1 spawns on the first tick after
			// OnStart. Later groups follow every 4 ticks up to 62, then the trapped convoys come
			// at 70 and 80.
			if(0 < pocketCloseTimer)
			{
				pocketCloseTimer++;
			}
            //NW
			if(pocketCloseTimer == 2)
			{
                spawnPincherGroup("G_pincherNW1");
			}

            if(pocketCloseTimer == 6)
            {
                spawnPincherGroup("G_pincherS1");
            }

			if(pocketCloseTimer == 10)
			{
                spawnPincherGroup("G_pincherNW2");
				ShowUnitGroup("G_dummy1");
			}

            if(pocketCloseTimer == 14)
            {
                spawnPincherGroup("G_pincherS2");
                ShowUnitGroup("G_dummy3");
            }

			if(pocketCloseTimer == 18)
			{
                spawnPincherGroup("G_pincherW1");
			}

            if(pocketCloseTimer == 22)
            {
                spawnPincherGroup("G_pincherSE1");
            }

			if(pocketCloseTimer == 26)
			{
                spawnPincherGroup("G_pincherW2");
				ShowUnitGroup("G_dummy2");
			}

            if(pocketCloseTimer == 30)
            {
                spawnPincherGroup("G_pincherSE2");
                ShowUnitGroup("G_dummy7");
            }

            if(pocketCloseTimer == 34)
            {
                spawnPincherGroup("G_pincherE1");
            }
            if(pocketCloseTimer == 38)
            {
                spawnPincherGroup("G_pincherE2");
            }
            if(pocketCloseTimer == 42)
            {
                spawnPincherGroup("G_pincherE3");
            }
            if(pocketCloseTimer == 46)
            {
                spawnPincherGroup("G_pincherE4");
                var emptyGroup = CallAirStrike(AircraftType.Recon,  "L_obj4_airReconP5", PlayerId.Player5);
                ShowUnitGroup("G_dummy5");
            }

			if(pocketCloseTimer == 50)
			{
                spawnPincherGroup("G_pincherN1");
			}

			if(pocketCloseTimer == 54)
			{
                spawnPincherGroup("G_pincherN2");
			}

			if(pocketCloseTimer == 58)
			{
                spawnPincherGroup("G_pincherN3");
			}

			if(pocketCloseTimer == 62)
			{
                spawnPincherGroup("G_pincherN4");
				ShowUnitGroup("G_dummy4");
			}

            // G_trapped1 is revealed and driven along Path01 as a convoy. OnUnitEnteredLocation
            // halts the whole group when any member reaches L_obj4_truck1.
            if(pocketCloseTimer == 70)
			{
				//trapped 1
				ShowUnitGroup("G_trapped1");
                StartConvoyOnPath("G_trapped1", "Path01", 4.0f, MoveMode.EdgeWalk, ConvoyOptions.None);
				ShowUnitGroup("G_dummy6");//just to indicate which group dies first in debug text.
			}

			// Ten ticks after trapped 1, G_trapped2 follows on Path02 and is halted at
			// L_obj4_truck2.
			if(pocketCloseTimer == 80)
			{
				//trapped 2 after trapped 1
				ShowUnitGroup("G_trapped2");
                StartConvoyOnPath("G_trapped2", "Path02", 4.0f, MoveMode.EdgeWalk, ConvoyOptions.None);
			}
        }//20frames
    }//update

    /// <summary>
    /// Maps a pincher group name to its side, spawn location and target. NW, W and N groups take
    /// the canadian branch (Player7); S, SE and E groups take the other branch (Player2). Groups
    /// are paired on spawn points, e.g. N1 and N2 at L_obj4_N_a. Unknown names create nothing.
    /// </summary>
    internal void spawnPincherGroup(string groupName)
    {
        if(groupName == "G_pincherNW1")
        {
            createNsendPincerGroup(true, "L_obj4_NW", "G_pincherNW1", "L_obj4_targetNW1");
        }
        else if(groupName == "G_pincherNW2")
        {
            createNsendPincerGroup(true, "L_obj4_NW", "G_pincherNW2", "L_obj4_targetNW2");
        }
        else if(groupName == "G_pincherW1")
        {
            createNsendPincerGroup(true, "L_obj4_W", "G_pincherW1", "L_obj4_targetW1");
        }
        else if(groupName == "G_pincherW2")
        {
            createNsendPincerGroup(true, "L_obj4_W", "G_pincherW2", "L_obj4_targetW2");
        }
        else if(groupName == "G_pincherS1")
        {
            createNsendPincerGroup(false, "L_obj4_S", "G_pincherS1", "L_obj4_targetS1");
        }
        else if(groupName == "G_pincherS2")
        {
            createNsendPincerGroup(false, "L_obj4_S", "G_pincherS2", "L_obj4_targetS2");
        }
        else if(groupName == "G_pincherSE1")
        {
            createNsendPincerGroup(false, "L_obj4_SE", "G_pincherSE1", "L_obj4_targetSE1");
        }
        else if(groupName == "G_pincherSE2")
        {
            createNsendPincerGroup(false, "L_obj4_SE", "G_pincherSE2", "L_obj4_targetSE2");
        }
        else if(groupName == "G_pincherE1")
        {
            createNsendPincerGroup(false, "L_obj4_E", "G_pincherE1", "L_obj4_targetE1");
        }
        else if(groupName == "G_pincherE2")
        {
            createNsendPincerGroup(false, "L_obj4_E", "G_pincherE2", "L_obj4_targetE2");
        }
        else if(groupName == "G_pincherE3")
        {
            createNsendPincerGroup(false, "L_obj4_E", "G_pincherE3", "L_obj4_targetE3");
        }
        else if(groupName == "G_pincherE4")
        {
            createNsendPincerGroup(false, "L_obj4_E", "G_pincherE4", "L_obj4_targetE4");
        }
        else if(groupName == "G_pincherN1")
        {
            createNsendPincerGroup(true, "L_obj4_N_a", "G_pincherN1", "L_obj4_targetN1");
        }
        else if(groupName == "G_pincherN2")
        {
            createNsendPincerGroup(true, "L_obj4_N_a", "G_pincherN2", "L_obj4_targetN2");
        }
        else if(groupName == "G_pincherN3")
        {
            createNsendPincerGroup(true, "L_obj4_N_b", "G_pincherN3", "L_obj4_targetN3");
        }
        else if(groupName == "G_pincherN4")
        {
            createNsendPincerGroup(true, "L_obj4_N_b", "G_pincherN4", "L_obj4_targetN4");
        }
    }

    /// <summary>
    /// Creates three tanks under groupName at creatLoc, then attack-moves the whole group to
    /// sendLoc. Because the group name is reused, a respawned group gets the same target as the
    /// original.
    /// </summary>
    internal void createNsendPincerGroup(bool canadian, string creatLoc, string groupName, string sendLoc)
    {
        if(canadian)
        {
			CreateUnit(m.gbChurchill, creatLoc, PlayerId.Player7, groupName, Mission.CreateUnitFlags.None);
			CreateUnit(m.gbFirefly, creatLoc, PlayerId.Player7, groupName, Mission.CreateUnitFlags.None);
			CreateUnit(m.gbCromwell, creatLoc, PlayerId.Player7, groupName, Mission.CreateUnitFlags.None);
        }
        else
        {
			CreateUnit(m.usJackson, creatLoc, PlayerId.Player2, groupName, Mission.CreateUnitFlags.None);
			CreateUnit(m.usHellcat, creatLoc, PlayerId.Player2, groupName, Mission.CreateUnitFlags.None);
			CreateUnit(m.usSherman, creatLoc, PlayerId.Player2, groupName, Mission.CreateUnitFlags.None);
        }
        AttackMoveToLocation(groupName, sendLoc, MoveMode.Directional | MoveMode.EdgeWalk);
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // A Player1 unit reaching the escape zone is handed to Player3 and sent to the exit, which
        // takes it out of the Player1 count used for victory.
        if(locationName == "L_obj4_escape")
        {
            if(unit.state.player == PlayerId.Player1)
            {
                unit.state.player = PlayerId.Player3;
                MoveToLocation(unit, "L_convoy1-2exit");
				m.atLeastOneEscaped = true;
                MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;//don't trigger defeat when no player unit(since enemy bomber doesn't count) and the mission statement says player need to escape at least one unit.
                // Forces a recount on the next tick, since this unit has just left Player1.
                checkP1number = true;
            }
        }
        else if(locationName == "L_convoy1-2exit")
        {
            // Any Player3 unit reaching the exit is removed from the map, including player units
            // that escaped.
            if(unit.state.player == PlayerId.Player3)
            {
                RemoveUnit(unit);
            }
        }
        else if(locationName == "L_obj4_truck1")
        {
            // Any member of G_trapped1 entering the zone stops every unit in the group, so the
            // convoy halts together.
            if(unit.unitGroup && unit.unitGroup.name == "G_trapped1")
            {
				UnitGroup group = GetUnitGroup("G_trapped1");
				foreach (ServerUnit unit1 in group.units)
				{
					StopUnit(unit1);
				}
            }
        }
        else if(locationName == "L_obj4_truck2")
        {
            if(unit.unitGroup && unit.unitGroup.name == "G_trapped2")
            {
				UnitGroup group = GetUnitGroup("G_trapped2");
				foreach (ServerUnit unit1 in group.units)
				{
					StopUnit(unit1);
				}
            }
        }
    }//entered location

    /// <summary>
    /// Any wiped group whose name contains pincher is recreated with the same name, side, spawn and
    /// target. With no limit on this, the pocket keeps refilling.
    /// </summary>
    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        //respawn wiped out pincher group.
        if(wipedGroup.name.Contains("pincher"))
        {
            spawnPincherGroup(wipedGroup.name);
        }
    }
    /// <summary>
    /// Set by deaths and escapes and consumed by the periodic check, so the Player1 count runs at
    /// most once per tick and only after something changed.
    /// </summary>
    bool checkP1number = false;//to unburden server update
    public override void OnUnitDied(ServerUnit unit)
    {
        // Any death sets the flag, not only a Player1 death, so every death leads to a recount.
        checkP1number = true;

        if(unit.state.player == PlayerId.Player1)
        {
            checkP1number = true;
        }
    }
}//Obj4
