// Stand-in for the Unity engine: UnityEventBase, the listener list behind every UnityEvent: the runtime listeners (AddListener)
// and the persistent calls a scene or prefab holds (a target object and its method's name), which Instantiate copies with the
// target moved onto the copy, as the engine's serializer does.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
	[Serializable]
	public abstract class UnityEventBase
	{
		[Serializable] sealed class PersistentCall { public Object target; public string methodName; }

		protected readonly List<Delegate> listeners = new List<Delegate>();
		readonly List<PersistentCall> persistentCalls = new List<PersistentCall>();
		protected void Add(Delegate d) { if (d != null) listeners.Add(d); }
		protected void Remove(Delegate d) { listeners.Remove(d); }
		protected Delegate[] Snapshot() { return listeners.ToArray(); }

		internal void AddPersistent(Object target, string methodName) => persistentCalls.Add(new PersistentCall { target = target, methodName = methodName });

		// The persistent calls run first; a method that takes the event's arguments gets them, one that takes none is called bare.
		protected void InvokePersistent(Type[] types, object[] args)
		{
			foreach (var c in persistentCalls.ToArray())
			{
				if (c.target == null) continue;
				const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
				var m = c.target.GetType().GetMethod(c.methodName, flags, null, types, null) ?? c.target.GetType().GetMethod(c.methodName, flags, null, Type.EmptyTypes, null);
				StandIn.Player.Call(m, c.target, m.GetParameters().Length == 0 ? null : args);
			}
		}
	}
}
