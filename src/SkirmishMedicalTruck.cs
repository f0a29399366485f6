/*
 * Skirmish AI medical trucks are lent out from a unit group to heal its suffering units and
 * returned once nothing more needs them. SkirmishMedicalTruckGroup.Update runs each tick: it drops
 * trucks that can no longer heal, rebuilds the list of suffering units nobody is treating, updates
 * each truck, then pairs the remaining patients with the nearest idle truck. A truck that is sent
 * out leaves its unit group and gets a MedicineHeal command. When its patient dies or stops
 * suffering and none of its medicine weapons is still on a suffering target, it rejoins the group,
 * resumes the group's command and reports back through a callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SkirmishMedicalTruck
{
    public ServerUnit Unit { get; private set; }
    public UnitGroup UnitGroup { get; private set; }

    public ServerUnit UnitBeingHealed { get; private set; }
    public SkirmishMedicalTruckGroup Group { get { return UnitGroup.SkirmishMedicalGroup; } }

    /// <summary>
    /// Set by each SendOutToHealSuffering call and invoked only once the truck has nothing left to
    /// heal.
    /// </summary>
    private Action<SkirmishMedicalTruck> healFinishedCallback;
    /// <summary>
    /// Keeps the patient's group command from being re-run on later ticks while the truck waits for
    /// its other targets.
    /// </summary>
    private bool patientCommandRestored;

    public SkirmishMedicalTruck(UnitGroup unitGroup, ServerUnit medicalTruck)
    {
        UnitGroup = unitGroup;
        Unit = medicalTruck;
    }

    /// <summary>
    /// A dead, destroyed or abandoned truck cannot be sent out and is pruned by the group's Update.
    /// </summary>
    public bool CanHeal
    {
        get { return !Unit.IsDeadOrDestroyed && !Unit.IsAbandoned(); }
    }

    public void Update()
    {
        UpdateHealing();
    }

    private void Reset()
    {
        UnitGroup = null;
        Unit = null;
    }

    private void UpdateHealing()
    {
        if (UnitBeingHealed == null)
        {
            return;
        }

        // Death also counts as finished, so a truck does not wait on a patient that is gone.
        bool isHealingFinished = UnitBeingHealed.IsDeadOrDestroyed || !UnitBeingHealed.state.isSuffering;

        if (!isHealingFinished)
        {
            return;
        }

        // The patient's unit group re-issues its current command to the patient, so the patient
        // goes back to what its group is doing.
        if (!patientCommandRestored && UnitBeingHealed.unitGroup != null)
        {
            UnitBeingHealed.unitGroup.ExecuteCurrentCommandOnNewUnit(UnitBeingHealed);
            patientCommandRestored = true;
        }

        OnHealingFinished();
    }

    public bool SendOutToHealSuffering(ServerUnit unit, Action<SkirmishMedicalTruck> healFinishedCallback)
    {
        if(!CanHeal)
        {
            return false;
        }

        this.healFinishedCallback = healFinishedCallback;
        
        UnitBeingHealed = unit;
        patientCommandRestored = false;
        // Uses the truck's current unit group, which may differ from the stored UnitGroup it later
        // rejoins.
        RemoveFromUnitGroup(Unit.unitGroup, Unit);

        UnitCommand command = new UnitCommand { commandType = UnitCommandType.MedicineHeal, targetUnit = unit };
        Unit.ExecuteCommand(command);
        return true;
    }

    private void AddToUnitGroup(UnitGroup group, ServerUnit unit)
    {
        if(group.HasUnit(unit))
        {
            return;
        }

        group.AddUnit(unit);
    }

    private void RemoveFromUnitGroup(UnitGroup group, ServerUnit unit)
    {
        if (group != null && group.HasUnit(unit))
        {
            group.RemoveUnit(unit);
        }
    }

    private void OnHealingFinished()
    {
        // Counts medicine weapons still aimed at a suffering unit. While any remain the truck
        // stays out, and because UnitBeingHealed is not cleared this check repeats on each Update.
        int unitsOtherThenTheHealedToHeal = 0;

        foreach(var gunner in Unit.gunners)
        {
            var sgmm = gunner.serverWeapon as ServerMedicineHealManager;

            if (sgmm == null)
            {
                continue;
            }

            if(sgmm.currentTarget != null 
                && sgmm.currentTarget.state.isSuffering)
            {
                unitsOtherThenTheHealedToHeal++;
            }
        }

        //no units left to heal go back to group unit group
        if(unitsOtherThenTheHealedToHeal == 0)
        {
            AddToUnitGroup(UnitGroup, Unit);
            UnitGroup.ExecuteCurrentCommandOnNewUnit(Unit);
            UnitBeingHealed = null;

            if(healFinishedCallback != null)
            {
                healFinishedCallback(this);
            }
        }
    }
}

public class SkirmishMedicalTruckGroup
{
    public List<ServerUnit> sufferingUnits = new List<ServerUnit>();
    public List<SkirmishMedicalTruck> medicalTrucks = new List<SkirmishMedicalTruck>();

    public UnitGroup UnitGroup { get; private set; }

    public SkirmishMedicalTruckGroup(UnitGroup unitGroup)
    {
        UnitGroup = unitGroup;
    }

    public void Update()
    {
        // Walks backwards so RemoveAt does not skip the next truck.
        for (int i = medicalTrucks.Count - 1; i > -1; i--)
        {
            if(!medicalTrucks[i].CanHeal)
            {
                medicalTrucks.RemoveAt(i);
            }
        }

        // With no trucks left the suffering list is not rebuilt and keeps its old contents.
        if (medicalTrucks.Count == 0)
        {
            return;
        }

        sufferingUnits = UnitGroup.units.Where(u => DoesUnitNeedHeal(u)).ToList();

        // Trucks update after the list is rebuilt, so a truck finishing here picks its next
        // patient from the fresh list through OnTruckFinishedHealing.
        medicalTrucks.ForEach(m => m.Update());

        // Runs backwards because a successful assignment removes that unit from sufferingUnits;
        // the loop stops at the first patient that gets no truck.
        for(int i = sufferingUnits.Count - 1; i > -1; i--)
        {
            var truck = TryAssignTruckToSuffering(sufferingUnits[i]);

            if (truck == null)
            {
                break;
            }
        }
    }

    private void Reset()
    {
        UnitGroup = null;
    }

    /// <summary>
    /// A unit needs a truck only if it is suffering, has no healerUnit and is not already some
    /// truck's patient.
    /// </summary>
    private bool DoesUnitNeedHeal(ServerUnit unit)
    {
        return unit.state.isSuffering && unit.healerUnit == null && !medicalTrucks.Any(m => m.UnitBeingHealed == unit);
    }

    public SkirmishMedicalTruck TryAssignTruckToSuffering(ServerUnit unit)
    {
        // Nearest idle truck by squared distance, which orders trucks the same as true distance
        // without a square root.
        var availableTruck = medicalTrucks.Where(m => m.UnitBeingHealed == null).OrderBy(t => Vector3.SqrMagnitude(t.Unit.ServerPosition - unit.ServerPosition)).FirstOrDefault();

        if(availableTruck != null
            && availableTruck.SendOutToHealSuffering(unit, OnTruckFinishedHealing))
        {
            if(sufferingUnits.Contains(unit))
            {
                sufferingUnits.Remove(unit);
            }

            return availableTruck;
        }

        return null;
    }

    public SkirmishMedicalTruck TryAssignToSufferingToTruck(SkirmishMedicalTruck truck)
    {
        // Re-checks DoesUnitNeedHeal because entries may have been healed or claimed since the
        // list was built.
        var unit = sufferingUnits.Where(u => DoesUnitNeedHeal(u)).OrderBy(u => Vector3.SqrMagnitude(u.ServerPosition - truck.Unit.ServerPosition)).FirstOrDefault();

        if(unit != null && 
            truck.SendOutToHealSuffering(unit, OnTruckFinishedHealing))
        {
            if (sufferingUnits.Contains(unit))
            {
                sufferingUnits.Remove(unit);
            }

            return truck;
        }

        return null;
    }

    public void OnTruckFinishedHealing(SkirmishMedicalTruck truck)
    {
        if(sufferingUnits.Count == 0)
        {
            return;
        }

        TryAssignToSufferingToTruck(truck);
    }
}
