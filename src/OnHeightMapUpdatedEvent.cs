internal class OnHeightMapUpdatedEvent : ServerEvent
{
	internal OnHeightMapUpdatedEvent()
	{
	}

	internal override void Dispatch()
	{
		// Only sets a flag; no terrain work is done inside Dispatch itself.
		MonoBehaviourSingletonEditMode<TerrainManager>.Instance.heightMapUpdated = true;
	}
}
