/*
 * Holds the first objective after the opening cutscene. It wakes the player squad, turns player
 * defeat back on, plays the rifleman briefing, and creates B01_Falais_Obj2 when that line ends.
 * Losing any squad unit, or the medic condition in IsPlayerDied, fails it and calls Defeat after a
 * delay.
 */
using System;
using Kite;

[Serializable]
public class B01_Falais_Obj1 : ObjectiveLogic
{
    private B01_Falais m;
    private bool obj1Success = false;
    private bool objDefeat = false;

    public override void OnStart()
    {
        this.m = ((B01_Falais)Mission.instance);
        foreach (ServerUnit player in m.playerGroup.units)
        {
            player.state.isDumb = false;
        }
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
        //Briefing of the Rifleman
        MissionChatter(Portrait.US_Rifleman, "B01_Falais_Rifleman_02");
    }

    public override void OnServerUpdate()
    {
        // Shares the mission's frame counter, so the checks below run once per 20 server frames.
        if (m.serverFrameCount % 20 != 0)
        {
            return;
        }

        //Chatter and success for the First objective
        if (obj1Success)
        {
            MissionChatter(Portrait.GE_Commander_desert, "A4_AX02_Cmdr_03", 2f, 2f);
            this.SetObjectiveSuccess();
            obj1Success = false;
        }

        // objDefeat keeps this path from failing the objective more than once.
        if (!objDefeat && m.IsPlayerDied())
        {
            //Defeat by death of one unit
            objDefeat = true;
            this.SetObjectiveFailed();
            DelayCall(3f, delegate
            {
                Defeat();
            });
        }
    }

    public override void OnUnitDied(ServerUnit unit)
    {
        // Matches by reference against the squad list; defeat follows 5 s later.
        foreach (ServerUnit player in m.playerGroup.units)
        {
            if (player == unit)
            {
                objDefeat = true;
                this.SetObjectiveFailed();
                DelayCall(5f, delegate
                {
                    Defeat();
                });
            }
        }
    }

    //Start next Objective after the chatter of rifleman
    public override void OnChatterEnded()
    {
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "B01_Falais_Rifleman_02")
        {
            CreateObjective<B01_Falais_Obj2>("B01_Falais_Obj2");
        }
    }
}
