// Stand-in for the Unity engine: DisallowMultipleComponent (editor rule; not enforced).
using System;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public sealed class DisallowMultipleComponent : Attribute { }
}
