/*
 * Orders wheels by the angle of their horizontal (x, z) offset from a centre point, giving the
 * wheel lists the consistent winding that the tilt normal's cross-product sum relies on.
 */
using System.Collections.Generic;

using Kite;

using UnityEngine;

public partial class VehicleServerModel
{
	protected class ServerWheelComparer : IComparer<ServerWheel>
	{
		private Vector3 centre = Vector3.zero;

		public ServerWheelComparer(Vector3 centre)
		{
			this.centre = centre;
		}

		public int Compare(VehicleServerModel.ServerWheel x, VehicleServerModel.ServerWheel y)
		{
			float angleX = Angle.FromDir((Vec2)(x.transform.position - centre)).degrees;
			float angleY = Angle.FromDir((Vec2)(y.transform.position - centre)).degrees;
			return angleX.CompareTo(angleY);
		}
	}
}
