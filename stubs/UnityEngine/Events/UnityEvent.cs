// Stand-in for the Unity engine: UnityEvent; Invoke calls the persistent calls, then every listener in order.
using System;

namespace UnityEngine.Events
{
	[Serializable]
	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) { Add(call); }
		public void Invoke() { InvokePersistent(Type.EmptyTypes, null); foreach (UnityAction a in Snapshot()) a(); }
	}
}
