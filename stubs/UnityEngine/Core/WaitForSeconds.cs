// Stand-in for the Unity engine: WaitForSeconds, resumes a coroutine after scaled game time passes.
namespace UnityEngine
{
	public sealed class WaitForSeconds : YieldInstruction
	{
		internal float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}
}
