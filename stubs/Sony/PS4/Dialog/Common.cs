// Stand-in for the PS4 SDK: system message dialogs. Nothing is drawn; the last message asked
// for is kept.
namespace Sony.PS4.Dialog
{
	public static class Common
	{
		public enum SystemMessageType
		{
			PARENTAL_LEVEL_LIMITED_CHAT,
		}

		public static SystemMessageType? LastShown { get; private set; }

		public static void ShowSystemMessage(SystemMessageType type, int value)
		{
			LastShown = type;
		}
	}
}
