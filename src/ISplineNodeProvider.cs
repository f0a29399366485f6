/*
 * Supplies a spline's center and its node points, read by index up to the node count.
 */
using UnityEngine;

public interface ISplineNodeProvider
{
    Vector3 GetCenter();
    Vector3 GetNodePoint(int nodeIndex);
    int GetNodeCount();
}
