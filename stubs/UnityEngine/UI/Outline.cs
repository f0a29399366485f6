// Stand-in for the Unity engine: UI Outline effect; keeps its colour and distance.
namespace UnityEngine.UI
{
	public class Outline : Shadow
	{
	}
}
