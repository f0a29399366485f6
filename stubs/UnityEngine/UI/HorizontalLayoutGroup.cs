// Stand-in for the Unity engine: HorizontalLayoutGroup; keeps its settings, lays nothing out.
namespace UnityEngine.UI
{
	public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
	{
	}
}
