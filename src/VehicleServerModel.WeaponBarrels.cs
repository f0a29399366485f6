/*
 * Holds one weapon's barrels in the older serialized layout; InitAfterLoad moves them into a
 * PartContainer, and Clone copies each barrel.
 */
using System.Collections.Generic;

public partial class VehicleServerModel
{
	private class WeaponBarrels
	{
		internal List<VehicleServerModel.WeaponBarrel> Barrels = new List<VehicleServerModel.WeaponBarrel>();

		public WeaponBarrels()
		{
		}

		internal VehicleServerModel.WeaponBarrels Clone()
		{
			WeaponBarrels clone = new WeaponBarrels();
			for (int i = 0, count = Barrels.Count; i < count; i++)
			{
				clone.Barrels.Add(Barrels[i].Clone());
			}
			return clone;
		}
	}
}
