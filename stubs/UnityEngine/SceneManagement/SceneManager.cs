// Stand-in for the Unity engine: SceneManager; loads and unloads the scenes registered with StandIn.Player.
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
	public static class SceneManager
	{
		sealed class SceneOperation : AsyncOperation
		{
			public void Done() { Complete(); }
		}

		public static Scene GetActiveScene() { return new Scene(Player.ActiveScene); }
		public static bool SetActiveScene(Scene scene) { return scene.name != null && Player.SetActiveScene(scene.name); }
		public static Scene GetSceneByName(string name)
		{
			// Only an exact name match is found here; Unity also accepts the scene's path as shown
			// in Build Settings, without the .unity extension.
			foreach (var s in Player.LoadedScenes) if (s == name) return new Scene(s);
			return default(Scene);
		}
		public static Scene GetSceneByBuildIndex(int buildIndex)
		{
			var n = Player.SceneNameAt(buildIndex);
			return n != null && Player.IsSceneLoaded(n) ? new Scene(n) : default(Scene);
		}

		public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) { Player.LoadScene(sceneName, mode == LoadSceneMode.Additive); }
		public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) { LoadScene(Player.SceneNameAt(sceneBuildIndex), mode); }

		// The load happens at the end of the current frame (or at once outside a frame); the operation is done after it.
		public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
		{
			if (!Player.HasScene(sceneName)) { Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been registered."); return null; }
			var op = new SceneOperation();
			Player.LoadScene(sceneName, mode == LoadSceneMode.Additive, op.Done);
			return op;
		}
		public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) { return LoadSceneAsync(Player.SceneNameAt(sceneBuildIndex), mode); }

		public static AsyncOperation UnloadSceneAsync(string sceneName)
		{
			if (sceneName == null || !Player.IsSceneLoaded(sceneName)) return null;
			var op = new SceneOperation();
			Player.UnloadScene(sceneName, op.Done);
			return op;
		}
		public static AsyncOperation UnloadSceneAsync(Scene scene) { return UnloadSceneAsync(scene.name); }
		public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) { return UnloadSceneAsync(Player.SceneNameAt(sceneBuildIndex)); }
	}
}
