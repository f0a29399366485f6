/*
 * Serializable data holders: CrewProtection keeps one protection type per crew seat plus
 * passengers, and DriverInfo reads driver properties from an assigned prototype, or else from its
 * own inline properties.
 */
using Kite;
using UnityEngine;

[System.Serializable]
public class CrewProtection
{
	[Tooltip("Driver")]
	public	CrewProtectionType	crew1;
	[Tooltip("Gunner1")]
	public	CrewProtectionType	crew2;
	[Tooltip("Gunner2")]
	public	CrewProtectionType	crew3;
	[Tooltip("Gunner3")]
	public	CrewProtectionType	crew4;
	[Tooltip("Gunner4")]
	public	CrewProtectionType	crew5;
	[Tooltip("Gunner5")]
	public	CrewProtectionType	crew6;
	[Tooltip("Passengers")]
	public	CrewProtectionType	allPassengers;
}

[System.Serializable]
public class DriverInfo
{
	public DriverPrototype prototype;
	public DriverProperties properties;

	internal DriverProperties Properties
	{
		get
		{
			// When prototype converts to false, such as when none is assigned, the inline
			// properties are returned instead.
			return prototype ? prototype.properties : properties;
		}
	}
}
