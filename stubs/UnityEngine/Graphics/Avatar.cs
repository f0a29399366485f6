// Stand-in for the Unity engine: Avatar, a humanoid rig description (holds nothing).
namespace UnityEngine
{
	public class Avatar : Object
	{
		public bool isValid => true;
		public bool isHuman { get; set; }
	}
}
