// Stand-in for the Unity engine: BaseMeshEffect, the base of UI mesh modifiers (Shadow, Outline).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public abstract class BaseMeshEffect : UIBehaviour
	{
	}
}
