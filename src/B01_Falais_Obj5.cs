/*
 * Holds the objective of taking the fort's PzIV. Every 20 server frames, checkpzIV tests the
 * tank's crew count, and the first time it is at least one, the marker is removed, the objective
 * succeeds and Sergeant_12 plays. When that line ends, B01_Falais_Obj6 is created and this
 * objective destroys itself.
 */
using System;
using Kite;

[Serializable]
public class B01_Falais_Obj5 : ObjectiveLogic
{
    private B01_Falais m;
    private bool obj5pzIVcaptured = false;
    private Marker obj5_1Marker = new Marker();

    public override void OnStart()
    {

        this.m = ((B01_Falais)Mission.instance);
        this.obj5_1Marker = this.objective.AddMarker("Loc_Obj_4_1", MarkerType.Normal, MarkerSize.Small);
        this.SendMinimapWarning(MinimapWarningType.POI, "Loc_Obj_4_1");

    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20 != 0)
        {
            return;
        }

        //Capture of Fort, start of mission success
        if (!obj5pzIVcaptured)
        {
            checkpzIV();
        }

    }

    public void checkpzIV()
    {
        if (m.pzIV.crewManager.units.Count >= 1)
        {
            this.obj5_1Marker.Destroy();
            // Stops the update from calling checkpzIV again.
            this.obj5pzIVcaptured = true;
            SetObjectiveSuccess();
            MissionChatter(Portrait.US_Sergeant, "B01_Falais_Sergeant_12");
        }

        
    }

    //Start next Objective after the chatter of sergeant
    public override void OnChatterEnded()
    {
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "B01_Falais_Sergeant_12")
        {
            CreateObjective<B01_Falais_Obj6>("B01_Falais_Obj6");

            this.DestroyObjective();
        }
    }
}
