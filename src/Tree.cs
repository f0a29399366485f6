using System;
using UnityEngine;

/// <summary>
/// A tree of the level (a terrain tree prototype or a placed tree): how vehicles deal with it
/// when they drive into it and which effects it makes when it falls or burns.
/// </summary>
public class Tree : MonoBehaviour
{
	[Serializable]
	public class TrampleProperties
	{
		public enum Interaction
		{
			None,
			Evade,
			Fall
		}

		public enum EffectType
		{
			None,
			Normal,
			Bare,
			Pine,
			OnlyContact,
			Disable
		}

		public enum EffectSize
		{
			Small,
			Normal
		}

		public Interaction interactionWithLightVehicle = Interaction.Evade;
		public Interaction interactionWithHeavyVehicle = Interaction.Fall;
		public EffectType effectType = EffectType.Normal;
		public EffectSize effectSize = EffectSize.Normal;
	}

	public TrampleProperties trampleProperties = new TrampleProperties();
}
