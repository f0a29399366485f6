/// <summary>
/// Tracks the second phase as a whole. On zero-counter ticks it waits until objectives 7, 8, 9 and
/// 10 have set their flags, then succeeds and plays a chatter. Chatter-end handling moves its state
/// from 2 through 4 in one call. It starts a second line and sets obj6Completed, which the mission
/// tick turns into objective 11.
/// </summary>
public class B03_DesertRaid_Obj6 : ObjectiveLogic
{
    private B03_DesertRaid m;
    private int stateObj7;

    public override void OnStart()
    {
        m = (B03_DesertRaid)MonoBehaviourSingleton<Mission>.instance;
        stateObj7 = 1;
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount == 0 && stateObj7 == 1)
        {
            if (!m.obj6Completed && m.obj7Completed && m.obj8Completed && m.obj9Completed && m.obj10Completed)
            {
                stateObj7 = 2;
                SetObjectiveSuccess();
                MissionChatter(Portrait.GB_LRDG_Officer, "al04_ltnt08", 0f, 2f, MissionVoiceMode.Normal);
            }
        }
    }

    public override void OnChatterEnded()
    {
        if (stateObj7 == 2)
        {
            stateObj7 = 3;
            MissionChatter(Portrait.GB_LRDG_Officer, "b3_brit_sgt04", 0f, 5f, MissionVoiceMode.Normal);
        }
        if (stateObj7 == 3)
        {
            stateObj7 = 4;
            m.obj6Completed = true;
            DestroyObjective();
        }
    }
}
