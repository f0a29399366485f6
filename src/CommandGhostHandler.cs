/*
 * Keeps a list of unit commands that need a placeholder preview at their target point, and draws
 * those previews each time ProcessStaticGhostByCommand runs. AddCommandGhost accepts at most one
 * entry per target point. Each processing pass first drops entries whose unit has died or moved on
 * to another command type. It then draws a foxhole preview for each DigIn entry that is left; any
 * other command type throws.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CommandGhostHandler 
{
    private Material ghostMaterial;

    internal List<CommandGhostInfo> commandGhostInfos = new List<CommandGhostInfo>();

    public CommandGhostHandler(Material ghostMaterial)
    {
        this.ghostMaterial = ghostMaterial;
    }

    internal void AddCommandGhost(UnitState state, UnitCommandType cmdType)
    {
        // A distance below Mathf.Epsilon means the two points are effectively identical. Only
        // target points are compared, not units, so a second unit ordered to the same spot adds no
        // entry.
        bool hasInfo = commandGhostInfos.Any(x => Vector3.Distance(x.state.currentCommandTargetPoint, state.currentCommandTargetPoint) < Mathf.Epsilon);
        if (hasInfo)
            return;

        commandGhostInfos.Add(new CommandGhostInfo(state, cmdType));
    }

    internal void ProcessStaticGhostByCommand()
    {
        // Walking backwards means removing entry i does not shift the entries that are still to be
        // visited.
        for(int i = commandGhostInfos.Count - 1; i >= 0; i--)
        {
            if (commandGhostInfos[i].ShouldDisableGhost())
            {
                commandGhostInfos.Remove(commandGhostInfos[i]);
                continue;
            }

            switch (commandGhostInfos[i].cmdType)
            {
                case UnitCommandType.DigIn:
                    // Drawn every time this pass runs, so the call is needed on each frame the
                    // preview should stay visible.
                    Ghost.DrawGhost(DamageSystemPrototype.instance.deployableFoxholePrototype, commandGhostInfos[i].state.currentCommandTargetPoint, 0, ghostMaterial, null);
                    break;
                default:
                    throw new System.NotImplementedException();
            }
        }
    }

    internal class CommandGhostInfo
    {
       internal UnitState state;
       internal readonly UnitCommandType cmdType;

        public CommandGhostInfo(UnitState state, UnitCommandType cmdType)
        {
            this.state = state;
            this.cmdType = cmdType;
        }

        public bool ShouldDisableGhost()
        {
            // An entry stays alive only while the unit is still executing the same command type it
            // was registered with and is not dead.
            return cmdType != state.currentCommandType || state.isDead;
        }
    }
}
