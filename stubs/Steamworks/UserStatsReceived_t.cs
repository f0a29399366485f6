// Stand-in for Steamworks: user stats received notification (no fields are read).
namespace Steamworks
{
	public struct UserStatsReceived_t
	{
	}
}
