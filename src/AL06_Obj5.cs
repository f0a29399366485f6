/*
 * Guides Player1 units to the anti-tank gun position while moving enemy tank groups. The first
 * Player1 entry into L_HalfwayToATGs pushes G_obj6_tank1 forward. Entering L_atGunPosition gives
 * tank groups 3 to 6 new base locations and completes the objective, and L_stayInForest warns
 * once. When that chatter ends, the campfire groups pass to Player1 and AL06_Obj6 is created with
 * the current armour counts. Writing 4 to hideObj then makes AL06_Obj4 delete itself.
 */
using UnityEngine;

[System.Serializable]
public class AL06_Obj5 : ObjectiveLogic
{
    Marker markerObj5;
    int stateObj5;
    AL06 m;
    bool forestWarned = false;
    bool halfway = false;

    public override void OnStart()
    {
        IncreaseLevelLimits();

        markerObj5 = objective.AddMarker("L_atGunPosition", MarkerType.Move, MarkerSize.Large);
        m = (AL06)AL06.instance;
        stateObj5 = 1;
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if ((stateObj5 == 1) && (unit.state.player == PlayerId.Player1))
        {
            // The else-if chain lets one entry act on at most one location. The halfway and
            // forestWarned flags make their branches one-shot, with no re-arm.
            if ((!halfway) && (locationName == "L_HalfwayToATGs"))
            {
                // Move First Group Further
                halfway = true;
                ChangeUnitGroupType("G_obj6_tank1", UnitGroup.UnitGroupType.Dumb);
                AttackMoveToLocation("G_obj6_tank1", "L_ArmorHalfway");
            }
            else if (locationName == "L_atGunPosition")
            {
                // Disabling the location and setting -1 keep further entries from repeating the
                // success.
                DisableLocation("L_atGunPosition");
                stateObj5 = -1;

                // Move Inner Group
                SetBaseLocation("G_obj6_tank3", "L_armor3toRecon");
                SetBaseLocation("G_obj6_tank4", "L_armor4toRecon");
                SetBaseLocation("G_obj6_tank5", "L_armor5toRecon");
                SetBaseLocation("G_obj6_tank6", "L_armor6toRecon");

                markerObj5.Destroy();
                SetObjectiveSuccess();
                MissionChatter(Portrait.US_Sergeant, "al06_sgt06");
            }
            else if ((!forestWarned) && (locationName == "L_stayInForest"))
            {
                forestWarned = true;
                MissionChatter(Portrait.US_Rifleman, "al06_rfl04");
            }
        }
    }

    public override void OnChatterEnded()
    {
        if (stateObj5 == -1)
        {
            // Unit Plant Tanks
            stateObj5 = -2;
            ChangeUnitGroupType("G_aroundCampfire", UnitGroup.UnitGroupType.Dumb);
            MoveToLocation("G_aroundCampfire", "L_campfireDest");
            SetPlayerForUnitGroup("G_aroundCampfire", PlayerId.Player1);
            SetPlayerForUnitGroup("G_campfireHTs", PlayerId.Player1);
            // Control group 2 is set per unit after the player swap above.
            foreach (ServerUnit member in GetUnitGroup("G_aroundCampfire").units)
            {
                member.state.controlGroupID = ControlGroupID.Group2;
            }

            // OBJECTIVE 6
            CreateObjective<AL06_Obj6>("al06_obj06", new object[] { m.armorAlive, m.armorDead });
            m.hideObj = 4;
        }
    }
    public override void OnServerUpdate()
    {
        // Delete Objective
        if ((m.serverFrameCount % 20 == 0) && (5 == m.hideObj))
        {
            m.hideObj = 0;
            DeleteObjective();
            DestroyObjective();
        }
    }
}
