using Kite;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Objective logic for the supply convoy. Transports are counted; once 30 of them escape the
/// objective fails, and the first transport destroyed turns the convoy back.
/// </summary>
[System.Serializable]
public class Addon2_JP03_Bataan_Obj3 : ObjectiveLogic
{
    private Addon2_JP03_Bataan m;
    bool needMoreSupplyConvoyUnits = true;
    bool isConvoyIntercepted = false;
    /// <summary>
    /// Only transports are kept here; jeeps are spawned but never monitored, so they neither count
    /// as escapes nor trigger the retreat.
    /// </summary>
    List<ServerUnit> monitoredConvoyUnits = new List<ServerUnit>();
    int convoyPassedFailTrigger = 30;
    int convoyUnitsPassedThrough = 0;
    int convoyUnitsCreated = 0;

    public override void OnStart()
    {
        m = (Addon2_JP03_Bataan)Mission.instance;
        IncreaseLevelLimits();

        monitoredConvoyUnits.AddRange(GetUnitGroup("G_obj3_supplyConvoy").units);

        // Reveal obj3 and obj4 enemy groups
        foreach (UnitGroup ug in GameLogic.instance.unitGroups.Values)
        {
            if (ug.GetActiveUnitCount() <= 0 || ug.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
                continue;

            if (ug.name.Contains("obj3"))
                ug.ShowUnitGroup(true);
            else if (ug.name.Contains("obj4"))
                ug.ShowUnitGroup(true);
        }

        // move left village UG from original concept art unit location into unique chosen buildings
        TeleportGroupInUnit("G_obj4_NorthLeftVillage_3_House", GetUnitByName("NorthLeft_obj4_House_1"));
        TeleportGroupInUnit("G_obj4_NorthLeftVillage_1_House", GetUnitByName("NorthLeft_obj4_House_2"));
        TeleportGroupInUnit("G_obj4_NorthRightVillage_3_House_1", GetUnitByName("NorthRight_obj4_House_1"));

        StartConvoyOnPath("G_obj3_supplyConvoy", "P_obj3_SupplyConvoyPath", MoveMode.EdgeWalk, ConvoyOptions.None, OnConvoyUnitEscaped);

        StartTimer("DelayCall_CreateConvoyUnit", 5, CreateNewConvoyUnit);

        UpdateObjectiveText("a2_jp03_obj3", this.convoyPassedFailTrigger, convoyUnitsPassedThrough);
    }

    void OnConvoyUnitEscaped(ServerUnit executor, UnitCommand cmd)
    {
        // The escaping unit is removed even when unmonitored, so jeeps leave the map too.
        RemoveUnit(executor);

        if (!monitoredConvoyUnits.Contains(executor))
            return;

        monitoredConvoyUnits.Remove(executor);

        // Escapes no longer count once the third objective is over
        if (m.thirdObjective == null)
            return;

        // Increment passed trigger
        convoyUnitsPassedThrough++;

        UpdateObjectiveText("a2_jp03_obj3", convoyPassedFailTrigger, convoyUnitsPassedThrough);

        // The fail check comes before the empty check, so the escape that reaches the limit fails
        // the objective even if it was the last transport.
        if (convoyUnitsPassedThrough >= convoyPassedFailTrigger)
        {
            // Too many convoy units got through
            m.OnObjectiveFailed(objective, isConvoyIntercepted);
        }
        else if (monitoredConvoyUnits.Count <= 0)
        {
            // If no units are left in the convoy, complete objective
            m.OnObjectiveCompleted(objective);
        }   
    }

    /// <summary>
    /// Split convoy in two groups: 
    /// 1. units on the left of intercept location retreats west with RETREATPATH
    /// 2. units on the right turn around and follows the RETREATPATH backwards
    /// </summary>
    /// <param name="interceptPos">Location where the player destroy one of the convoy units.</param>
    void InitSupplyConvoyRetreat(Vec2 interceptPos)
    {
        // Both flags are set first so that no more spawns follow and later deaths do not start a
        // second retreat.
        needMoreSupplyConvoyUnits = false;
        isConvoyIntercepted = true;

        // Stop all convoy actions on the path
        DisbandConvoy("G_obj3_supplyConvoy");

        // Variables for splitting unit groups
        List<ServerUnit> leftOfInterceptLocation = new List<ServerUnit>();
        List<ServerUnit> rightOfInterceptLocation = new List<ServerUnit>();

        // Iterating backwards lets units be removed from monitoredConvoyUnits during the loop.
        // Units right of the intercept point stop being monitored, so their escape is never
        // counted.
        for (int i = monitoredConvoyUnits.Count - 1; i >= 0; i--)
        {
            ServerUnit u = monitoredConvoyUnits[i];
            // A unit exactly at the intercept x is treated as right of it.
            if (u.ServerPosition.x >= interceptPos.x)
            {
                rightOfInterceptLocation.Add(u);
                monitoredConvoyUnits.Remove(u);
            }
            else
            {
                leftOfInterceptLocation.Add(u);
            }
        }

        // Units are assigned from the far end inward (leftmost first on this side, rightmost first
        // on the next), which sets the order the retreating groups are built in.
        for (int i = leftOfInterceptLocation.Count - 1; i >= 0; i--)
        {
            ServerUnit u = GetUnitFurtherToTheLeft(leftOfInterceptLocation);
            SetUnitGroup(u, "G_obj3_supplyConvoy_Out_Left");
            leftOfInterceptLocation.Remove(u);
        }

        for (int i = rightOfInterceptLocation.Count - 1; i >= 0; i--)
        {
            ServerUnit u = GetUnitFurtherToTheRight(rightOfInterceptLocation);
            SetUnitGroup(u, "G_obj3_supplyConvoy_Out_Right");
            rightOfInterceptLocation.Remove(u);
        }

        // Start intercepted convoy groups on the retreat to the starting points
        StartConvoyOnPath("G_obj3_supplyConvoy_Out_Right", "P_obj3_SupplyConvoyPath_Out_Right", MoveMode.EdgeWalk, ConvoyOptions.None, OnConvoyUnitEscaped);
        StartConvoyOnPath("G_obj3_supplyConvoy_Out_Left", "P_obj3_SupplyConvoyPath", MoveMode.EdgeWalk, ConvoyOptions.None, OnConvoyUnitEscaped);

        // If the transports still monitored plus those already escaped could reach the limit, play
        // the warning; otherwise no failure is possible any more, so the objective completes at
        // once.
        if (monitoredConvoyUnits.Count + convoyUnitsPassedThrough >= convoyPassedFailTrigger)
            MissionChatter(Portrait.JP_Commander, "a2_jp03_cmdr24", 0, 2, MissionVoiceMode.Normal);
        else
            m.OnObjectiveCompleted(objective);
    }

    /// <summary>
    /// Requires a non-empty list; ties keep the earliest unit.
    /// </summary>
    private ServerUnit GetUnitFurtherToTheLeft(List<ServerUnit> unitList)
    {
        ServerUnit leftMostUnit = unitList[0];
        foreach (ServerUnit u in unitList)
        {
            if (u.ServerPosition.x < leftMostUnit.ServerPosition.x)
                leftMostUnit = u;
        }

        return leftMostUnit;
    }

    private ServerUnit GetUnitFurtherToTheRight(List<ServerUnit> unitList)
    {
        ServerUnit rightMostUnit = unitList[0];
        foreach (ServerUnit u in unitList)
        {
            if (u.ServerPosition.x > rightMostUnit.ServerPosition.x)
                rightMostUnit = u;
        }

        return rightMostUnit;
    }

    void CreateNewConvoyUnit()
    {
        // Convoy already intercepted
        if (!needMoreSupplyConvoyUnits)
            return;

        // Units 0, 4, 8, ... are jeeps, so one in four spawns is a jeep.
        UnitPrototype convoyUnitPrototype = convoyUnitsCreated % 4 == 0 ? m.convoyJeep : m.convoyTransport; // Every fourth unit is a jeep
        ServerUnit u = CreateUnit(convoyUnitPrototype, "L_obj3_SupplyConvoyCreate", PlayerId.Player2);
        convoyUnitsCreated++;

        if (convoyUnitPrototype == m.convoyTransport)
            monitoredConvoyUnits.Add(u);

        SetUnitGroup(u, "G_obj3_supplyConvoy");

        // The count has already been incremented, so the 30 s pause follows the 5th, 10th, ...
        // unit; the others come 6 s apart.
        StartTimer("DelayCall_CreateConvoyUnit", convoyUnitsCreated % 5 == 0 ? 30f : 6f, CreateNewConvoyUnit); // Longer pause after every fifth unit
    }

    public override void OnUnitDied(ServerUnit unit)
    {
        if (monitoredConvoyUnits.Contains(unit))
        {
            // Removing the unit before the retreat call keeps the dead unit out of the left/right
            // split.
            monitoredConvoyUnits.Remove(unit);

            // The first loss makes the convoy turn back
            if (!isConvoyIntercepted)
                InitSupplyConvoyRetreat((Vec2)unit.ServerPosition);

            if (monitoredConvoyUnits.Count <= 0)
                m.OnObjectiveCompleted(this.objective);
        }
    }

    public override void OnSkipObjective()
    {
        // Wipe out all units in the supply convoy group
        List<UnitGroup> unitGroups = GameLogic.instance.unitGroups.Values.Where(u => u.GetActiveUnitCount() > 0 && u.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy && u.name.Contains("obj3_supplyConvoy")).ToList();
        MissionHelper.WipeUnitGroups(unitGroups);
    }
}
