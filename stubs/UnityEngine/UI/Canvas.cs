// Stand-in for the Unity engine: Canvas; keeps its render settings. ForceUpdateCanvases runs the layout fitters.
using System;
using UnityEngine.UI;

namespace UnityEngine
{
	public sealed class Canvas : Behaviour
	{
		public delegate void WillRenderCanvases();
		public static event WillRenderCanvases willRenderCanvases;
		public RenderMode renderMode { get; set; }
		public float scaleFactor { get; set; } = 1f;
		public Camera worldCamera { get; set; }
		public int sortingOrder { get; set; }
		public string sortingLayerName { get; set; } = "Default";

		public static void ForceUpdateCanvases()
		{
			willRenderCanvases?.Invoke();
			foreach (var f in Object.FindObjectsOfType<ContentSizeFitter>()) f.SetLayoutHorizontal();
			foreach (var f in Object.FindObjectsOfType<ContentSizeFitter>()) f.SetLayoutVertical();
		}
	}
}
