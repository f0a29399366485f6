/*
 * Moves one unit group around a PatrolGraphNode graph, remembering the node it came from and the
 * node it is heading to. StartPatrol sends the first leg. After IsCurrentNodeReached matches an
 * arrival, UpdatePatrolGroupNodes picks the next node and SendPatrolOnNextPath refuels the group
 * and orders an attack-move along the connecting path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Kite;
using UnityEngine;

public class PatrolGroup
{
	public PatrolGroup()
	{
	}

	public PatrolGroup(UnitGroup patrolGroup, PatrolGraphNode previousNode, PatrolGraphNode currentNode)
	{
		this.patrolGroup = patrolGroup;
		this.previousNode = previousNode;
		// If currentNode is not an edge of previousNode, the error is logged and currentNode stays
		// null.
		if (!previousNode.availableNodes.Contains(currentNode))
		{
			Debug.LogError(string.Format("There is no available pont in the graph from {0} to {1}", previousNode.nodeName, currentNode.nodeName));
			return;
		}
		this.currentNode = currentNode;
	}

	public bool isActive { get; private set; }

	public void UpdatePatrolGroupNodes()
	{
		List<PatrolGraphNode> list = new List<PatrolGraphNode>(this.currentNode.availableNodes);
		// Going back is excluded only when another choice exists: at B with edges {A, C} and
		// previous A, C is chosen; with edges {A} alone the group returns to A.
		if (list.Count > 1)
		{
			list.Remove(this.previousNode);
		}
		this.previousNode = this.currentNode;
		if (list.Count == 0)
		{
			Debug.Log(string.Format("There is no available next node for {0}", this.patrolGroup.name));
			return;
		}
		// ServerRandom.Range receives 0 and the option count and its result indexes the list.
		this.currentNode = list[Kite.ServerRandom.Range(0, list.Count)];
	}

	public Vector3 GetCenter()
	{
		return this.patrolGroup.center;
	}

	public void SendPatrolOnNextPath()
	{
		foreach (ServerUnit serverUnit in this.patrolGroup.units)
		{
			// Each leg starts with full fuel for the units that use fuel.
			if (serverUnit.prototype.fuel > 0)
			{
				serverUnit.state.resources.fuel = 1f;
			}
		}
		// previousNode here is the node being left, as set by UpdatePatrolGroupNodes.
		string text = "P_" + this.previousNode.nodeName + "_out_" + this.currentNode.nodeName;
		if (MonoBehaviourSingleton<GameLogic>.instance.GetPath(text) != null)
		{
			MonoBehaviourSingleton<Mission>.instance.AttackMoveOnPath(this.patrolGroup.name, text, MoveMode.Patrol, null);
			return;
		}
		Debug.Log(string.Format("There is no such path as {0}", text));
	}

	public void StartPatrol()
	{
		this.isActive = true;
		this.SendPatrolOnNextPath();
	}

	public bool ContainsUnit(ServerUnit unit)
	{
		return this.patrolGroup.units.Contains(unit);
	}

	public bool IsCurrentNodeReached(string locationName)
	{
		// Only the final character is compared, so node names are expected to be one character
		// long: L_patrol_C reaches node C. The name must not be empty.
		return locationName.Substring(locationName.Length - 1, 1) == this.currentNode.nodeName;
	}

	private UnitGroup patrolGroup;

	private PatrolGraphNode currentNode;

	private PatrolGraphNode previousNode;
}
