using System;
using System.Collections.Generic;

/// <summary>
/// Clears both river banks, the trenches behind them and the hall entrance. Each area has a marker
/// that goes once every enemy group SU03 sorted into its list is wiped out; with all five cleared
/// the objective succeeds.
/// </summary>
[Serializable]
public class SU03_Obj3 : ObjectiveLogic
{
    private static readonly string[] areaLocations = { "L_obj3_rightBank", "L_obj3_rightBack", "L_obj3_leftBack", "L_obj3_leftBank", "L_obj3_enterHall" };

    public override void OnStart()
    {
        this.m = (SU03)MonoBehaviourSingleton<Mission>.instance;
        this.areaGroups = new List<UnitGroup>[] { this.m.obj3RightGroups, this.m.obj3backRight, this.m.obj3backLeft, this.m.obj3LeftGroups, this.m.obj3Hall };
        this.markers = new Marker[areaLocations.Length];
        for (int i = 0; i < areaLocations.Length; i++)
        {
            this.markers[i] = base.objective.AddMarker(areaLocations[i], MarkerType.Attack, MarkerSize.Large);
        }
        CheckAreas(null);
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        CheckAreas(unitGroup);
    }

    /// <summary>
    /// The wiped-out group is passed in because its isWipedOut flag is set only after this hook.
    /// </summary>
    private void CheckAreas(UnitGroup wipedOut)
    {
        if (this.m.obj3Complete)
        {
            return;
        }
        bool allCleared = true;
        for (int i = 0; i < this.markers.Length; i++)
        {
            if (this.markers[i] == null)
            {
                continue;
            }
            if (this.areaGroups[i].TrueForAll(g => g == wipedOut || g.isWipedOut))
            {
                this.markers[i].Destroy();
                this.markers[i] = null;
            }
            else
            {
                allCleared = false;
            }
        }
        if (!allCleared)
        {
            return;
        }
        this.m.obj3Complete = true;
        base.SetObjectiveSuccess();
        this.closingChatter = (this.m.obj1Complete && this.m.obj2Complete && this.m.obj4Complete) ? "su03_cmdr16" : "cmd_generic03";
        base.MissionChatter(Portrait.SU_Commander, this.closingChatter, 0f, 2f, MissionVoiceMode.Normal);
    }

    public override void OnChatterEnded()
    {
        if (this.closingChatter != null && MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == this.closingChatter)
        {
            if (this.closingChatter == "su03_cmdr16")
            {
                MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
            }
            DestroyObjective();
        }
    }

    private SU03 m;
    private List<UnitGroup>[] areaGroups;
    private Marker[] markers;
    private string closingChatter;
}
