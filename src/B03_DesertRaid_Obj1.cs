/// <summary>
/// Runs the find-and-capture-the-oasis objective. stateObj1 moves from 1 to 2 when a Player1 unit
/// enters the proximity location. It moves to 3 when the defender group is wiped out, which also
/// sets the mission's oasisActive flag. Chatter-end handling then takes it through 4 to 5. At that
/// point the objective is deleted and objectives 2 to 5 are created, with their handles stored on
/// the mission.
/// </summary>
public class B03_DesertRaid_Obj1 : ObjectiveLogic
{
    private B03_DesertRaid m;
    private int stateObj1;
    private Marker markerObj1;

    public override void OnStart()
    {
        stateObj1 = 1;
        m = (B03_DesertRaid)MonoBehaviourSingleton<Mission>.instance;

        markerObj1 = objective.AddMarker("L_OasisMarkFind", MarkerType.Examine, MarkerSize.Large);

        // Hands the core group to Player1 as soon as the objective starts.
        SetPlayerForUnitGroup(m.coreGroup, PlayerId.Player1);
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (stateObj1 == 1)
        {
            if (unit.state.player == PlayerId.Player1 && locationName == "L_OasisProximity")
            {
                stateObj1 = 2;
                // The trigger is disabled and the examine marker is replaced by an attack marker
                // on the capture point.
                DisableLocation("L_OasisProximity");
                markerObj1.Destroy();
                markerObj1 = objective.AddMarker("L_OasisMarkCapture", MarkerType.Attack, MarkerSize.Large);
                UpdateObjectiveText("b3_obj1updated");

                MissionChatter(Portrait.GB_LRDG_Officer, "a4_al01_sergeant02", 0f, 2f, MissionVoiceMode.Normal);
            }
        }
        
    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        // Guarded by oasisActive, so a second wipe-out report changes nothing.
        if(!m.oasisActive && wipedGroup == m.oasisDefGroup)
        {
            stateObj1 = 3;
            m.oasisActive = true;
            MissionChatter(Portrait.GB_LRDG_Officer, "al04_ltnt08", 0f, 2f, MissionVoiceMode.Normal);
        }
    }

    public override void OnChatterEnded()
    {
        // Handling state 3 sets 4, so the next check passes in the same call. The success chatter
        // is started and the follow-up objectives are created together.
        if(stateObj1 == 3)
        {
            stateObj1 = 4;
            SetObjectiveSuccess();
            MissionChatter(Portrait.GB_LRDG_Officer, "b3_brit_sgt02", 1f, 6f, MissionVoiceMode.Normal);
        }
        if(stateObj1 == 4)
        {
            stateObj1 = 5;
            DeleteObjective();
            m.pointerObj2 = CreateObjective<B03_DesertRaid_Obj2>("b3_obj2");
            m.pointerObj3 = CreateObjective<B03_DesertRaid_Obj3>("b3_obj3", 0, B03_DesertRaid.MaxAirplanes);
            m.pointerObj4 = CreateObjective<B03_DesertRaid_Obj4>("b3_obj4", 0, B03_DesertRaid.MaxFuel);
            m.pointerObj5 = CreateObjective<B03_DesertRaid_Obj5>("b3_obj5", 0, B03_DesertRaid.MaxAmmo);
            DestroyObjective();
        }
    }
}
