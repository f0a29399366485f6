/*
 * Minimal feedback with no renderers and no per-frame work; on start it pins a minimal server
 * model's elevation to this object's height unless a save game is loading.
 */
using UnityEngine;

// Does noting at all, for prototyping
public class DummyFeedback : UnitFeedbackBase
{
	internal override void InitModel()
	{
		renderers = new System.Collections.Generic.List<Renderer>();
	}

	internal override void ClientStart()
	{
		MinimalServerModel minimalModel = unit.serverUnit.serverModel as MinimalServerModel;
		if (minimalModel != null && !MetaGame.instance.IsLoadingSaveGame)
		{
			minimalModel.expliciteElevation = true;
			minimalModel.elevation = transform.position.y;
		}
	}

	internal override void ClientUpdate()
	{
	}
}
