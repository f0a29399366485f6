// Stand-in for the Unity engine: CanvasScaler; keeps its scale settings.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class CanvasScaler : UIBehaviour
	{
		public float scaleFactor { get; set; } = 1f;
	}
}
