/*
 * Runs the final attack stage. On start it reveals four enemy strongpoint groups with Attack
 * markers plus supporting forces, sets one bridge unit's hp to zero, sends a reinforcement train,
 * and in the first challenge reveals extra groups. Wiping out each strongpoint clears its marker
 * and adds to a count. Whichever of obj3a or obj3c falls first also calls one more reinforcement
 * train, and clearing obj3c grants air support. When the count reaches four the objective
 * succeeds, and once the commander line ends, the mission's ratings and victory are triggered.
 */
using System.Collections.Generic;
using UnityEngine;

public class Addon3_SU02_Salla_Obj3 : ObjectiveLogic
{
    private Addon3_SU02_Salla m;

    /// <summary>
    /// 1 while strongpoints remain, 2 while the success line plays, and 3 after victory has been
    /// requested.
    /// </summary>
    private int stateObj3;

    /// <summary>
    /// Number of strongpoint groups wiped out, from 0 to 4. Each marker's null check keeps a group
    /// from being counted twice.
    /// </summary>
    private int wipedGroupNum;

    private Marker markerObj31;
    private Marker markerObj32;
    private Marker markerObj33;
    private Marker markerObj34;

    /// <summary>
    /// Set by whichever of obj3a or obj3c falls first, so reinforcement train 4 is called at most
    /// once.
    /// </summary>
    private bool wasLastReinf;

    public override void OnStart()
    {
        stateObj3 = 1;
        m = (Addon3_SU02_Salla)Mission.instance;
        if (m.GetCurrentChallenge() == ChallengeType.First)
        {
            ShowUnitGroup("G_challenge01", true);
            ShowUnitGroup("G_challenge02", true);
        }

        GetUnitByName("Finn_WoodenBridge_16x16_B").state.hp = 0f;

        IncreaseLevelLimits();

        ShowUnitGroup("G_FIN_obj3a", true);
        ShowUnitGroup("G_FIN_obj3b", true);
        ShowUnitGroup("G_FIN_obj3c", true);
        ShowUnitGroup("G_FIN_obj3d", true);

        ShowUnitGroup("G_FIN_obj3_extra1", true);
        ShowUnitGroup("G_FIN_obj3_extra2", true);
        ShowUnitGroup("G_FIN_obj3_extra3", true);

        ShowUnitGroup("G_FI_att_Balanced_FL", true);
        ShowUnitGroup("G_GE_reserve_FL", true);
        ShowUnitGroup("G_ATguns_DB", true);
        ShowUnitGroup("G_GE_PzGrds_DF", true);

        markerObj31 = objective.AddMarker("L_obj3a", MarkerType.Attack, MarkerSize.Large);
        markerObj32 = objective.AddMarker("L_obj3b", MarkerType.Attack, MarkerSize.Large);
        markerObj33 = objective.AddMarker("L_obj3c", MarkerType.Attack, MarkerSize.Large);
        markerObj34 = objective.AddMarker("L_obj3d", MarkerType.Attack, MarkerSize.Large);

        // reinforcements
        ShowUnitGroup(m.reinfGroup3, true);
        // Train for reinfGroup3, continued in Reinf3Unloaded. It sets the same shared cooldown
        // value as the earlier trains.
        CallTrain(m.trainSetup, "P_trainIn", "P_trainOut", PlayerId.Player3, m.reinfGroup3.units, Player.DeliveryFlags.DestroyOnDone, null, Reinf3Unloaded);
        m.trainCoolDown = 160;

        // kuolema
        if (m.kuolemaUnit != null)
        {
            // kuolemaUnit is optional on the mission; when it is present, it is activated from
            // this stage on.
            m.kuolemaUnit.SetActive(true);
        }
    }

    // reinforcement 3 (western side)
    private void Reinf3Unloaded(ServerUnit su, UnitCommand uc)
    {
        // Train callback that moves the group to L_reinf_dest03 and continues in Reinf3Arrived.
        MoveToLocation(m.reinfGroup3, GetLocation("L_reinf_dest03"), MoveMode.Normal, Reinf3Arrived);
    }

    private void Reinf3Arrived(UnitGroup ug)
    {
        // Copying before iterating, the backward loop and the ownership transfer follow the
        // earlier reinforcement pattern. Infantry, armor and SPAA end up in G_SU_reinf03inf.
        List<ServerUnit> units = new List<ServerUnit>();
        units.AddRange(m.reinfGroup3.units);
        foreach (ServerUnit su in units)
        {
            if (su.GetUnitType() == UnitType.Vehicle)
                su.crewManager.UnloadPassengers();
        }
        SetPlayerForUnitGroup(m.reinfGroup3, PlayerId.Player1);

        //  Soldiers down
        for (int i = m.reinfGroup3.units.Count - 1; 0 <= i; i--)
        {
            if (m.reinfGroup3.units[i].prototype.type == UnitType.Infantry || m.reinfGroup3.units[i].prototype.type == UnitType.Armor || m.reinfGroup3.units[i].prototype.subtype == Subtype.SPAA)
            {
                SetUnitGroup(m.reinfGroup3.units[i], "G_SU_reinf03inf");
            }
        }
        MoveToLocation("G_SU_reinf03inf", "L_reinf_dest03inf", MoveMode.Normal);
        MissionChatter(Portrait.SU_Commander, "cmd_reinf", 0, 2, MissionVoiceMode.Normal);
        SendMinimapWarning(MinimapWarningType.POI, "L_reinf_dest03");
    }

    // reinforcement 4 (northern side)
    private void Reinf4Unloaded(ServerUnit su, UnitCommand uc)
    {
        MoveToLocation(m.reinfGroup4, GetLocation("L_reinf_dest04"), MoveMode.Normal, Reinf4Arrived);
    }

    /// <summary>
    /// Reached only through the train that is called when obj3a or obj3c falls first.
    /// </summary>
    private void Reinf4Arrived(UnitGroup ug)
    {
        List<ServerUnit> units = new List<ServerUnit>();
        units.AddRange(m.reinfGroup4.units);
        foreach (ServerUnit su in units)
        {
            if (su.GetUnitType() == UnitType.Vehicle)
                su.crewManager.UnloadPassengers();
        }
        SetPlayerForUnitGroup(m.reinfGroup4, PlayerId.Player1);

        //  Soldiers down
        for (int i = m.reinfGroup4.units.Count - 1; 0 <= i; i--)
        {
            if (m.reinfGroup4.units[i].prototype.type == UnitType.Infantry || m.reinfGroup4.units[i].prototype.type == UnitType.Armor || m.reinfGroup4.units[i].prototype.subtype == Subtype.SPAA)
            {
                SetUnitGroup(m.reinfGroup4.units[i], "G_SU_reinf04inf");
            }
        }
        MoveToLocation("G_SU_reinf04inf", "L_reinf_dest04inf", MoveMode.Normal);
        MissionChatter(Portrait.SU_Commander, "cmd_reinf", 0, 2, MissionVoiceMode.Normal);
        SendMinimapWarning(MinimapWarningType.POI, "L_reinf_dest04");
    }

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        // Example: obj3b falls first (count 1, no train). Then obj3c falls (count 2, train 4
        // called, air support granted). Later obj3a falls (count 3, but wasLastReinf is already
        // set, so no second train).
        if (markerObj31 != null && wipedGroup.name == "G_FIN_obj3a")
        {
            markerObj31.Destroy();
            markerObj31 = null;
            wipedGroupNum++;
            if (!wasLastReinf)
            {
                wasLastReinf = true;
                // reinforcement 4 (northern side)
                ShowUnitGroup(m.reinfGroup4, true);
                CallTrain(m.trainSetup, "P_trainIn", "P_trainOut", PlayerId.Player3, m.reinfGroup4.units, Player.DeliveryFlags.DestroyOnDone, null, Reinf4Unloaded);
                m.trainCoolDown = 160;
            }
        }
        if (markerObj32 != null && wipedGroup.name == "G_FIN_obj3b")
        {
            markerObj32.Destroy();
            markerObj32 = null;
            wipedGroupNum++;
        }
        if (markerObj33 != null && wipedGroup.name == "G_FIN_obj3c")
        {
            markerObj33.Destroy();
            markerObj33 = null;
            wipedGroupNum++;
            if (!wasLastReinf)
            {
                wasLastReinf = true;
                // reinforcement 4 (northern side)
                ShowUnitGroup(m.reinfGroup4, true);
                CallTrain(m.trainSetup, "P_trainIn", "P_trainOut", PlayerId.Player3, m.reinfGroup4.units, Player.DeliveryFlags.DestroyOnDone, null, Reinf4Unloaded);
                m.trainCoolDown = 160;
            }
            // Player1 gets tactical bomber support when obj3c is cleared, and only once, because
            // the marker check guards this block.
            SetAirSupport(PlayerId.Player1, AircraftType.TacBomber, 1, 1);
            MissionChatter(Portrait.SU_Commander, "cmd_generic07", 0, 2, MissionVoiceMode.Normal);
        }
        if (markerObj34 != null && wipedGroup.name == "G_FIN_obj3d")
        {
            markerObj34.Destroy();
            markerObj34 = null;
            wipedGroupNum++;
        }
        // The stateObj3 check keeps success and its chatter from repeating if a wipe event arrives
        // after the count has reached four.
        if (stateObj3 == 1 && wipedGroupNum == 4)
        {
            SetObjectiveSuccess();
            stateObj3 = 2;
            MissionChatter(Portrait.SU_Commander, "a3_su02_cmdr06", 0, 2, MissionVoiceMode.Normal);
        }
    }

    public override void OnChatterEnded()
    {
        // Any chatter that ends in state 2 triggers victory; chatter ending in other states does
        // nothing here.
        if (stateObj3 == 2)
        {
            stateObj3 = 3;
            MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
        }
    }
}
