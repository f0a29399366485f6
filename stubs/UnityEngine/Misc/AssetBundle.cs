// Stand-in for the Unity engine: AssetBundle; bundle files cannot be read here: a missing file gives null, a present one a bundle
// holding only the assets the host registered for that file name (StandIn.Player.RegisterBundleAsset); its scenes are the
// registered names that end in ".unity".
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace UnityEngine
{
	public class AssetBundle : Object
	{
		static readonly Dictionary<string, Dictionary<string, Object>> registered = new Dictionary<string, Dictionary<string, Object>>();
		internal static void Register(string bundle, string assetName, Object asset)
		{
			if (!registered.TryGetValue(bundle, out var d)) registered[bundle] = d = new Dictionary<string, Object>();
			d[assetName] = asset;
		}
		Object Find(string name, System.Type type) =>
			name != null && registered.TryGetValue(this.name, out var d) && d.TryGetValue(name, out var o) && o && type.IsInstanceOfType(o) ? o : null;

		public static AssetBundle LoadFromFile(string path)
		{
			if (string.IsNullOrEmpty(path) || !File.Exists(path)) { Debug.LogError("Unable to open archive file: " + path); return null; }
			return new AssetBundle { name = Path.GetFileName(path) };
		}
		public bool Contains(string name) => Find(name, typeof(Object)) != null;
		public string[] GetAllScenePaths() => registered.TryGetValue(name, out var d) ? d.Keys.Where(k => k.EndsWith(".unity")).ToArray() : new string[0];
		public Object LoadAsset(string name) => Find(name, typeof(Object));
		public T LoadAsset<T>(string name) where T : Object => (T)Find(name, typeof(T));
		public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object => new AssetBundleRequest(Find(name, typeof(T)));
		public AssetBundleRequest LoadAssetAsync(string name) => new AssetBundleRequest(Find(name, typeof(Object)));
		public void Unload(bool unloadAllLoadedObjects) { Object.DestroyImmediate(this); }
	}
}
