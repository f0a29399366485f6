internal class OnShout : ServerEvent
{
	private readonly string vo;
	private readonly MissionVoiceMode mode;

	internal OnShout(string vo, MissionVoiceMode mode)
	{
		this.vo = vo;
		this.mode = mode;
	}

	internal override void Dispatch()
	{
		// Like OnMissionChatterEvent but with only voice and mode, no portrait or delays.
		MetaGameSingleton<InGameUI>.instance.OnShout(vo, mode);
	}
}
