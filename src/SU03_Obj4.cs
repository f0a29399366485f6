using System;
using System.Collections.Generic;

/// <summary>
/// Takes the two factory halls, each in two halves. A marker stands on every half until all enemy
/// groups of that hall whose names end in that half are wiped out; with all four cleared the
/// objective succeeds.
/// </summary>
[Serializable]
public class SU03_Obj4 : ObjectiveLogic
{
    private static readonly string[] areaLocations = { "L_obj4_hall1_1", "L_obj4_hall1_2", "L_obj4_hall2_1", "L_obj4_hall2_2" };

    public override void OnStart()
    {
        this.m = (SU03)MonoBehaviourSingleton<Mission>.instance;
        this.areaGroups = new List<UnitGroup>[areaLocations.Length];
        for (int i = 0; i < areaLocations.Length; i++)
        {
            // Even areas hold a hall's first half, odd areas its second half.
            List<UnitGroup> hall = i < 2 ? this.m.obj4hall1 : this.m.obj4hall2;
            bool secondHalf = (i & 1) == 1;
            this.areaGroups[i] = hall.FindAll(g => g.name.Contains("secondHalf") == secondHalf);
        }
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
        if (this.m.obj4Complete)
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
        this.m.obj4Complete = true;
        base.SetObjectiveSuccess();
        this.closingChatter = (this.m.obj1Complete && this.m.obj2Complete && this.m.obj3Complete) ? "su03_cmdr16" : "cmd_generic03";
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
