// Stand-in for the Unity engine: YieldInstruction, base of the things a coroutine can wait on.
namespace UnityEngine
{
	public class YieldInstruction { }
}
