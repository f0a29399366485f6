/*
 * Fails the all-men-must-survive objective and handles chatter for suffering soldiers. On server
 * updates where m.serverFrameCount is zero, IsPlayerDefeated scans m.playerUnits. A dead unit
 * fails the objective, and so does a suffering unit with no medkit when the medic cannot help.
 * Otherwise that suffering unit is recorded through HandleSufferChatter. HandleSufferingSoldiers
 * then plays a medic line for each recorded unit that has recovered. OnStart must run first,
 * because it caches the mission in m and publishes the objective as m.allMenMustSurvive.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

[Serializable]
public class B02_BEL_AllMenMustSurvive : ObjectiveLogic
{
    B02_BEL m;

    /// <summary>
    /// Units already announced as suffering. Chatter and a minimap warning fire only when a unit is
    /// first added, and units leave the list once they recover.
    /// </summary>
    List<ServerUnit> sufferingSoldiers = new List<ServerUnit>();

    public override void OnStart()
    {
        m = (B02_BEL)Mission.instance;
        m.allMenMustSurvive = objective;
    }

    public override void OnServerUpdate()
    {
        if (m.serverFrameCount == 0)
        {
            if (IsPlayerDefeated())
            {
                m.OnObjectiveFailed(objective);
            }

            HandleSufferingSoldiers();
        }
    }

    bool IsMedicAvailable()
    {
        // The medic still counts as available while suffering, as long as the medic has a medkit.
        return !m.medic.isDead && !(m.medic.state.isSuffering && !m.medic.state.resources.medkit);
    }

    void HandleSufferChatter(ServerUnit unit)
    {
        // if it's already in the list, skip.
        if (sufferingSoldiers.Contains(unit))
        {
            return;
        }

        // if it's medic, skip.
        if (unit.prototype.subtype == Subtype.Medic)
        {
            return;
        }

        if (unit.prototype.subtype == Subtype.Sniper)
        {
            m.PlayMoodChatter(Portrait.US_AirbSniper, "b02_sniper_01_cc");
        }
        else if (unit.prototype.subtype == Subtype.Officer)
        {
            m.PlayMoodChatter(Portrait.US_AirbSgt, "b02_officer_01_cc");
        }
        // Suffering soldiers other than snipers and officers get no voice line, but they are still
        // recorded and flagged on the minimap.
        sufferingSoldiers.Add(unit);
        SendMinimapWarning(MinimapWarningType.Normal, unit.ServerPosition);
    }

    void HandleSufferingSoldiers()
    {
        if (sufferingSoldiers.Count == 0)
        {
            return;
        }

        // Walks backwards because entries are removed inside the loop. A unit that dies while
        // listed stays, since only living, recovered units are removed.
        for (int i = sufferingSoldiers.Count - 1; i >= 0; i--)
        {
            ServerUnit unit = sufferingSoldiers[i];
            if (!unit.state.isSuffering && unit.IsAlive())
            {
                string chatter = "b02_medic_05_cc";
                m.PlayMoodChatter(Portrait.US_AirbMedic, chatter);
                sufferingSoldiers.Remove(unit);
            }
        }

    }

    bool IsPlayerDefeated()
    {

        // Returns on the first fatal unit, so units later in the list get no suffer chatter on
        // that tick.
        foreach (ServerUnit unit in m.playerUnits)
        {
            if (unit.isDead)
            {
                return true;
            }

            if (unit.IsAlive() && unit.state.isSuffering && !unit.state.resources.medkit)
            {

                if (IsMedicAvailable())
                {
                    HandleSufferChatter(unit);
                }
                else
                {
                    return true;
                }
            }
        }

        return false;
    }
}
