// Stand-in for Steamworks: persona state change notification (no fields are read).
namespace Steamworks
{
	public struct PersonaStateChange_t
	{
	}
}
