// Stand-in for the Unity engine: RectTransform, a Transform with anchors, pivot and size; rect and anchoredPosition follow the parent rect.
using System;

namespace UnityEngine
{
	public sealed class RectTransform : Transform
	{
		public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
		public enum Axis { Horizontal = 0, Vertical = 1 }

		Vector2 anchorMinField = new Vector2(0.5f, 0.5f), anchorMaxField = new Vector2(0.5f, 0.5f);
		Vector2 sizeDeltaField = new Vector2(100f, 100f), pivotField = new Vector2(0.5f, 0.5f);

		internal RectTransform() { }
		public Vector2 anchorMin { get => anchorMinField; set { var p = anchoredPosition; anchorMinField = value; anchoredPosition = p; } }
		public Vector2 anchorMax { get => anchorMaxField; set { var p = anchoredPosition; anchorMaxField = value; anchoredPosition = p; } }
		public Vector2 sizeDelta { get => sizeDeltaField; set => sizeDeltaField = value; }
		public Vector2 pivot { get => pivotField; set => pivotField = value; }

		Rect ParentRect => parentField is RectTransform pr ? pr.rect : new Rect(0f, 0f, 0f, 0f);
		Vector2 AnchorReference
		{
			get
			{
				Rect pr = ParentRect;
				Vector2 a = anchorMinField + Vector2.Scale(anchorMaxField - anchorMinField, pivotField);
				return new Vector2(pr.xMin + pr.width * a.x, pr.yMin + pr.height * a.y);
			}
		}
		public Vector2 anchoredPosition
		{
			get { Vector3 lp = localPosition; return new Vector2(lp.x, lp.y) - AnchorReference; }
			set { Vector2 r = AnchorReference + value; localPosition = new Vector3(r.x, r.y, localPosition.z); }
		}
		public Vector3 anchoredPosition3D
		{
			get { Vector2 a = anchoredPosition; return new Vector3(a.x, a.y, localPosition.z); }
			set { anchoredPosition = new Vector2(value.x, value.y); Vector3 lp = localPosition; lp.z = value.z; localPosition = lp; }
		}
		public Rect rect
		{
			get
			{
				Rect pr = ParentRect;
				Vector2 size = Vector2.Scale(new Vector2(pr.width, pr.height), anchorMaxField - anchorMinField) + sizeDeltaField;
				return new Rect(-pivotField.x * size.x, -pivotField.y * size.y, size.x, size.y);
			}
		}
		public Vector2 offsetMin
		{
			get => anchoredPosition - Vector2.Scale(sizeDeltaField, pivotField);
			set
			{
				Vector2 d = value - offsetMin;
				sizeDeltaField -= d;
				anchoredPosition += Vector2.Scale(d, Vector2.one - pivotField);
			}
		}
		public Vector2 offsetMax
		{
			get => anchoredPosition + Vector2.Scale(sizeDeltaField, Vector2.one - pivotField);
			set
			{
				Vector2 d = value - offsetMax;
				sizeDeltaField += d;
				anchoredPosition += Vector2.Scale(d, pivotField);
			}
		}
		public void SetSizeWithCurrentAnchors(Axis axis, float size)
		{
			int i = (int)axis;
			Rect pr = ParentRect;
			float parentSize = i == 0 ? pr.width : pr.height;
			Vector2 s = sizeDeltaField;
			s[i] = size - parentSize * (anchorMaxField[i] - anchorMinField[i]);
			sizeDeltaField = s;
		}
		public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
		{
			int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
			bool end = edge == Edge.Top || edge == Edge.Right;
			var p = anchoredPosition;
			Vector2 amin = anchorMinField, amax = anchorMaxField, s = sizeDeltaField;
			amin[axis] = amax[axis] = end ? 1f : 0f;
			anchorMinField = amin; anchorMaxField = amax;
			s[axis] = size; sizeDeltaField = s;
			anchoredPosition = p;
			p = anchoredPosition;
			p[axis] = end ? -inset - size * (1f - pivotField[axis]) : inset + size * pivotField[axis];
			anchoredPosition = p;
		}
		/// <summary>
		/// Nothing checks the array, so a null array or one with fewer than four slots throws here
		/// (also through GetWorldCorners), where Unity logs an error and returns.
		/// </summary>
		public void GetLocalCorners(Vector3[] corners)
		{
			Rect r = rect;
			corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
			corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
		}
		public void GetWorldCorners(Vector3[] corners)
		{
			GetLocalCorners(corners);
			for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
		}
	}
}
