// Stand-in for the PS4 SDK: the kind of an entitlement. PS4NpMain only names it in an alias;
// no entitlement is ever granted here, so it has no members.
namespace Sony.NP.Entitlements
{
	public enum EntitlementType
	{
	}
}
