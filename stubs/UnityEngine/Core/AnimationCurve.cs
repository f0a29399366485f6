// Stand-in for the Unity engine: AnimationCurve, keys evaluated by cubic Hermite interpolation (computed for real).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	[Serializable]
	public class AnimationCurve
	{
		readonly List<Keyframe> list = new List<Keyframe>();
		public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
		public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

		public AnimationCurve() { }
		public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
		public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
		{
			float s = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
			return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, s), new Keyframe(timeEnd, valueEnd, s, 0f));
		}
		public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
		public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
			new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));

		public Keyframe[] keys
		{
			get => list.ToArray();
			set { list.Clear(); if (value != null) list.AddRange(value); list.Sort((a, b) => a.time.CompareTo(b.time)); }
		}
		public int length => list.Count;
		public Keyframe this[int index] => list[index];

		public int AddKey(float time, float value)
		{
			int i = AddKey(new Keyframe(time, value));
			for (int j = i - 1; i >= 0 && j <= i + 1; j++) if (j >= 0 && j < list.Count) SmoothTangents(j, 0f);
			return i;
		}
		public int AddKey(Keyframe key)
		{
			int i = 0;
			while (i < list.Count && list[i].time < key.time) i++;
			if (i < list.Count && list[i].time == key.time) return -1;
			list.Insert(i, key);
			return i;
		}
		// Tangent from the neighbouring keys (what auto tangents give).
		public void SmoothTangents(int index, float weight)
		{
			if (index < 0 || index >= list.Count) return;
			var k = list[index];
			// The weight argument has no effect in this stub. Unity's SmoothTangents applies it as
			// a smoothing weight to the key's tangents.
			float t = list.Count < 2 ? 0f : index == 0 ? Slope(list[0], list[1]) : index == list.Count - 1 ? Slope(list[index - 1], list[index]) : Slope(list[index - 1], list[index + 1]);
			k.inTangent = k.outTangent = t;
			list[index] = k;
		}
		static float Slope(Keyframe a, Keyframe b) => b.time != a.time ? (b.value - a.value) / (b.time - a.time) : 0f;

		public float Evaluate(float time)
		{
			int n = list.Count;
			if (n == 0) return 0f;
			if (n == 1) return list[0].value;
			float t0 = list[0].time, t1 = list[n - 1].time, len = t1 - t0;
			if (time < t0) time = Wrap(preWrapMode, time, t0, len);
			else if (time > t1) time = Wrap(postWrapMode, time, t0, len);
			if (time <= t0) return list[0].value;
			if (time >= t1) return list[n - 1].value;
			int i = 1;
			while (list[i].time < time) i++;
			Keyframe a = list[i - 1], b = list[i];
			float dt = b.time - a.time;
			if (dt <= 0f) return b.value;
			if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
			float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
			// This stub evaluates only the plain Hermite form and reads no key weights. Unity also
			// honours keys with weighted tangents, which change the shape of the segment.
			return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * dt * a.outTangent + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * dt * b.inTangent;
		}
		static float Wrap(WrapMode mode, float time, float start, float len)
		{
			if (len <= 0f) return start;
			if (mode == WrapMode.Loop) return start + Mathf.Repeat(time - start, len);
			if (mode == WrapMode.PingPong) return start + Mathf.PingPong(time - start, len);
			return time;
		}
	}
}
