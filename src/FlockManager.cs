/*
 * Keeps the global list of antigoal nodes and the registered flocks. It adds nodes when a position
 * or unit tramples the area, ages out nodes on each update and then runs each flock's update;
 * while no flock is registered nothing is added or updated.
 */
using Kite;
using System.Collections.Generic;
using UnityEngine;

public class FlockManager : MonoBehaviourSingleton<FlockManager> {

    public List<AntiGoalNode> allAntigoals = new List<AntiGoalNode>();

    private List<Flock> allFlock = new List<Flock>();

    private static Profiler.Section profileTrampleFlockByUnit = new Profiler.Section("FlockManager.TrampleFlockByUnit", Profiler.Frame.Client);

    public void TrampleFlock(Vector3 pos, FlockTrampleType ftt) {
        if (allFlock.Count < 1)
            return;

        allAntigoals.Add(new AntiGoalNode(pos, ftt));
    }

    public void TrampleFlockByUnit(Unit unit) {
        profileTrampleFlockByUnit.Begin();

        if (allFlock.Count < 1)
            return;

        // Each unit keeps a single node, which later calls refresh instead of adding a duplicate.
        if (unit.antiGoal == null) {
            unit.antiGoal = new AntiGoalNode(unit);
            allAntigoals.Add(unit.antiGoal);
        }
        else
            unit.antiGoal.ResetLifeTimeAndSetPosition();

        profileTrampleFlockByUnit.End();
    }

    public void ClientStart() {
        foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits) {
            TrampleFlockByUnit(unit);
        }
    }

    public void ClientUpdate() {
        if (allFlock.Count < 1)
            return;

        // odstraneni expired antiGoal zon
        for (int i = allAntigoals.Count - 1; i >= 0; i--) {
            var agn = allAntigoals[i];

            // preskakuji jednotky
            if (agn.unit)
                continue;

            agn.currentLifeTime -= 0.05f;
            if (agn.currentLifeTime < 0)
                allAntigoals.RemoveAt(i);
        }

        foreach (Flock flock in allFlock)
            flock.ClientUpdate();
    }

    public void AddFlock(Flock flock) {
        allFlock.Add(flock);
    }
}
