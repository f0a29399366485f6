// Stand-in for the Unity engine: Display; one display of the screen's size.
namespace UnityEngine
{
	public class Display
	{
		public static Display[] displays { get; } = { new Display() };
		public static Display main => displays[0];
		public void Activate() { }
	}
}
