// Stand-in for the Unity engine: Joint, links a body to another; values are kept (no physics is simulated).
namespace UnityEngine
{
	public class Joint : Component
	{
		public Rigidbody connectedBody { get; set; }
		public Vector3 anchor { get; set; }
		public Vector3 axis { get; set; } = Vector3.right;
	}
}
