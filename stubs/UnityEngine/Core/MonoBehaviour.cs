// Stand-in for the Unity engine: MonoBehaviour; its messages (Awake, Start, Update, ...) are found by reflection and run by StandIn.Player.
using System;
using System.Collections;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
	/// <summary>
	/// Invoke and coroutine calls are forwarded to Player together with this behaviour; the
	/// internal fields hold per-instance lifecycle flags and bound message delegates.
	/// </summary>
	public class MonoBehaviour : Behaviour
	{
		internal bool awoken, started, startQueued, onEnableCalled;
		internal Action updateMsg, lateUpdateMsg, fixedUpdateMsg, onGuiMsg;
		internal bool messagesBound;

		public static void print(object message) => Debug.Log(message);

		public void Invoke(string methodName, float time) => Player.AddInvoke(this, methodName, time, -1f);
		public void CancelInvoke() => Player.CancelInvoke(this, null);
		public void CancelInvoke(string methodName) => Player.CancelInvoke(this, methodName);
		public bool IsInvoking() => Player.IsInvoking(this, null);
		public bool IsInvoking(string methodName) => Player.IsInvoking(this, methodName);

		public Coroutine StartCoroutine(IEnumerator routine) => Player.StartCoroutine(this, routine, null);
		public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
		public Coroutine StartCoroutine(string methodName, object value)
		{
			MethodInfo m = Player.FindMethod(GetType(), methodName, value == null ? 0 : 1);
			if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
			object r = Player.Call(m, this, value == null ? null : new[] { value });
			return r is IEnumerator e ? Player.StartCoroutine(this, e, methodName) : null;
		}
		public void StopCoroutine(IEnumerator routine) => Player.StopCoroutines(this, routine, null, null);
		public void StopCoroutine(Coroutine routine) => Player.StopCoroutines(this, null, routine, null);
		public void StopCoroutine(string methodName) => Player.StopCoroutines(this, null, null, methodName);
	}
}
