// Stand-in for the Unity engine: UnityEvent<T0>; Invoke calls the persistent calls, then every listener in order.
using System;

namespace UnityEngine.Events
{
	[Serializable]
	public class UnityEvent<T0> : UnityEventBase
	{
		public void AddListener(UnityAction<T0> call) { Add(call); }
		public void Invoke(T0 arg0) { InvokePersistent(new[] { typeof(T0) }, new object[] { arg0 }); foreach (UnityAction<T0> a in Snapshot()) a(arg0); }
	}
}
