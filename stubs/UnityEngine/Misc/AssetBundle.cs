// Stand-in for the Unity engine: AssetBundle; bundle files cannot be read here: a missing file gives null, a present one an empty bundle.
using System.IO;

namespace UnityEngine
{
	public class AssetBundle : Object
	{
		public static AssetBundle LoadFromFile(string path)
		{
			if (string.IsNullOrEmpty(path) || !File.Exists(path)) { Debug.LogError("Unable to open archive file: " + path); return null; }
			return new AssetBundle { name = Path.GetFileName(path) };
		}
		public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new AssetBundleCreateRequest(LoadFromFile(path));
		public bool Contains(string name) => false;
		public string[] GetAllAssetNames() => new string[0];
		public string[] GetAllScenePaths() => new string[0];
		public Object LoadAsset(string name) => null;
		public T LoadAsset<T>(string name) where T : Object => null;
		public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object => new AssetBundleRequest(null);
		public AssetBundleRequest LoadAssetAsync(string name) => new AssetBundleRequest(null);
		public void Unload(bool unloadAllLoadedObjects) { Object.DestroyImmediate(this); }
	}
}
