// Stand-in for the Unity engine: AnimatorStateInfo, the state an Animator layer is in.
namespace UnityEngine
{
	public struct AnimatorStateInfo
	{
		public AnimatorStateInfo(int fullPathHash, int shortNameHash, float normalizedTime, float length)
		{
			this.fullPathHash = fullPathHash; this.shortNameHash = shortNameHash; this.normalizedTime = normalizedTime; this.length = length;
		}
		public int fullPathHash { get; }
		public int shortNameHash { get; }
		public float normalizedTime { get; }
		public float length { get; }
	}
}
