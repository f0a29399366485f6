internal class OnMissionChatterEvent : ServerEvent
{
	private readonly Portrait portrait;
	private readonly string vo;
	private readonly MissionVoiceMode mode;
	private readonly float preDelay;
	private readonly bool lastChatter;
	private readonly float postDelay;

	internal OnMissionChatterEvent(Portrait portrait, string vo, MissionVoiceMode mode, float preDelay, bool lastChatter, float postDelay)
	{
		this.portrait = portrait;
		this.vo = vo;
		this.mode = mode;
		this.preDelay = preDelay;
		this.lastChatter = lastChatter;
		this.postDelay = postDelay;
	}

	internal override void Dispatch()
	{
		// All six values go on in constructor order; note lastChatter sits between the two delays.
		MetaGameSingleton<InGameUI>.instance.MissionChatter(portrait, vo, mode, preDelay, lastChatter, postDelay);
	}
}
