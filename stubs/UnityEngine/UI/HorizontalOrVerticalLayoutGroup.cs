// Stand-in for the Unity engine: HorizontalOrVerticalLayoutGroup; keeps spacing and child control flags.
namespace UnityEngine.UI
{
	public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
	{
		public float spacing { get; set; }
	}
}
