// Stand-in for the Unity engine: SelectionBaseAttribute (editor picking).
using System;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public class SelectionBaseAttribute : Attribute { }
}
