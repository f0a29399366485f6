///     RANDOM SLOT C - HOLD THIS POSITION (20 %) 

public class Addon2_US01_Guadalcanal_Obj5 : ObjectiveLogic
{
    private Addon2_US01_Guadalcanal m;
    private int stateObj5;
    /// <summary>
    /// Tick counter that starts at 1 and rises by one each 20-frame tick. Waves appear when it
    /// reaches 5, 70, 140 and 210.
    /// </summary>
    private int timerObj5;
    /// <summary>
    /// Ticks between the starts of waves 2, 3 and 4, counted as multiples of this value.
    /// </summary>
    private const int DelayAtom = 70;
    private Marker markerObj5;
    /// <summary>
    /// Each wave's wipe is recorded once, and success needs all four flags.
    /// </summary>
    private bool attack1Wiped;
    private bool attack2Wiped;
    private bool attack3Wiped;
    private bool attack4Wiped;

    public override void OnStart()
    {
        stateObj5 = 1;  
        m = (Addon2_US01_Guadalcanal)MonoBehaviourSingleton<Mission>.instance;
        markerObj5 = objective.AddMarker("L_obj5", MarkerType.Defend, MarkerSize.Large);
        timerObj5 = 1;
    }

    public override void OnServerUpdate()
    {
        // timerObj5 never drops to 0, so the counter keeps rising after the last wave with no
        // further effect.
        if (m.serverFrameCount % 20UL == 0UL && timerObj5 > 0)
        {
            timerObj5++;
            if (timerObj5 == 5)
            {
                ShowUnitGroup("G_JP_obj5_1", true);
                AttackMoveToLocation("G_JP_obj5_1", "L_obj5_1target", MoveMode.EdgeWalk);
            }

            else if (timerObj5 == DelayAtom)
            {
                ShowUnitGroup("G_JP_obj5_2", true);
                AttackMoveToLocation("G_JP_obj5_2", "L_obj5_2target", MoveMode.EdgeWalk);
            }

            else if (timerObj5 == 2 * DelayAtom)
            {
                ShowUnitGroup("G_JP_obj5_3", true);
                AttackMoveToLocation("G_JP_obj5_3", "L_obj5_3target", MoveMode.EdgeWalk);
            }

            else if (timerObj5 == 3 * DelayAtom)
            {
                ShowUnitGroup("G_JP_obj5_4", true);
                AttackMoveToLocation("G_JP_obj5_4", "L_obj5_4target", MoveMode.EdgeWalk);
            }
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        // The first wave's wipe queues two lines. OnChatterEnded has no branch for state 1, so
        // their ending changes nothing.
        if (!attack1Wiped && wipedGroup.name == "G_JP_obj5_1")
        {
            attack1Wiped = true;
            MissionChatter(Portrait.USMC_Rifle, "a2_us01_redneck_04");
            MissionChatter(Portrait.USMC_Sergeant, "a2_us01_sgt07");
        }

        if (!attack2Wiped && wipedGroup.name == "G_JP_obj5_2")
        {
            attack2Wiped = true;
            
        }

        if (!attack3Wiped && wipedGroup.name == "G_JP_obj5_3")
        {
            attack3Wiped = true;
            
        }

        if (!attack4Wiped && wipedGroup.name == "G_JP_obj5_4")
        {
            attack4Wiped = true;
            
        }

        // Success is possible only from state 1, so once a failure has begun (state 10) it can no
        // longer be overturned.
        if (stateObj5 == 1 && attack1Wiped && attack2Wiped && attack3Wiped && attack4Wiped)
        {
            stateObj5 = 2;
            markerObj5.Destroy();
            SetObjectiveSuccess();
            MissionChatter(Portrait.USMC_Commander, "a2_us01_cmdr04", 0f, 2f, MissionVoiceMode.Radio);
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // A Player2 unit reaching L_obj5_fail while the objective is open starts the failure.
        // State 10 blocks success, and the mission is lost when the commander's line ends.
        if (stateObj5 == 1 && unit.state.player == PlayerId.Player2 && locationName == "L_obj5_fail")
        {
            stateObj5 = 10;
            MissionChatter(Portrait.USMC_Commander, "a2_cmd_generic19", 0f, 2f, MissionVoiceMode.Radio);
        }
    }

    /// <summary>
    /// State 2 leads to Obj6, and state 10 leads to failure and defeat. Each moves to a new state
    /// first so it runs once.
    /// </summary>
    public override void OnChatterEnded()
    {
        if (stateObj5 == 2)
        {
            stateObj5 = 3;
            CreateObjective<Addon2_US01_Guadalcanal_Obj6>("a2_us01_obj6");
            DestroyObjective();
        }
        
        else if (stateObj5 == 10)
        {
            stateObj5 = 11;
            SetObjectiveFailed();
            Defeat();
        }
    }
}
