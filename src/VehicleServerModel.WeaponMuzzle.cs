/*
 * Holds one weapon's muzzle transforms in the older serialized layout, which InitAfterLoad
 * converts into PartContainer entries.
 */
using System.Collections.Generic;

using Kite;

public partial class VehicleServerModel
{
	private class WeaponMuzzle
	{
		internal List<ServerTransform> Muzzles = new List<ServerTransform>();

		public WeaponMuzzle()
		{
		}

		internal VehicleServerModel.WeaponMuzzle Clone()
		{
			WeaponMuzzle clone = new WeaponMuzzle();
			for (int i = 0, count = Muzzles.Count; i < count; i++)
			{
				clone.Muzzles.Add(Muzzles[i].Clone());
			}
			return clone;
		}
	}
}
