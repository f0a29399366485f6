// Stand-in for the Unity engine: Ping. No network probe is sent: the ping is done at once and reports no reply (time -1).
namespace UnityEngine
{
	public sealed class Ping
	{
		public Ping(string address) { ip = address; }
		public bool isDone => true;
		public int time => -1;
		public string ip { get; }
	}
}
