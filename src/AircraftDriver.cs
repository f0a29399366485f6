/*
 * Caps aircraft path speed at MoveSpeed, raised 1.6 times while the current command has the Rush
 * flag, so 30 becomes 48.
 */
using Kite;

using UnityEngine;

public class AircraftDriver : PathDriver
{
    protected override float GetMaxSpeed(Vec2 position)
    {
        var speed = this.MoveSpeed;

        if (this.currentCommand != null &&
            this.currentCommand.command != null &&
            (this.currentCommand.command.flags & CommandFlags.Rush) != 0)
        {
            speed *= 1.6f;
        }

        return speed;
    }
}
