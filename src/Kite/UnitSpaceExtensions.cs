using UnityEngine;

namespace Kite
{
    /// <summary>
    /// Moves points between world space and a unit's space, which is built from the unit's
    /// server position and rotation (not its rendered transform).
    /// </summary>
    public static class UnitSpaceExtensions
    {
        public static Vector3 ConvertPointFromWorldToUnitSpace(this Vector3 worldSpacePoint, ServerUnit unit)
        {
            return Quaternion.Inverse(unit.ServerRotation) * (worldSpacePoint - unit.ServerPosition);
        }

        public static Vector3 ConvertPointFromUnitToWorldSpace(this Vector3 unitSpacePoint, ServerUnit unit)
        {
            return unit.ServerRotation * unitSpacePoint + unit.ServerPosition;
        }
    }
}
