// Stand-in for the PS4 SDK: PS4NpMain names the Sony.PS4.NP namespace and calls nothing in it,
// so this empty marker is all it holds.
namespace Sony.PS4.NP
{
	public static class NpStandIn
	{
	}
}
