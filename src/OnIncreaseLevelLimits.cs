internal class OnIncreaseLevelLimits : ServerEvent
{
	internal OnIncreaseLevelLimits()
	{
	}

	internal override void Dispatch()
	{
		// Carries no data; the whole change is made inside LevelLimits.
		MonoBehaviourSingletonEditMode<LevelLimits>.Instance.OnIncreaseLevelLimits();
	}
}
