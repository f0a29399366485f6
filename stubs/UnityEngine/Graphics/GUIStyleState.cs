// Stand-in for the Unity engine: GUIStyleState, the background and text colour of one state of a GUIStyle.
namespace UnityEngine
{
	public class GUIStyleState
	{
		public Texture2D background { get; set; }
	}
}
