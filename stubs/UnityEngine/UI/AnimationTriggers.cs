// Stand-in for the Unity engine: AnimationTriggers, the trigger names of a Selectable's states.
namespace UnityEngine.UI
{
	public class AnimationTriggers
	{
		public string normalTrigger { get; set; } = "Normal";
		public string highlightedTrigger { get; set; } = "Highlighted";
		public string pressedTrigger { get; set; } = "Pressed";
		public string selectedTrigger { get; set; } = "Selected";
		public string disabledTrigger { get; set; } = "Disabled";
	}
}
