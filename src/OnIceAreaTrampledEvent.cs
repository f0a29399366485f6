using System.Collections.Generic;
using UnityEngine;

internal class OnIceAreaTrampledEvent : ServerEvent
{
	private readonly Rect area;
	private readonly List<Kite.Vec2> points;
	private readonly float radius;

	internal OnIceAreaTrampledEvent(Rect area, List<Kite.Vec2> points, float radius)
	{
		this.area = area;
		// The list is kept by reference; changes to it before dispatch change what is applied.
		this.points = points;
		this.radius = radius;
	}

	internal override void Dispatch()
	{
		MonoBehaviourSingletonEditMode<TerrainManager>.Instance.CreateAreaHoleOnIce(area, points, radius);
	}
}
