// Stand-in for the PS4 SDK: a parental-control answer. Nothing here asks the console, so a
// new one carries the plain defaults: age 0, no chat or user-content restriction known.
namespace Sony.NP.NpUtils
{
	public class GetParentalControlInfoResponse
	{
		public int Age;
		public bool ChatRestriction;
		public bool UGCRestriction;
	}
}
