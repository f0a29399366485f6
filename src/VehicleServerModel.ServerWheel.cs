/*
 * Describes one ground contact of the vehicle (a wheel, suspension point, hook or spade) with the
 * rest placement used for ground sampling. Clone copies the fixed data, and the owner then swaps
 * in its own transform; groundPosition is left out because the wheel loop assigns it on every
 * update.
 */
using Kite;

using UnityEngine;

public partial class VehicleServerModel
{
	protected partial class ServerWheel
	{
		internal ServerTransform transform;
		internal VehicleServerModel.ServerWheel.WheelType type;
		internal int wheelId;
		internal bool isParentedToTowingRod;
		internal bool isUnderWater;
		internal float radius;
		internal Vector3 defaultLocalPosition;
		internal Vector3 parentDefaultLocalPosition;

		internal Vector3 groundPosition;

		internal VehicleServerModel.ServerWheel Clone()
		{
			return new ServerWheel
			{
				transform = transform.Clone(),
				type = type,
				wheelId = wheelId,
				isParentedToTowingRod = isParentedToTowingRod,
				isUnderWater = isUnderWater,
				radius = radius,
				defaultLocalPosition = defaultLocalPosition,
				parentDefaultLocalPosition = parentDefaultLocalPosition
			};
		}
	}
}
