// Stand-in for the Unity editor: UnityEventTools, how a scene or prefab is wired in the editor: a persistent call to a method of a
// scene object, kept by the event and carried over by Instantiate onto the copy's own objects.
using System;
using UnityEngine.Events;

namespace UnityEditor.Events
{
	public static class UnityEventTools
	{
		public static void AddPersistentListener(UnityEvent unityEvent, UnityAction call) => Add(unityEvent, call);
		// A call that takes none of the event's arguments (e.g. a slider's change to a method with no parameters).
		public static void AddVoidPersistentListener(UnityEventBase unityEvent, UnityAction call) => Add(unityEvent, call);

		static void Add(UnityEventBase unityEvent, Delegate call)
		{
			if (!(call.Target is UnityEngine.Object target)) throw new ArgumentException("A persistent call needs a method of a scene object.");
			unityEvent.AddPersistent(target, call.Method.Name);
		}
	}
}
