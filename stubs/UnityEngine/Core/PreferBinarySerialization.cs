// Stand-in for the Unity engine: PreferBinarySerialization (asset storage format).
using System;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public sealed class PreferBinarySerialization : Attribute { }
}
