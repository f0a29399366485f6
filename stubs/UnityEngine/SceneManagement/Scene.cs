// Stand-in for the Unity engine: Scene, a handle on a scene registered with StandIn.Player (by name).
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
	/// <summary>
	/// Keyed by name rather than Unity's integer handle, so equality compares names, and path is
	/// always built as Assets/Scenes/name.unity.
	/// </summary>
	public struct Scene
	{
		readonly string sceneName;
		internal Scene(string name) { sceneName = name; }
		public string name => sceneName;
		public string path => sceneName == null ? null : "Assets/Scenes/" + sceneName + ".unity";
		public int buildIndex => sceneName == null ? -1 : Player.SceneIndexOf(sceneName);
		public bool isLoaded => sceneName != null && Player.IsSceneLoaded(sceneName);
		public bool IsValid() { return sceneName != null && (Player.HasScene(sceneName) || sceneName == "DontDestroyOnLoad"); }
		public GameObject[] GetRootGameObjects() { return sceneName == null ? new GameObject[0] : Player.RootObjects(sceneName); }
		public static bool operator ==(Scene a, Scene b) { return a.sceneName == b.sceneName; }
		public static bool operator !=(Scene a, Scene b) { return a.sceneName != b.sceneName; }
		public override bool Equals(object other) { return other is Scene s && s.sceneName == sceneName; }
		public override int GetHashCode() { return sceneName == null ? 0 : sceneName.GetHashCode(); }
	}
}
