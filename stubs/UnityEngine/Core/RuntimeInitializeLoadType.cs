// Stand-in for the Unity engine: RuntimeInitializeLoadType.
using System;

namespace UnityEngine
{
	public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1 }
}
