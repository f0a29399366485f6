internal class OnStartTutorialEvent : ServerEvent
{
	private readonly TutorialType type;
	private readonly bool hardcore;
	private readonly string param;
	private readonly float time;

	/// <summary>
	/// This shorter constructor chains to the full one with param null, so Dispatch may pass a null
	/// param.
	/// </summary>
	internal OnStartTutorialEvent(TutorialType type, bool hardcore, float time) : this(type, hardcore, null, time)
	{
	}

	internal OnStartTutorialEvent(TutorialType type, bool hardcore, string param, float time)
	{
		this.type = type;
		this.hardcore = hardcore;
		this.param = param;
		this.time = time;
	}

	internal override void Dispatch()
	{
		MonoBehaviourSingleton<TutorialSystemUI>.instance.OnStartTutorialEvent(type, hardcore, param, time);
	}
}
