// Stand-in for the Unity engine: DataResponseDelegate<T>, the answer of a matchmaking request with data (UnityEngine.Networking.Match).
namespace UnityEngine.Networking.Match
{
	public delegate void DataResponseDelegate<T>(bool success, string extendedInfo, T responseData);
}
