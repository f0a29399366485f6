using System.Collections.Generic;
using UnityEngine;

internal class OnInsertQueuedGroupCommandEvent : ServerEvent
{
	private readonly List<ServerUnit> selection;
	private readonly Vector3 targetPoint;

	internal OnInsertQueuedGroupCommandEvent(List<ServerUnit> selection, Vector3 targetPoint)
	{
		// Copied, as the queue record's list loses units before the client reads it.
		this.selection = new List<ServerUnit>(selection);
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
