// Stand-in for the Unity engine: UnityEvent; Invoke calls every listener in order.
using System;

namespace UnityEngine.Events
{
	[Serializable]
	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) { Add(call); }
		public void Invoke() { foreach (UnityAction a in Snapshot()) a(); }
	}
}
