/*
 * Runs the first Kursk objective: it places a defend marker, gives three front groups to Player1,
 * then starts timed attack waves and reinforcements until the objective succeeds. Timing follows
 * the owning MP_kursk, acting only while its serverFrameCount is 0, once per 20 updates:
 * firstWaveTimerSec counts a preparation period, then waveTimerSec steps through checkpoints that
 * are multiples of DELAY. On success stateObj1 becomes 2 and a commander line is queued; when a
 * chatter ends, OnChatterEnded creates MP_kursk_Obj2 and destroys this objective. A marker is
 * removed either on schedule or when its attack group is wiped out.
 */
using UnityEngine;

[System.Serializable]
public class MP_kursk_Obj1 : ObjectiveLogic
{
    /// <summary>
    /// 1 while the front must be held, 2 from success until a chatter ends, and 3 once the next
    /// objective has been created.
    /// </summary>
    private int stateObj1;
    private Marker o1marker1;
    private Marker o1marker2;
    private Marker o1marker3;
    
    
    /// <summary>
    /// Holds the running mission, cast in OnStart; the cast throws if the active mission is not
    /// MP_kursk.
    /// </summary>
    private MP_kursk m;
    
    /// <summary>
    /// Wave clock in ticks, where 0 means stopped; the preparation count starts it at 1 and success
    /// sets it back to 0.
    /// </summary>
    private ulong waveTimerSec = 0;
    /// <summary>
    /// Preparation clock: it starts at 1 and rises one per tick, and reaching preptimeObj1 zeros it
    /// and arms waveTimerSec.
    /// </summary>
    private ulong firstWaveTimerSec = 1;
    /// <summary>
    /// Spacing for the wave checkpoints; each checkpoint is a multiple of this value, cast down to
    /// ulong.
    /// </summary>
    private ulong DELAY = 100;
    /// <summary>
    /// Because the preparation clock starts at 1, a value of 40 means 39 ticks, or 780 server
    /// updates, before the first wave.
    /// </summary>
    private ulong preptimeObj1 = 40;
    
	
    public override void OnStart()
    {        
        stateObj1 = 1;
        m = (MP_kursk)(MonoBehaviourSingleton<Mission>.instance);
        
        // Only the first defend marker is placed at the start; the second one is added on
        // schedule.
        o1marker1 = objective.AddMarker("L_obj1_1", MarkerType.Defend, MarkerSize.Large);

		SetPlayerForUnitGroup("G_su_front_AT (1)", PlayerId.Player1);
		SetPlayerForUnitGroup("G_su_front_inf (1)", PlayerId.Player1);
		SetPlayerForUnitGroup("G_su_front_ATrifle (1)", PlayerId.Player1);
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
				// A Player2 unit reaching L_front1 fails the objective and ends in defeat, but
				// only while stateObj1 is 1.
				if (stateObj1 == 1 && locationName == "L_front1" && unit.state.player == PlayerId.Player2)
        {
						SetObjectiveFailed();
						Defeat();
				}
    }
    
    public override void OnServerUpdate()
    {
				// MP_kursk zeros serverFrameCount every 20 updates, so this holds while the
				// counter sits at 0, once per cycle.
				if (m.serverFrameCount % 20 == 0)
				{
					if(0 < firstWaveTimerSec){
							firstWaveTimerSec++;

							// Reaching preptimeObj1 ends the preparation and arms the wave clock
							// at 1.
							if(firstWaveTimerSec == preptimeObj1){
									firstWaveTimerSec = 0;
									waveTimerSec = 1;
							}
					}
				}



				if (m.serverFrameCount % 20 == 0)
				{
							// This runs in the same call right after the preparation ends, so the
							// clock goes from 1 to 2 at once and the first wave starts on that
							// same tick.
							if (0 < waveTimerSec)
							{
									waveTimerSec++;
									// The else-if chain acts on at most one checkpoint per tick.
									// With DELAY at 100, the truncating casts give checkpoints at
									// 2, 100, 150, 170, 220, 320 and 370.
									if (waveTimerSec == 2)
									{
											ShowUnitGroup("G_ge_o1attack1_2", true);
											AttackMoveToLocation("G_ge_o1attack1_2", "L_ge_o1dest1", MoveMode.Normal, null);
											Debug.Log ("Timer: " + waveTimerSec + ". obj1, 1-2 indult\n");
									}
									else if (waveTimerSec == DELAY)
									{
											ShowUnitGroup("G_ge_o1attack1_3", true);
											AttackMoveToLocation("G_ge_o1attack1_3", "L_ge_o1dest1", MoveMode.Normal, null);
											Debug.Log ("Timer: " + waveTimerSec + ". obj1, 1-3 indult\n");
									}
									else if (waveTimerSec == (ulong)(1.5f * DELAY))
									{
											// OnUnitGroupWipedOut may already have removed this
											// marker, so it is null-checked and cleared.
											if (o1marker1 != null)
											{
													o1marker1.Destroy();
													o1marker1 = null;
											}
											ShowUnitGroup("G_o1reinf1", true);
											AttackMoveToLocation("G_o1reinf1", "L_obj1reinfEnd", MoveMode.Directional, null);
											MissionChatter(Portrait.SU_Commander, "cmd_reinf", 4.0f, 2f, MissionVoiceMode.Normal);
											Debug.Log ("Timer: " + waveTimerSec + ".bejött obj1 reinf1\n");
									}
									else if (waveTimerSec == (ulong)(1.7f * DELAY))
									{
											// The second defend marker appears 20 ticks after the
											// first reinforcement.
											o1marker2 = objective.AddMarker("L_obj1_2", MarkerType.Defend, MarkerSize.Large);
									}
									
									else if (waveTimerSec == (ulong)(2.2f * DELAY))
									{
										ShowUnitGroup("G_ge_o1attack2_1", true);
										AttackMoveToLocation("G_ge_o1attack2_1", "L_ge_o1dest2", MoveMode.Normal, null);

										Debug.Log ("Timer: " + waveTimerSec + ". obj1, 2-1 indult\n");
									}
									else if (waveTimerSec == (ulong)(3.2f * DELAY))
									{
											ShowUnitGroup("G_ge_o1attack2_2", true);
											AttackMoveToLocation("G_ge_o1attack2_2", "L_ge_o1dest2", MoveMode.Normal, null);
											Debug.Log ("Timer: " + waveTimerSec + ". obj1, 2-2 indult\n");
									}									
									
									else if (waveTimerSec == (ulong)(3.7f * DELAY))
									{
											// At checkpoint 370 the second marker is cleared, the
											// second reinforcement arrives, and the clock is
											// zeroed so it stops, before the objective is
											// completed.
											if (o1marker2 != null)
											{
													o1marker2.Destroy();
													o1marker2 = null;
											}
											ShowUnitGroup("G_o1reinf2", true);
											AttackMoveToLocation("G_o1reinf2", "L_obj1reinfEnd", MoveMode.Directional, null);
											MissionChatter(Portrait.SU_Commander, "cmd_reinf", 4.0f, 2f, MissionVoiceMode.Normal);
										
											Debug.Log ("Timer: " + waveTimerSec + ".bejött obj1 reinf2\n");	
										waveTimerSec = 0;
										// State 2 turns off the L_front1 defeat check and lets the
										// next finished chatter hand over to the following
										// objective.
										stateObj1 = 2;
										SetObjectiveSuccess();
								
								IncreaseLevelLimits ();

								MissionChatter (Portrait.SU_Commander, "su04_cmdr03", 0f, 2f, MissionVoiceMode.Normal);
									}
									else if (waveTimerSec == (ulong)(3.9f * DELAY))
									{
										o1marker3 = objective.AddMarker("L_obj1_3", MarkerType.Defend, MarkerSize.Large);
									}									
									else if (waveTimerSec == (ulong)(4.4f * DELAY))
									{
											ShowUnitGroup("G_ge_o1attack3_end", true);
											AttackMoveToLocation("G_ge_o1attack3_end", "L_ge_o1dest3", MoveMode.Normal, null);
											
											Debug.Log ("Timer: " + waveTimerSec + ". obj1, 3-3_end indult\n");
									}									
									else if (waveTimerSec == (ulong)(4.9f * DELAY))
									{
											if (o1marker3 != null)
											{
													o1marker3.Destroy();
													o1marker3 = null;
											}
											
										waveTimerSec = 0;
										stateObj1 = 2;
										SetObjectiveSuccess();

										IncreaseLevelLimits ();
												
										MissionChatter (Portrait.SU_Commander, "su04_cmdr03", 0f, 2f, MissionVoiceMode.Normal);
									}
						}
				}
    }
    
    public override void OnUnitGroupWipedOut(UnitGroup unitgroup)
    {
      // A wiped-out attack group removes its line's marker early; the null checks stop a later
      // scheduled removal from destroying it twice.
      if (unitgroup.name == "G_ge_o1attack1_3")
      {
				if (o1marker1 != null)
				{
					o1marker1.Destroy();
					o1marker1 = null;
		
					Debug.Log ("wipe tüntette el a mark1-et\n");
				}
      }
            else if (unitgroup.name == "G_ge_o1attack2_3")
            {
                if (o1marker2 != null)
                {
                    o1marker2.Destroy();
                    o1marker2 = null;
										Debug.Log ("wipe tüntette el a mark2-et\n");
                }
            }
            else if (unitgroup.name == "G_ge_o1attack3_end")
            {
                if (o1marker3 != null)
                {
										o1marker3.Destroy();
										o1marker3 = null;
										Debug.Log ("wipe tüntette el a mark3-at\n");
                }
						}
    }
    
    public override void OnChatterEnded()
    {
        // This runs only after success, and the state moves to 3 first so that another finished
        // chatter cannot create a second MP_kursk_Obj2.
        if (stateObj1 == 2)
        {
            stateObj1 = 3;
            this.CreateObjective<MP_kursk_Obj2>("su04_obj2", new object[0]);
            // The follow-up objective is created before this objective destroys itself.
            DestroyObjective();
        }
    }
}
