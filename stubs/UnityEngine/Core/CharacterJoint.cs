// Stand-in for the Unity engine: CharacterJoint, a ragdoll joint (values kept).
namespace UnityEngine
{
	public class CharacterJoint : Joint
	{
	}
}
