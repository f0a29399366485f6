using System.Globalization;

/// <summary>
/// What the game asks of the platform it runs on.
/// </summary>
internal static class Platform
{
	/// <summary>
	/// The English name of the system's UI language ("English", "German", ...), the form the
	/// localization config lists its languages in.
	/// </summary>
	internal static string GetLanguage()
	{
		CultureInfo culture = CultureInfo.CurrentUICulture;
		while (!culture.IsNeutralCulture && culture.Parent != CultureInfo.InvariantCulture && culture.Parent != culture)
		{
			culture = culture.Parent;
		}
		return culture.EnglishName;
	}
}
