// Stand-in for the Unity engine: RaycastHit (never filled: the stand-in's raycasts hit nothing).
namespace UnityEngine
{
	public struct RaycastHit
	{
		public Vector3 point { get; set; }
		public Vector3 normal { get; set; }
		public float distance { get; set; }
		public Collider collider => null;
		public Transform transform => null;
		public Rigidbody rigidbody => null;
	}
}
