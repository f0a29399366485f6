using System;

/// <summary>
/// One bit per team: UnitProximitySystem.TeamIdToFlag gives 1 << (int)team.
/// </summary>
[Flags]
public enum TeamIdFlag
{
	None = 0,
}
