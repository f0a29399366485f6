// Stand-in for the Unity engine: Collider2D, base of the 2D colliders (no 2D physics scene here).
namespace UnityEngine
{
	public class Collider2D : Behaviour
	{
		public Vector2 offset { get; set; }
		public virtual bool OverlapPoint(Vector2 point) => false;
	}
}
