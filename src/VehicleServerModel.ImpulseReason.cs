public partial class VehicleServerModel
{
	/// <summary>
	/// Chooses which feedback scale AddImpulse multiplies an impulse by.
	/// </summary>
	internal enum ImpulseReason
	{
		Impact,
		WeaponShot,
	}
}
