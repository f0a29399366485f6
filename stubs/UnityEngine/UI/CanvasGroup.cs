// Stand-in for the Unity engine: CanvasGroup; keeps alpha and the interactable/raycast flags.
namespace UnityEngine
{
	public sealed class CanvasGroup : Behaviour
	{
		float alphaField = 1f;
		public float alpha { get => alphaField; set => alphaField = Mathf.Clamp01(value); }
		public bool interactable { get; set; } = true;
	}
}
