// Stand-in for the Unity engine: AssetBundleCreateRequest; done at once with the bundle (null when the file is missing).
namespace UnityEngine
{
	public class AssetBundleCreateRequest : AsyncOperation
	{
		public AssetBundle assetBundle { get; }
		public AssetBundleCreateRequest(AssetBundle bundle) : base(true) { assetBundle = bundle; }
	}
}
