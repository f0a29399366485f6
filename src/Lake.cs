using UnityEngine;

/// <summary>
/// The water body beside the Ocean component: its shoreSpline (the shore line) is read by
/// Ocean.ServerStart for landing and shore-point searches.
/// </summary>
public class Lake : MonoBehaviour
{
	public Spline shoreSpline;
}
