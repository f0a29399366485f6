/// <summary>
/// Tracks the first phase as a whole. At start it enlarges the play area and sends the airfield 1
/// and long infantry patrols out. On ticks where the mission counter is zero, it waits for
/// objectives 3, 4 and 5 to set their flags, then succeeds and plays a chatter. Chatter-end
/// handling moves the state from 2 through 4 in one call and sets obj2Completed, which the mission
/// tick uses to start phase 3.
/// </summary>
public class B03_DesertRaid_Obj2 : ObjectiveLogic
{
    private B03_DesertRaid m;
    private int stateObj2;

    public override void OnStart()
    {
        stateObj2 = 1;
        m = (B03_DesertRaid)MonoBehaviourSingleton<Mission>.instance;

        IncreaseLevelLimits();

        for (int i = 0; i < 4; ++i)
        {
            AttackMoveOnPath(m.airf1PatGroup[i], "P_LoopPatrolAirf1", MoveMode.Patrol);
        }

        AttackMoveOnPath(GetUnitGroup("G_LongPatrol"), "P_longInfPat", MoveMode.Patrol);
    }

    public override void OnServerUpdate()
    {
        if(m.serverFrameCount == 0 && stateObj2 == 1)
        {
            if (!m.obj2Completed && m.obj3Completed && m.obj4Completed && m.obj5Completed)
            {
                stateObj2 = 2;
                SetObjectiveSuccess();
                MissionChatter(Portrait.GB_LRDG_Officer, "al04_ltnt08", 0f, 2f, MissionVoiceMode.Normal);
            }
        }
    }

    public override void OnChatterEnded()
    {
        if(stateObj2 == 2)
        {
            stateObj2 = 3;
            MissionChatter(Portrait.GB_LRDG_Officer, "b3_brit_sgt03", 0f, 4f, MissionVoiceMode.Normal);
        }
        if(stateObj2 == 3)
        {
            stateObj2 = 4;
            m.obj2Completed = true;
            DestroyObjective();
        }
    }
}
