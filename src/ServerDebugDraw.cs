/*
 * Collects debug line segments on the server side and replays them through Debug.DrawLine on the
 * client side. Lines go into lines, tagged with the current group ID. EndServerFrame swaps lines
 * and lines2 under lockOwner, and ClientUpdate draws lines2 under the same lock. StartServerFrame
 * rebuilds lines from lines2, keeping only entries whose duration stays positive after 0.05 is
 * taken off. The expected order is StartServerFrame, draw calls, then EndServerFrame.
 */
using System.Collections.Generic;
using UnityEngine;

public class ServerDebugDraw
{
	[System.Flags]
	internal enum TerrainSnap
	{
		/// <summary>
		/// Implicit values 0, 1, 2, so All is 3 and HasFlag tests each end separately.
		/// </summary>
		None,
		Point1,
		Point2,
		All = Point1 | Point2,
	}

	class DebugLine
	{
		internal string ID;
		internal Vector3 point1;
		internal Vector3 point2;
		internal Color color;
		internal float duration;
		internal bool depthTest;

		internal DebugLine(string ID, Vector3 point1, Vector3 point2, Color color, float duration, bool depthTest)
		{
			this.ID = ID;
			this.point1 = point1;
			this.point2 = point2;
			this.color = color;
			this.duration = duration;
			this.depthTest = depthTest;
		}
	}

	const float segmentLength = 0.20f;

	string currentID;
	object lockOwner = new object();
	List<DebugLine>	lines = new List<DebugLine>(), lines2 = new List<DebugLine>();

	internal void StartServerFrame()
	{
		// The list cleared here is the one the client drew before the last swap. Surviving entries
		// are the same objects and keep their reduced duration.
		lines.Clear();
		for (int i = 0, n = lines2.Count; i < n; i += 1)
		{
			lines2[i].duration -= 0.05f;
			// A line added with duration 0 is shown after one swap and dropped at the next start.
			// Duration 0.12 goes 0.07, then 0.02, then −0.03, so it is shown for three server
			// frames.
			if (lines2[i].duration > 0)
				lines.Add(lines2[i]);
		}
	}

	internal void EndServerFrame()
	{
		lock (lockOwner)
		{
			Utils.Swap(ref lines, ref lines2);
		}
	}

	internal void BeginLineGroup(string groupID)
	{
		currentID = groupID;
	}

	internal void EndLineGroup()
	{
		// Lines drawn outside a Begin/End pair carry string.Empty as their ID.
		currentID = string.Empty;
	}

	internal void ClearLineGroup(string groupID)
	{
		// Acts only on lines gathered so far this frame; the copy in lines2 that the client is
		// drawing stays intact.
		lines.RemoveAll((l) => l.ID == groupID);
	}

	internal void DrawLine(Vector3 point1, Vector3 point2, TerrainSnap ta, Color color, float duration = 0, bool depthTest = true)
	{
		// Each flagged end is replaced by TerrainManager.AlignToGround applied to its Kite.Vec2
		// cast.
		if (Utils.HasFlag(ta, TerrainSnap.Point1))
			point1 = TerrainManager.AlignToGround((Kite.Vec2)point1, 0.04f);
		if (Utils.HasFlag(ta, TerrainSnap.Point2))
			point2 = TerrainManager.AlignToGround((Kite.Vec2)point2, 0.04f);
		DrawLine(point1, point2, color, duration, depthTest);

	}

	internal void DrawLine(Vector3 point1, Vector3 point2, Color color, float duration = 0, bool depthTest = true)
	{
		InternalDrawLine(point1, point2, color, duration, depthTest);
	}

	internal void DrawCircle(Vector3 center, Vector3 axis, float radius, Color color, float duration = 0, bool depthTest = true)
	{
		// Segment count is the circumference divided by 0.2, rounded. A radius of 1 gives
		// round(31.4) = 31 segments of about 11.6° each. A radius below about 0.016 rounds to 0,
		// and nothing is drawn.
		int segments = Mathf.RoundToInt(radius * Mathf.PI * 2 / segmentLength);
		float angleStep = 360f / segments;

		// Each segment joins two consecutive points from rotating Vector3.forward × radius about
		// axis, so axis should not be parallel to forward.
		for (int i = 0; i < segments; i += 1)
			InternalDrawLine(
				center + Quaternion.AngleAxis(i * angleStep, axis) * Vector3.forward * radius, 
				center + Quaternion.AngleAxis((i + 1) * angleStep, axis) * Vector3.forward * radius, 
				color, 
				duration, 
				depthTest);
	}

	void InternalDrawLine(Vector3 point1, Vector3 point2, Color color, float duration = 0, bool depthTest = true)
	{
		lines.Add(new DebugLine(currentID, point1, point2, color, duration, depthTest));
	}

	internal void ClientUpdate()
	{
		lock (lockOwner)
		{
			// The per-call duration is 0 because lifetime is handled by the server-frame
			// carry-over, not by Debug.DrawLine.
			for (int i = 0, n = lines2.Count; i < n; i += 1)
				Debug.DrawLine(lines2[i].point1, lines2[i].point2, lines2[i].color, 0, lines2[i].depthTest);
		}
	}

}
