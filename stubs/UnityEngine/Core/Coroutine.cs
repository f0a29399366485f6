// Stand-in for the Unity engine: Coroutine, a running IEnumerator owned by a MonoBehaviour and resumed by StandIn.Player.
using System.Collections;

namespace UnityEngine
{
	public sealed class Coroutine : YieldInstruction
	{
		internal MonoBehaviour owner;
		internal IEnumerator routine;
		internal string methodName;
		internal object wait;
		internal int waitFrame, waitPhase;
		internal float waitUntil;
		internal bool done, running;
		internal Coroutine waitingParent;
		internal Coroutine() { }
	}
}
