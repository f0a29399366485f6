using System;

/// <summary>
/// How a prop answers each kind of contact.
/// </summary>
[Serializable]
public struct PropInteractionData
{
	public PropInteraction impact;
	public PropInteraction infantry;
	public PropInteraction lightVehicle;
	public PropInteraction heavyVehicle;
	public PropInteraction land;
	public PropInteraction deepWater;
}
