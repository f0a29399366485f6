/*
 * Drives the first Tobruk objective: three attack markers are placed, and wiping out any one of
 * the three trench groups completes it. It ticks on the mission's 20-update cadence and plays the
 * pilot line on the eighth tick. After the success chatter ends, it hands over to Obj2. When the
 * pilot line ends, Player1 gets recon and tactical bomber support, which the mission tracks for
 * its trench-cover logic.
 */
using UnityEngine;

[System.Serializable]
public class Addon4_AX02_Tobruk_Obj1 : ObjectiveLogic
{
    private Addon4_AX02_Tobruk m;
    private Marker obj1Marker1 = new Marker();
    private Marker obj1Marker2 = new Marker();
    private Marker obj1Marker3 = new Marker();
    private ulong obj1TimerSec = 0uL;
    private bool obj1Success;

    public override void OnStart()
    {
        m = (Addon4_AX02_Tobruk)MonoBehaviourSingleton<Mission>.instance;
        this.obj1Marker1 = this.objective.AddMarker("Loc_Obj1_1", MarkerType.Attack, MarkerSize.Large);
        this.obj1Marker2 = this.objective.AddMarker("Loc_Obj1_2", MarkerType.Attack, MarkerSize.Large);
        this.obj1Marker3 = this.objective.AddMarker("Loc_Obj1_3", MarkerType.Attack, MarkerSize.Large);
        // Re-enables the player defeat that the mission turned off during setup.
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount % 20uL != 0uL)
        {
            return;
        }

        this.obj1TimerSec += 1uL;
        if (this.obj1TimerSec == 8uL)
        {
            this.MissionChatter(Portrait.GE_Pilot, "A4_AX02_Pilot_01", 2f, 2f, MissionVoiceMode.Normal);
        }
        // The flag is cleared after handling, so this runs once for each qualifying wipe-out.
        if (this.obj1Success)
        {
            this.MissionChatter(Portrait.GE_Commander_desert, "A4_AX02_Cmdr_03", 2f, 2f, MissionVoiceMode.Normal);
            this.obj1Marker1.Destroy();
            this.obj1Marker2.Destroy();
            this.obj1Marker3.Destroy();
            this.SetObjectiveSuccess();
            this.obj1Success = false;
        }
    }

    public override void OnUnitDied(ServerUnit unit)
    {
        // The flag lives on the mission, so the line plays only for the first dead unit whose name
        // contains "Mine".
        if (m.firstMine)
        {
            return;
        }
        if (unit.name.Contains("Mine"))
        {
            m.firstMine = true;
            this.MissionChatter(Portrait.GE_Rifleman_desert, "A4_AX02_Soldier_01", 2f, 2f, MissionVoiceMode.Normal);
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        // Any one of the three groups is enough. The success itself is handled on the next tick in
        // OnServerUpdate.
        if (wipedGroup.name == "G_P2_Obj1_1" || wipedGroup.name == "G_P2_Obj1_2" || wipedGroup.name == "G_P2_Obj1_3")
        {
            obj1Success = true; // one of the trench is clear
            if (wipedGroup.name == "G_P2_Obj1_1")
            {
                m.obj1BreakPoint = 1;
            }
            if (wipedGroup.name == "G_P2_Obj1_2")
            {
                m.obj1BreakPoint = 2;
            }
            if (wipedGroup.name == "G_P2_Obj1_3")
            {
                m.obj1BreakPoint = 3;
            }
        }
    }

    public override void OnChatterEnded()
    {
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "A4_AX02_Cmdr_03")
        {
            // Order: hide this objective, create Obj2, then destroy this one.
            this.HideObjective();
            this.CreateObjective<Addon4_AX02_Tobruk_Obj2>("A4_AX02_Obj_02");
            this.DestroyObjective();
        }
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "A4_AX02_Pilot_01")
        {
            this.AddAirSupport(PlayerId.Player1, AircraftType.Recon, 3, 3);
            this.AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 1, 1);
        }
    }
}
