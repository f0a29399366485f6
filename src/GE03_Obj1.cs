/*
 * Handles the first GE03 objective. It marks the fuel station and checks on polling frames until
 * the mission has flagged both the fuel defenders and the fuel reinforcements as wiped. It then
 * succeeds and raises Player1's live supply trucks to at least 0.17 fuel. When the success chatter
 * ends, it creates GE03_Obj2.
 */
using System;
using UnityEngine;
using Kite;

[Serializable]
public class GE03_Obj1 : ObjectiveLogic
{
    /// <summary>
    /// 1 while waiting, 2 after success, 3 after hand-off; OnChatterEnded acts only at 2.
    /// </summary>
    private int         stateObj1;
    private Marker      markerObj1;
    private GE03        m;
    
    // Methods --------------------------------------------------------
    public override void OnStart ()
    {
        stateObj1 = 1;
        markerObj1 = objective.AddMarker ("L_fuelStation", MarkerType.Normal, MarkerSize.Large);
        m = (GE03)MonoBehaviourSingleton<Mission>.instance;

        Debug.Log (MonoBehaviourSingleton<GameLogic>.instance.frameCount+". frame, OBJ1 OnStart\n");
    }
    
    public override void OnServerUpdate (){

        if (m.serverFrameCount % 20 == 0)
        {
            if (stateObj1 == 1 && m.fuelDefWiped && m.fuelReinfWiped)
            {
                stateObj1 = 2;
                markerObj1.Destroy();
                SetObjectiveSuccess ();
                MissionChatter (Portrait.GE_Commander, "ge03_cmdr03");
                for (var i=0; i<MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count; i++)
				{
					var u = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];
					if (u.state.player == PlayerId.Player1 && u.prototype == m.supplyTruck && !u.isDead && !u.isDestroyed &&
					   u.state.resources.fuel < 0.17f) {
						u.state.resources.fuel = 0.17f;
					}
				}
            }
        }
    }

    public override void OnChatterEnded ()
    {
        if (stateObj1 == 2)
        {
            stateObj1 = 3;
            CreateObjective<GE03_Obj2> ("ge03_obj02");
            DestroyObjective();
        }
    }
}
