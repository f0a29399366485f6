// Stand-in for the Unity engine: ExecuteAlways (there is no edit mode here).
using System;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ExecuteAlways : Attribute { }
}
