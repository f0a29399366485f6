// Stand-in for the Unity engine: ImageEffectAllowedInSceneView (editor scene view).
using System;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ImageEffectAllowedInSceneView : Attribute { }
}
