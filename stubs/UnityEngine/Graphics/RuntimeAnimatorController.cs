// Stand-in for the Unity engine: RuntimeAnimatorController, an animator's state machine asset (holds its clips only).
namespace UnityEngine
{
	public class RuntimeAnimatorController : Object
	{
	}
}
