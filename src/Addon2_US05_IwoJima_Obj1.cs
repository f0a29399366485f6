/*
 * Runs the first objective: four boats leave in random order along scripted paths, every hostile
 * artillery piece gets an attack marker, and Player1 receives its core group and recon support.
 * Death and abandonment events both go to one handler, which removes a piece's marker and
 * completes the objective once none remain. Skipping wipes every live hostile group whose name
 * contains obj1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Kite;

[Serializable]
public class Addon2_US05_IwoJima_Obj1 : ObjectiveLogic
{
	private Addon2_US05_IwoJima m;
	/// <summary>
	/// Keyed by artillery unit, so the number of entries is the number of pieces still standing
	/// between the player and completion.
	/// </summary>
	private Dictionary<ServerUnit, Marker> objectiveMarkers = new Dictionary<ServerUnit, Marker>();
	/// <summary>
	/// Boats not yet sent, each mapped to a path prefix. Each call to SendOutLandingBoats removes
	/// one entry.
	/// </summary>
	private Dictionary<ServerUnit, string> landingBoatsOutPath = new Dictionary<ServerUnit, string>();

	public override void OnStart()
	{
		m = (Addon2_US05_IwoJima)Mission.instance;
		m.firstObjective = this.objective;

		// Needs G_boatsToMoveOut to have at least four units. Each prefix is later completed with
		// _Turn and _Out.
		landingBoatsOutPath.Add(GetUnitGroup("G_boatsToMoveOut").units[0], "P_CutsceneBoat_1");
		landingBoatsOutPath.Add(GetUnitGroup("G_boatsToMoveOut").units[1], "P_CutsceneBoat_2");
		landingBoatsOutPath.Add(GetUnitGroup("G_boatsToMoveOut").units[2], "P_CutsceneBoat_3");
		landingBoatsOutPath.Add(GetUnitGroup("G_boatsToMoveOut").units[3], "P_CutsceneBoat_4");
		SendOutLandingBoats();

		foreach (ServerUnit unit in GameLogic.instance.activeServerUnits)
		{
			if (unit.unitGroup == null)
				continue;

			if (unit.GetUnitAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
				continue;

			// A unit is marked only if it belongs to a group, is hostile to Player1 and uses the
			// mission's artillery prototype.
			if (unit.prototype != m.JP_105mm_artillery) // artillery
				continue;

			objectiveMarkers.Add(unit, objective.AddMarker(unit.ServerPosition, MarkerType.Attack, MarkerSize.Small));
		}

		SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
		GetUnitGroup("G_player1_Core").EnableTargeting(true);
		AddAirSupport(PlayerId.Player1, AircraftType.Recon, 2, 2);
	}

	private void SendOutLandingBoats()
	{
		if (landingBoatsOutPath.Count <= 0)
			return;

		// The index is drawn from the boats still left, so each call chooses from a shrinking set.
		int RANDOM = ServerRandom.Range(0, landingBoatsOutPath.Count);
		ServerUnit landingBoat = landingBoatsOutPath.Keys.ElementAt(RANDOM);
		string pathName = landingBoatsOutPath[landingBoat];

		// The lambda captures landingBoat and pathName, so the queued command drives the boat
		// picked in this call even after the dictionary has changed.
		m.AddCommand("MoveOut", () =>
		{
			UnitCommand turnCommand = new UnitCommand(UnitCommandType.FollowSpline);
			turnCommand.spline = GameLogic.instance.GetPath(pathName + "_Turn");
			turnCommand.reverseMode = ReverseMode.ForceReverse;

			UnitCommand outCommand = new UnitCommand(UnitCommandType.FollowSpline);
			outCommand.spline = GameLogic.instance.GetPath(pathName + "_Out");
			// The out path is queued and executed with false, so it follows the reversed turn
			// instead of replacing it.
			outCommand.flags |= CommandFlags.QueueCommand;
			outCommand.flags |= UnitGroup.GetCommandFlags(MoveMode.EdgeWalk);
			outCommand.blockOverride = UnitGroup.GetBlockOverride(MoveMode.EdgeWalk);
			// The boat is removed from play when it completes the out path.
			outCommand.CompletionDelegate += delegate (ServerUnit _, UnitCommand command)
			{
				RemoveUnit(landingBoat);
			};

			landingBoat.ExecuteCommand(turnCommand, true);
			landingBoat.ExecuteCommand(outCommand, false);
		});

		// The boat is removed here, at scheduling time, so the next timer call cannot pick it
		// again. With four boats there are four calls, 2 to 6 seconds apart, and the timer after
		// the last call finds the dictionary empty and stops.
		landingBoatsOutPath.Remove(landingBoat);
		StartTimer("DelayCall_SendOutAnotherBoat", ServerRandom.Range(2.0f, 6.0f), delegate
		{
			if (landingBoatsOutPath.Count > 0)
				SendOutLandingBoats();
		});
	}

	private void HandleArtilleryState(ServerUnit unit)
	{
		// The key check ignores units that aren't marked. It also stops a piece that was abandoned
		// and later dies from being counted twice.
		if (objectiveMarkers.ContainsKey(unit))
		{
			objectiveMarkers[unit].Destroy();
			objectiveMarkers.Remove(unit);

			if (objectiveMarkers.Count <= 0)
				m.OnObjectiveCompleted(this.objective);
		}
	}

	public override void OnUnitDied(ServerUnit unit)
	{
		HandleArtilleryState(unit);
	}

	public override void OnUnitAbandoned(ServerUnit unit)
	{
		HandleArtilleryState(unit);
	}

	public override void OnSkipObjective()
	{
		foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
		{
			if (unitGroup.GetActiveUnitCount(true) <= 0)
				continue;

			if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
				continue;

			if (unitGroup.name.Contains("obj1"))
				MissionHelper.WipeUnitGroup(unitGroup);
		}
	}
}
