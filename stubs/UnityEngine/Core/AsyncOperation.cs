// Stand-in for the Unity engine: AsyncOperation; a coroutine yielding it waits until isDone. Derived operations (scene load, asset requests) complete it.
using System;

namespace UnityEngine
{
	public class AsyncOperation : YieldInstruction
	{
		bool isDoneField;
		Action<AsyncOperation> completedHandlers;
		public bool isDone => isDoneField;
		public float progress { get; protected set; }
		public int priority { get; set; }
		public event Action<AsyncOperation> completed
		{
			add { if (isDoneField) value?.Invoke(this); else completedHandlers += value; }
			remove { completedHandlers -= value; }
		}
		public AsyncOperation() { }
		public AsyncOperation(bool done) { if (done) { isDoneField = true; progress = 1f; } }
		// Marks the operation done and calls the completed handlers (called by the derived operation when its work is finished).
		protected internal void Complete()
		{
			if (isDoneField) return;
			isDoneField = true;
			progress = 1f;
			var h = completedHandlers; completedHandlers = null;
			h?.Invoke(this);
		}
	}
}
