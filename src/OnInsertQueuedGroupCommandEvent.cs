using System.Collections.Generic;
using UnityEngine;

internal class OnInsertQueuedGroupCommandEvent : ServerEvent
{
	private readonly List<ServerUnit> selection;
	private readonly Vector3 targetPoint;

	internal OnInsertQueuedGroupCommandEvent(List<ServerUnit> selection, Vector3 targetPoint)
	{
		this.selection = selection;
		this.targetPoint = targetPoint;
	}

	internal override void Dispatch()
	{
		var unitList = new List<Unit>();
		foreach (var s in selection)
			if (s.clientUnit)
				unitList.Add(s.clientUnit);
		MetaGameSingleton<InGameUI>.instance.InsertQueuedGroupCommand(unitList, targetPoint);
	}
}
