public partial class VehicleServerModel
{
	protected partial class ServerWheel
	{
		/// <summary>
		/// Decides which wheel lists a contact joins and how each update places it.
		/// </summary>
		internal enum WheelType
		{
			Wheel,
			FrontWheel,
			TowingHook,
			Support,
		}
	}
}
