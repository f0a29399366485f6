/// <summary>
/// Extension method on `UnitCommandType`, callable as `type.IsPlayerCommand()`, returning true for
/// a fixed set of tutorial, controller, chatter, debug, countdown, team-request and support-call
/// types and false for all others. It overlaps `UnitCommand.IsExternalSupportCommand`, since all
/// five air calls and CallArtilleryStrike appear in both.
/// </summary>
public static class UnitCommandTypeHelper
{
	public static bool IsPlayerCommand( this UnitCommandType commandType )
	{
        return commandType == UnitCommandType.TutorialEvent ||
               commandType == UnitCommandType.SetControllerMode ||
               commandType == UnitCommandType.ChatterEnded ||
               commandType == UnitCommandType.DebugTeleportUnits ||
               commandType == UnitCommandType.CallFighter ||
               commandType == UnitCommandType.CallTacBomber ||
               commandType == UnitCommandType.CallRecon ||
               commandType == UnitCommandType.CallHeavyBomber ||
               commandType == UnitCommandType.CallParatroopers ||
               commandType == UnitCommandType.CallArtilleryStrike ||
               commandType == UnitCommandType.AimArtilleryStrike ||
               commandType == UnitCommandType.DebugSetAirSupportP1 ||
               commandType == UnitCommandType.DebugMissionSkipObjective ||
               commandType == UnitCommandType.DebugKillAllEnemies ||
               commandType == UnitCommandType.SetIsCountDown ||
               commandType == UnitCommandType.TeamRequest ||
               commandType == UnitCommandType.CancelTeamRequest;
	}
}
