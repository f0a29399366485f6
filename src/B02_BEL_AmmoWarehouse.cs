/*
 * Drives the B02_BEL objective of destroying the main warehouse. OnStart registers the objective
 * with the mission, arms the explosion location, marks the warehouse and collects the 88 mm flak
 * guns of one group. OnServerUpdate plays a one-time warning when Player1 sees one of those guns.
 * OnUnitDied turns a TNT death inside the location into the warehouse losing its hp, and it
 * completes the objective when the warehouse dies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class B02_BEL_AmmoWarehouse : ObjectiveLogic
{
    private B02_BEL m;
    private Marker objectiveMarker;
    /// <summary>
    /// Set when the flak warning first plays; once set, OnServerUpdate skips the scan.
    /// </summary>
    private bool flak_eightyeight_spotted;
    private List<ServerUnit> flak_eightyeight = new List<ServerUnit>();

    public override void OnStart()
    {
        m = (B02_BEL)MonoBehaviourSingleton<Mission>.instance;
        m.blowUpWarehouse = objective;

        GetLocation("L_AmmoWareHouse_Explosion").activeLocation = true;

        objectiveMarker = objective.AddMarker(m.mainWarehouse.ServerPosition, MarkerType.Destroy, MarkerSize.Large);

        // The text changes only if at least one player unit carries TNT when the objective starts.
        bool hasPlayerTNT = false;
        foreach (ServerUnit su in m.playerUnits)
        {
            if(su.state.resources.tnt > 0)
            {
                hasPlayerTNT = true;
                break;
            }
        }
        if(hasPlayerTNT)
        {
            UpdateObjectiveText("b02_10");
        }
        

        foreach (var su in GetUnitGroup("G_warehouse_1").units)
        {
            // Matched by substring, so any unit of the group whose name contains this text is
            // collected.
            if(su.name.Contains("88mm_Flak36"))
            {
                flak_eightyeight.Add(su);
            }
        }
    }

    public override void OnServerUpdate()
    {
        // Runs only on frames where the mission's counter reads zero.
        if (m.serverFrameCount == 0 && !flak_eightyeight_spotted)
        {
            foreach (var su in flak_eightyeight)
            {
                if (su.IsVisible(PlayerId.Player1) && !MonoBehaviourSingleton<MissionHelper>.instance.missionChatterUsed)
                {
                    flak_eightyeight_spotted = true;

                    MissionChatter(Portrait.US_AirbSgt, "b02_officer_01_aw", 0f, 2f, MissionVoiceMode.Normal);
                    DelayCall(2f, () =>
                    {
                        SendMinimapWarning(MinimapWarningType.Normal, MissionHelper.GetUnitsCenter("G_warehouse_1"));
                    });
                }
            }
        }
    }

    public override void OnUnitDied(ServerUnit unit)
    {
        // The location is disabled right after the first matching TNT death, so only that death
        // zeroes the warehouse's hp. The hp write is deferred to the next frame.
        if (unit.prototype == m.tnt && GetLocation("L_AmmoWareHouse_Explosion").IsInLocation(unit.ServerPosition))
        {
            DelayCallNextFrame(()=> 
            {
                m.mainWarehouse.state.hp = 0;
            });
            DisableLocation("L_AmmoWareHouse_Explosion");
            Debug.Log(">>> TNT exploded near the ammo supply!!! <<<");
        }

        if(unit == m.mainWarehouse)
        {
            objectiveMarker.Destroy();
            m.OnObjectiveCompleted(objective);

            Debug.Log(">>> Warehouse destroyed! <<<");
        }
    }

    
}
