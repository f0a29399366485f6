// Stand-in for the Unity engine: LayoutGroup, the base of UI layout groups; keeps its settings.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public abstract class LayoutGroup : UIBehaviour
	{
	}
}
