/*
 * Holds the parts of one weapon, such as its barrels, muzzles or elevation bases; Clone copies
 * each part through the part's own Clone, and SortParts orders them by the part's Comparison.
 */
using System.Collections.Generic;

using Kite;

public partial class VehicleServerModel
{
	internal class PartContainer<T> where T : class, IPart<T>
	{
		internal List<T> parts = new List<T>();

		public PartContainer()
		{
		}

		internal VehicleServerModel.PartContainer<T> Clone()
		{
			PartContainer<T> clone = new PartContainer<T>();
			for (int i = 0, count = parts.Count; i < count; i++)
			{
				clone.parts.Add(parts[i].Clone());
			}
			return clone;
		}

		internal void SortParts()
		{
			parts.Sort(Comparison);
		}

		private static int Comparison(T x, T y)
		{
			return x.Comparison(y);
		}
	}
}
