// Stand-in for the Unity engine: ImageEffectOpaque (rendering order of an image effect; nothing is rendered).
using System;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ImageEffectOpaque : Attribute { }
}
