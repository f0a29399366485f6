// Stand-in for the Unity engine: AssetBundleRequest; done at once with the asset found (none here).
namespace UnityEngine
{
	public class AssetBundleRequest : AsyncOperation
	{
		public Object asset { get; }
		public AssetBundleRequest(Object asset) : base(true) { this.asset = asset; }
	}
}
