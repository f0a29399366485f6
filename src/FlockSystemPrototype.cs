/*
 * Serves trample properties for flock reactions by trample type and maps a unit's type to a
 * trample type; the asset in use comes from GameLogic.
 */
using UnityEngine;
using Kite;

public class FlockSystemPrototype : ScriptableObject {

	public FlockTrampleProperties[] trampleProperties;

    public FlockTrampleProperties GetFlockTrampleProperties(FlockTrampleType ftt) {
		// Indexes by enum value, so the array must list its entries in FlockTrampleType order,
		// with one for each value used.
		return trampleProperties[(int)ftt];
	}

    public FlockTrampleProperties GetFlockTrampleProperties(Unit clientUnit) {
		// Unit types other than Vehicle and Armor fall back to Infantry.
		FlockTrampleType ftt = FlockTrampleType.Infantry; 
		if (clientUnit.GetUnitType() == UnitType.Infantry) {
			ftt = FlockTrampleType.Infantry;
		}else if (clientUnit.GetUnitType() == UnitType.Vehicle) {
			ftt = FlockTrampleType.LightVehicle;
		}else if (clientUnit.GetUnitType() == UnitType.Armor) {
			ftt = FlockTrampleType.HeavyVehicle;
		}
		return GetFlockTrampleProperties( ftt );
    }
	internal static FlockSystemPrototype instance {
		get { 
			return GameLogic.instance.flockSystemPrototype;
		}
	}

}
