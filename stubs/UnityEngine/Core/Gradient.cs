// Stand-in for the Unity engine: Gradient, color and alpha keys evaluated for real (blended or fixed).
using System;

namespace UnityEngine
{
	[Serializable]
	public class Gradient
	{
		GradientColorKey[] colorKeysField = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
		GradientAlphaKey[] alphaKeysField = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
		public GradientMode mode { get; set; }
		static GradientColorKey[] Sorted(GradientColorKey[] k) { var c = (GradientColorKey[])(k ?? new GradientColorKey[0]).Clone(); Array.Sort(c, (a, b) => a.time.CompareTo(b.time)); return c; }
		static GradientAlphaKey[] Sorted(GradientAlphaKey[] k) { var c = (GradientAlphaKey[])(k ?? new GradientAlphaKey[0]).Clone(); Array.Sort(c, (a, b) => a.time.CompareTo(b.time)); return c; }

		/// <summary>
		/// Keys can't be set here, so this gives opaque white; Unity takes keys through SetKeys.
		/// </summary>
		public Color Evaluate(float time)
		{
			Color c = Color.white;
			var ck = colorKeysField; var ak = alphaKeysField;
			if (ck.Length > 0)
			{
				int i = 0;
				while (i < ck.Length && ck[i].time < time) i++;
				if (i == 0) c = ck[0].color;
				else if (i == ck.Length) c = ck[ck.Length - 1].color;
				else if (mode == GradientMode.Fixed) c = ck[i].color;
				else { var a = ck[i - 1]; var b = ck[i]; c = Color.Lerp(a.color, b.color, b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f); }
			}
			float alpha = 1f;
			if (ak.Length > 0)
			{
				int i = 0;
				while (i < ak.Length && ak[i].time < time) i++;
				if (i == 0) alpha = ak[0].alpha;
				else if (i == ak.Length) alpha = ak[ak.Length - 1].alpha;
				else if (mode == GradientMode.Fixed) alpha = ak[i].alpha;
				else { var a = ak[i - 1]; var b = ak[i]; alpha = Mathf.Lerp(a.alpha, b.alpha, b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f); }
			}
			c.a = alpha;
			return c;
		}
	}
}
