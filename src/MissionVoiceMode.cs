/// <summary>
/// One of two voice modes of a mission, Normal or Radio.
/// </summary>
public enum MissionVoiceMode
{
	Normal,
	Radio,
}
