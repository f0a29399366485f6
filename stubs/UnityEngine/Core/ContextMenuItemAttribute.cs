// Stand-in for the Unity engine: ContextMenuItemAttribute (editor menu entry).
using System;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
	public class ContextMenuItemAttribute : PropertyAttribute
	{
		public readonly string name, function;
		public ContextMenuItemAttribute(string name, string function) { this.name = name; this.function = function; }
	}
}
