using UnityEngine;
using Xunit;

namespace Tests
{
	// ServerMedicineHealManager.Reset: the truck's hold on its patient is released even when the truck
	// no longer has a nurse of its own.
	public class UnitsMedicineHealTests
	{
		[Fact]
		public void ResetReleasesThePatientEvenWithoutANurse()
		{
			var queue = UnitsSupportTests.World();
			var proto = UnitsSupportTests.Vehicle(Subtype.MedicalTruck, GunnerType.MedicineHealManager, AmmoType.Medicine);
			proto.nurseCrewType = UnitsSupportTests.Armed(UnitType.Infantry, Subtype.Medic, GunnerType.MedicineKit, AmmoType.Medicine);
			var truck = UnitsKit.Create(proto, Vector3.zero);
			var soldier = UnitsKit.Create(UnitsKit.Prototype(UnitType.Infantry), new Vector3(4, 0, 4));
			soldier.state.hp = 0.5f;

			UnitsSupportTests.Order(queue, UnitCommandType.MedicineHeal, truck, soldier);
			truck.ServerUpdate();
			var gunner = truck.gunners[0];
			Assert.Same(gunner.ownedNurseUnit, soldier.medicineHealerUnit);

			// The nurse is released (as OnNurseArrived does); the truck's next reset still frees the soldier.
			gunner.ownedNurseUnit = null;
			gunner.serverWeapon.Reset();
			Assert.Null(soldier.medicineHealerUnit);
			Assert.Null(((ServerMedicineHealManager)gunner.serverWeapon).currentTarget);
		}
	}
}
