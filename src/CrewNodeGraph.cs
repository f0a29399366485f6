using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// This is a group of Transforms connected together that represent validd destinations for a given object.
/// It creates the appropriate graph from the given transform based off the naming convention of the children transforms.
/// The outer data represents the paths that can be taken from a given node.
/// </summary>

public class CrewPathGraph
{
    protected Transform pathNodeRoot;

    /// <summary>
    /// Construct a graph from given root. Naming convention must be followed
    /// </summary>
    /// <param name="pathNodeRoot"></param>
    public CrewPathGraph(Transform pathNodeRoot)
    {
        this.pathNodeRoot = pathNodeRoot;
        // CreateGraph is virtual and called from the constructor, so an override runs before a
        // derived class's constructor body.
        CreateGraph();
    }

    /// <summary>
    /// This is the graph itself represented as a list of CrewPathGraphNodes
    /// </summary>
    public List<CrewPathGraphNode> Graph { get; protected set; }

    /// <summary>
    /// Use the given Naming convention to create a graph. A: nodes, B: numbering, C: connections
    /// </summary>
    protected virtual void CreateGraph()
    {
        List<Transform> children = Utils.FindChildren(pathNodeRoot, "pathnode_n");

        // Graph is the outer structure that represents the actual graph
        Graph = new List<CrewPathGraphNode>();
        foreach (Transform child in children)
        { 
            // Each node scans all its siblings, so building the graph costs time proportional to
            // the square of the child count.
            Graph.Add(new CrewPathGraphNode(child));
        }
    }

    
}

/// <summary>
/// As an outer data structure, This is a node that represents a location in space for a given object and its connecting locations for other nodes in space following a naming convention. 
/// Also contains methods pertaining to individual nodes.
/// </summary>
public class CrewPathGraphNode
{
    //indexes according to CrewPathGraph naming conventions
    protected const int numberIndex = 10;
    protected const int connectionsIndex = 13;

    /// <summary>
    /// Connected nodes
    /// </summary>
    public HashSet<Transform> ConnectedNodes;

    /// <summary>
    /// This is a single node represented as a transform
    /// </summary>
    /// <param name="Transform"></param>
    public CrewPathGraphNode(Transform Transform)
    {
        this.Transform = Transform;
        // Connections are read from sibling names at construction, so renaming a node through Name
        // later does not update any set.
        GenerateConnections();
    }

    /// <summary>
    /// Base transform
    /// </summary>
    public Transform Transform { get; protected set; }

    /// <summary>
    /// Generate connections based off the naming the convention "pathnode_n" where n denotes the pathnode number.
    /// </summary>
    private void GenerateConnections()
    {
        ConnectedNodes = new HashSet<Transform>();


        // Instead of parsing through the string we know number is at index 10 and grabbing it direct.
        foreach (Transform child in Transform.parent)
        {
            //first find direct parent and see which nodes are connected to this node.
            if (child.name.Contains("_" + Number(Transform)))
            {
                    // Siblings listed more than once collapse, since this is a set.
                    ConnectedNodes.Add(child);
            }
        }
    }

    /// <summary>
    /// Syntax sugar for getting the number of the node, not a string but a numerical value aka index 10 of 'pathnode_n'
    /// </summary>
    /// <param name="tr"></param>
    /// <returns></returns>
    public static int Number(Transform tr)
    {
        // Reads the single character right after the "pathnode_n" prefix, so "pathnode_n3" gives
        // 3. Only numbers 0 to 9 fit; a non-digit there gives -1, and a name shorter than 11
        // characters throws.
        return (int)Char.GetNumericValue(tr.name[numberIndex]);
    }

    /// <summary>
    /// Syntax sugar for getting the name of the transfrom
    /// </summary>
    public string Name
    {
        get => Transform.name;
        set => Transform.name = value;
    }

    /// <summary>
    /// Syntax sugar for getting the position of the transform
    /// </summary>
    public Vector3 Position
    {
        get => Transform.position;
        private set => Transform.position = value;
    }
}
