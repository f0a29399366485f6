internal class OnSelectControlGroupEvent : ServerEvent
{
	private readonly ControlGroupID id;

	internal OnSelectControlGroupEvent(ControlGroupID id)
	{
		this.id = id;
	}

	internal override void Dispatch()
	{
		// Selects the control group with this id through ControlGroupUI.
		MonoBehaviourSingleton<ControlGroupUI>.instance.SelectUnitGroup(id);
	}
}
