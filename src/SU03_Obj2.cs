using System;

/// <summary>
/// Breaks the German front line: complete once every enemy group SU03 sorted into obj2FrontGroups
/// is wiped out. The closing radio line follows the same rule as the entrance objective.
/// </summary>
[Serializable]
public class SU03_Obj2 : ObjectiveLogic
{
    public override void OnStart()
    {
        this.m = (SU03)MonoBehaviourSingleton<Mission>.instance;
        CheckFront(null);
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
        CheckFront(unitGroup);
    }

    /// <summary>
    /// The wiped-out group is passed in because its isWipedOut flag is set only after this hook.
    /// </summary>
    private void CheckFront(UnitGroup wipedOut)
    {
        if (this.m.obj2Complete || !this.m.obj2FrontGroups.TrueForAll(g => g == wipedOut || g.isWipedOut))
        {
            return;
        }
        this.m.obj2Complete = true;
        base.SetObjectiveSuccess();
        this.closingChatter = (this.m.obj1Complete && this.m.obj3Complete && this.m.obj4Complete) ? "su03_cmdr16" : "cmd_generic03";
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
    private string closingChatter;
}
