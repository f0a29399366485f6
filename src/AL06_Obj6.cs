/*
 * Runs the armour-destruction step. A slow-tick timer releases six enemy tank groups one after
 * another, and OnUnitDied counts convoy members 10 to 15 as they die. When armorAlive reaches 0 in
 * state 1, the objective succeeds, G_wave1 becomes a Defender group, AL06_Obj7 is created and
 * hideObj is set to 5 so AL06_Obj5 deletes itself. If a Player2 unit enters L_behindObj6 first,
 * the objective and the mission fail instead. Either outcome makes the state negative, which stops
 * the timer and the counting; the objective removes itself when hideObj reads 6.
 */
using UnityEngine;

[System.Serializable]
public class AL06_Obj6 : ObjectiveLogic
{
    int stateObj6;
    AL06 m;
    /// <summary>
    /// Only the first release compares against this constant; the later releases use the literals
    /// 26 to 78, each 13 apart.
    /// </summary>
    const uint Tankdelay = 13u;
    /// <summary>
    /// Starts at 1 so the timer runs from OnStart; it rises once per slow tick, and 0 stops it.
    /// </summary>
    uint tankTimer = 1u;

    public override void OnStart()
    {
        m = (AL06)AL06.instance;
        stateObj6 = 1;
        m.tankCreateTimer = 5;
    }
    public override void OnServerUpdate()
    {
        // Slow Update
        if (m.serverFrameCount % 20 == 0)
        {
            // Delete Objective
            if (m.hideObj == 6)
            {
                m.hideObj = 0;
                DeleteObjective();
                DestroyObjective();
            }
            if (0 < stateObj6)
            {
                // Tank 1 Delay Logic - always counting, always on.
                if (0u < tankTimer)
                {
                    // Incremented before the comparisons: from 1 it reaches 13 on the twelfth slow
                    // tick, and each later tank follows 13 ticks after the previous one, the sixth
                    // at 78.
                    tankTimer++;
                }
                if (Tankdelay == tankTimer)
                {
                    // Release first tank
                    ChangeUnitGroupType("G_obj6_tank1", UnitGroup.UnitGroupType.Freelancer);
                    AttackMoveToLocation("G_obj6_tank1", "L_obj06B");
                }
                else if (26u == tankTimer)
                {
                    // release Second tank
                    GetUnitGroup("G_obj6_tank2").type = UnitGroup.UnitGroupType.Freelancer;
                    AttackMoveToLocation("G_obj6_tank2", "L_obj06B");
                }
                else if (39u == tankTimer)
                {
                    // release Third tank
                    GetUnitGroup("G_obj6_tank3").type = UnitGroup.UnitGroupType.Freelancer;
                    AttackMoveToLocation("G_obj6_tank3", "L_obj06B");
                }
                else if (52u == tankTimer)
                {
                    // release Fourth
                    GetUnitGroup("G_obj6_tank4").type = UnitGroup.UnitGroupType.Freelancer;
                    AttackMoveToLocation("G_obj6_tank4", "L_obj06C");
                }
                else if (65u == tankTimer)
                {
                    // release Fifth
                    GetUnitGroup("G_obj6_tank5").type = UnitGroup.UnitGroupType.Freelancer;
                    AttackMoveToLocation("G_obj6_tank5", "L_obj06A");
                }
                else if (78u == tankTimer)
                {
                    // release Sixth
                    GetUnitGroup("G_obj6_tank6").type = UnitGroup.UnitGroupType.Freelancer;
                    AttackMoveToLocation("G_obj6_tank6", "L_obj06C");

                    // recon Airstrike then stop this crap.
                    CallAirStrike(AircraftType.Recon, "L_p3_air_recon", PlayerId.Player3);
                    // Zero halts the increment above, so the release sequence and the recon
                    // airstrike happen only once.
                    tankTimer = 0u;
                }
            }
        }
    }
    public override void OnUnitDied(ServerUnit unit)
    {
        if (0 < stateObj6)
        {

            // Update Objective Text
            if (unit == m.convoyMember[10])
            {
                // ARMOR 1
                m.armorAlive -= 1;
                // Each armour death lowers armorAlive, raises armorDead and rewrites the objective
                // text; for example, counts of 6 and 0 become 5 and 1.
                m.armorDead += 1;
                UpdateObjectiveText(objective, "al06_obj06", new object[] { m.armorAlive, m.armorDead });
            }
            else if (unit == m.convoyMember[11])
            {
                // ARMOR 2
                m.armorAlive -= 1;
                m.armorDead += 1;
                UpdateObjectiveText(objective, "al06_obj06", new object[] { m.armorAlive, m.armorDead });
            }
            else if (unit == m.convoyMember[12])
            {
                // ARMOR 3
                m.armorAlive -= 1;
                m.armorDead += 1;
                UpdateObjectiveText(objective, "al06_obj06", new object[] { m.armorAlive, m.armorDead });
            }
            else if (unit == m.convoyMember[13])
            {
                // ARMOR 4
                m.armorAlive -= 1;
                m.armorDead += 1;
                UpdateObjectiveText(objective, "al06_obj06", new object[] { m.armorAlive, m.armorDead });
            }
            else if (unit == m.convoyMember[14])
            {
                // ARMOR 5
                m.armorAlive -= 1;
                m.armorDead += 1;
                UpdateObjectiveText(objective, "al06_obj06", new object[] { m.armorAlive, m.armorDead });
            }
            else if (unit == m.convoyMember[15])
            {
                // ARMOR 6
                m.armorAlive -= 1;
                m.armorDead += 1;
                UpdateObjectiveText(objective, "al06_obj06", new object[] { m.armorAlive, m.armorDead });
            }

            // Check Success
            if ((stateObj6 == 1) && (0 == m.armorAlive))
            {

                // complete objective
                stateObj6 = -1;
                // Checked after every death, not only armour, but it acts only when armorAlive is
                // exactly 0 while still in state 1.
                SetObjectiveSuccess();
                DisableLocation("L_behindObj6");

                // Enable Guys
                ChangeUnitGroupType("G_wave1", UnitGroup.UnitGroupType.Defender);

                // next objective
                MissionChatter(Portrait.US_Commander, "al06_cmdr01");
                CreateObjective<AL06_Obj7>("al06_obj07");
                m.hideObj = 5;
            }
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if ((0 < stateObj6) && (unit.state.player == PlayerId.Player2) && (locationName == "L_behindObj6"))
        {
            // Enemies in Trigger, failed mission
            stateObj6 = -2;
            // Setting -2 blocks the success check and stops the tank timer.
            SetObjectiveFailed();
            m.missionFailed = true;
            MissionChatter(Portrait.US_Sergeant, "al06_sgt07");
        }
    }
}
