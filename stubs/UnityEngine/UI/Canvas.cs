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
		public float referencePixelsPerUnit { get; set; } = 100f;
		public Camera worldCamera { get; set; }
		public float planeDistance { get; set; } = 100f;
		public int sortingOrder { get; set; }
		public string sortingLayerName { get; set; } = "Default";
		public bool overrideSorting { get; set; }
		public bool pixelPerfect { get; set; }
		public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
		public Canvas rootCanvas { get { var c = this; for (var t = transform.parent; t != null; t = t.parent) { var p = t.GetComponent<Canvas>(); if (p != null) c = p; } return c; } }
		public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);

		public static void ForceUpdateCanvases()
		{
			willRenderCanvases?.Invoke();
			foreach (var f in Object.FindObjectsOfType<ContentSizeFitter>()) f.SetLayoutHorizontal();
			foreach (var f in Object.FindObjectsOfType<ContentSizeFitter>()) f.SetLayoutVertical();
		}
	}
}
