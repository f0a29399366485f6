/*
 * Runs the infantry hall objective. A marker and a minimap point-of-interest warning are added at
 * start, and every 20 server frames two counters hand a grenade to one rifleman in each trench
 * building. Deaths of German units inside trench A or in the German reserve group raise the
 * mission's infantryHallDead and refresh the objective text with the remaining count. Success
 * comes when both Russian groups are wiped, checked from whichever goes second. Failure comes when
 * both German groups are wiped, unless playerSavedAllies is set.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.Video;

[Serializable]
public class GE05_Obj4 : ObjectiveLogic
{
	private Marker InfantryHall;
	private int grenadeTimerGerman;
	private int grenadeTimerRussian;
	private GE05 m;

	public override void OnStart()
	{
		this.m = (GE05)MonoBehaviourSingleton<Mission>.instance;
		this.InfantryHall = this.objective.AddMarker("L_Prisoners", MarkerType.Normal, MarkerSize.Large);
		m.SendMinimapWarning(MinimapWarningType.POI, "L_Prisoners_warning");
	}

	public override void OnServerUpdate()
	{
		if (this.m.serverFrameCount % 20UL == 0UL)
		{
			this.grenadeTimerGerman++;
			this.grenadeTimerRussian++;

			// The German counter resets at 57 ticks (57 × 20 = 1140 frames) and the Russian one at
			// 70 (1400 frames). break stops at the first matching rifleman, so one unit per trench
			// gets a grenade each cycle, set to 1 rather than added.
			if (this.grenadeTimerGerman == 57)
            {
				foreach (ServerUnit unit in m.infantryHallTrenchA.crewManager.units)
                {
					if (unit.prototype == m.geRifle)
                    {
						unit.state.resources.grenade = 1;
						break;
                    }
                }
				grenadeTimerGerman = 0;
            }
			if (grenadeTimerRussian == 70)
            {
				foreach (ServerUnit unit in m.infantryHallTrenchB.crewManager.units)
                {
					if (unit.prototype == m.suRifle)
                    {
						unit.state.resources.grenade = 1;
						break;
                    }
                }
				grenadeTimerRussian = 0;
            }
		}
	}

	public override void OnUnitDied(ServerUnit unit)
	{
        // A unit counts if its owner is trench A or it belongs to the German reserve group; each
        // death lowers the shown count, so a max of 10 with 3 dead shows 7.
        if (unit.ownerUnit != null && unit.ownerUnit == m.infantryHallTrenchA)
        {
			m.infantryHallDead += 1;
			UpdateObjectiveText("ge05_obj04", new object[]
			{
				m.infantryHallMax - m.infantryHallDead,
			});
		}

		if (unit.unitGroup && unit.unitGroup.name == m.infantry_reserve_german.name)
        {
            m.infantryHallDead += 1;
            UpdateObjectiveText("ge05_obj04", new object[]
            {
                m.infantryHallMax - m.infantryHallDead,
            });





        }
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{


		// Whichever Russian group is wiped, the other group's live units are logged and its active
		// count is checked; the objective succeeds only when that count is also 0.
		if (wipedGroup.name == m.infantry_fighting_russian.name)
		{
			Debug.Log("Wipeolt group neve: " + wipedGroup.name + " " + m.infantry_reserve_russian.name + " számossága: " + m.infantry_reserve_russian.GetActiveUnitCount(true, false));
			Debug.Log("Active units:");
			for (int j = 0; j < m.infantry_reserve_russian.units.Count; j++)
			{
				ServerUnit unit = m.infantry_reserve_russian.units[j];
				if (unit != null && !unit.isDead && !unit.IsNeutralTarget() && !unit.IsBuilding())
				{
					Debug.Log(unit.name + " (" + unit.state.unitGroup.name + ")");
				}
			}
			if (m.infantry_reserve_russian.GetActiveUnitCount(true, false) == 0)
            {
				MissionChatter(Portrait.GE_Rifleman, "ge05_soldier08", 0f, 2f, MissionVoiceMode.Normal);
				this.InfantryHall.Destroy();
				UpdateObjectiveText("ge05_obj04_end");
				SetObjectiveSuccess();
				DestroyObjective();
			}
        }
		if (wipedGroup.name == m.infantry_reserve_russian.name)
		{
			Debug.Log("Wipeolt group neve: " + wipedGroup.name + " " + m.infantry_fighting_russian.name + " számossága: " + m.infantry_fighting_russian.GetActiveUnitCount(true, false));
			Debug.Log("Active units:");
			for (int j = 0; j < m.infantry_fighting_russian.units.Count; j++)
			{
				ServerUnit unit = m.infantry_fighting_russian.units[j];
				if (unit != null && !unit.isDead && !unit.IsNeutralTarget() && !unit.IsBuilding())
				{
					Debug.Log(unit.name + " (" + unit.state.unitGroup.name + ")");
				}
			}
			if (m.infantry_fighting_russian.GetActiveUnitCount(true, false) == 0)
			{
				MissionChatter(Portrait.GE_Rifleman, "ge05_soldier08", 0f, 2f, MissionVoiceMode.Normal);
				this.InfantryHall.Destroy();
				UpdateObjectiveText("ge05_obj04_end");
				SetObjectiveSuccess();
				DestroyObjective();
			}
		}





		// Failure mirrors success for the German side: both groups must be empty and
		// playerSavedAllies false, and L_RescueTeamCount is disabled as well.
		if (wipedGroup.name == m.infantry_reserve_german.name)
        {
			Debug.Log("Meghalt egy német group: " + wipedGroup.name);
			if (m.infantry_fighting_german.GetActiveUnitCount(true, false) == 0 && m.playerSavedAllies == false)
            {
				MissionChatter(Portrait.GE_Commander, "ge05_cmdr17", 0f, 2f, MissionVoiceMode.Normal);
				this.InfantryHall.Destroy();
				UpdateObjectiveText("ge05_obj04_end");
				SetObjectiveFailed();
				DisableLocation("L_RescueTeamCount");
				DestroyObjective();
			}

		}

		if (wipedGroup.name == m.infantry_fighting_german.name)
		{
			Debug.Log("Meghalt egy német group: " + wipedGroup.name);
			if (m.infantry_reserve_german.GetActiveUnitCount(true, false) == 0 && m.playerSavedAllies == false)
			{
				MissionChatter(Portrait.GE_Commander, "ge05_cmdr17", 0f, 2f, MissionVoiceMode.Normal);
				this.InfantryHall.Destroy();
				UpdateObjectiveText("ge05_obj04_end");
				SetObjectiveFailed();
				DisableLocation("L_RescueTeamCount");
				DestroyObjective();
			}

		}




	}
}
