// Stand-in for the Unity engine: BasicResponseDelegate, the answer of a matchmaking request (UnityEngine.Networking.Match).
namespace UnityEngine.Networking.Match
{
	public delegate void BasicResponseDelegate(bool success, string extendedInfo);
}
