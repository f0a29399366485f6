// Stand-in for Steamworks: a registered notification listener; the game only declares fields of it.
namespace Steamworks
{
	public class Callback<T>
	{
	}
}
