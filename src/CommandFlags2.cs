/*
 * Further command state bits, bits 0 to 9; no member names zero.
 */
using System;

[Flags]
public enum CommandFlags2
{
    Handled = 1 << 0,
    Completed = 1 << 1,
    MissionCompleted = 1 << 2,
    Continuous = 1 << 3,
    LimitSpeed = 1 << 4,
    AggressiveRequest = 1 << 5,
    EnableAutoTarget = 1 << 6,
    GiveBackAircraftSupply = 1 << 7,
    ElevationDefined = 1 << 8,
    OffsetTarget = 1 << 9
}
