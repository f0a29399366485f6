/*
 * Builds a patrol graph of named nodes. An edge is kept only where a map path named
 * P_<from>_out_<to> exists, e.g. A reaches B only if P_A_out_B is found.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PatrolGraphNode
{
	private PatrolGraphNode()
	{
	}

	public PatrolGraphNode(string nodeName, List<PatrolGraphNode> availableNodes)
	{
		this.nodeName = nodeName;
		// The given list is stored as the same object and is not checked for paths.
		this.availableNodes = availableNodes;
	}

	public PatrolGraphNode(string nodeName)
	{
		this.nodeName = nodeName;
		this.availableNodes = new List<PatrolGraphNode>();
	}

	public List<PatrolGraphNode> availableNodes { get; private set; }

	public string nodeName { get; private set; }

	public void AddAvailableNode(List<PatrolGraphNode> addNodes)
	{
		// Iterating backward lets RemoveAt drop entries without skipping the next one. Nodes
		// without a path are logged and removed from the caller's own list before the rest are
		// appended.
		for (int i = addNodes.Count - 1; i >= 0; i--)
		{
			PatrolGraphNode patrolGraphNode = addNodes[i];
			string text = "P_" + this.nodeName + "_out_" + patrolGraphNode.nodeName;
			if (MonoBehaviourSingleton<GameLogic>.instance.GetPath(text) == null)
			{
				Debug.LogError(string.Format("There is no path connecting {0} and {1}", patrolGraphNode.nodeName, this.nodeName));
				addNodes.RemoveAt(i);
			}
		}
		this.availableNodes.AddRange(addNodes);
	}

	public void AddAvailableNode(PatrolGraphNode availableNode)
	{
		this.AddAvailableNode(new List<PatrolGraphNode>
		{
			availableNode
		});
	}
}
