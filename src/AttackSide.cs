/*
 * Describes one way an attack can come in: the name of its path, plus the location whose Player3
 * units defend against it. CanDefendersRepelNextAttack rebuilds the defender list from the active
 * units inside that location, tops up their health and ammunition, and then judges whether they
 * are strong enough. Each check therefore also changes the units it inspects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Kite;
using UnityEngine;

public class AttackSide
{
	public AttackSide(string attackPathName, string defenderLoc)
	{
		this.attackPathName = attackPathName;
		this.defenderLocation = MonoBehaviourSingleton<Mission>.instance.GetLocation(defenderLoc);
		this.defenders = new List<ServerUnit>();
	}

	public AttackSide()
	{
		this.defenders = new List<ServerUnit>();
	}

	/// <summary>
	/// The copy keeps the path name and location but starts with an empty defender list; the next
	/// check refills it.
	/// </summary>
	public AttackSide(AttackSide otherAttackSide)
	{
		this.attackPathName = otherAttackSide.attackPathName;
		this.defenders = new List<ServerUnit>();
		this.defenderLocation = otherAttackSide.defenderLocation;
	}

	public string attackPathName { get; private set; }

	private void ResupplyDefenders()
	{
		foreach (ServerUnit serverUnit in this.defenders)
		{
			// Only resources the prototype uses are refilled, each to 1f.
			if (serverUnit.prototype.ammoAP > 0)
			{
				serverUnit.state.resources.ammoAP = 1f;
			}
			if (serverUnit.prototype.ammoBullet > 0)
			{
				serverUnit.state.resources.ammoBullet = 1f;
			}
			if (serverUnit.prototype.ammoHE > 0)
			{
				serverUnit.state.resources.ammoHE = 1f;
			}
			if (serverUnit.prototype.fuel > 0)
			{
				serverUnit.state.resources.fuel = 1f;
			}
		}
	}

	private void HealDefenders()
	{
		foreach (ServerUnit serverUnit in this.defenders)
		{
			// The gain is 10% of current hp, not of a maximum: 0.5 becomes 0.55, and the result is
			// then clamped to the 0–1 range.
			serverUnit.state.hp += serverUnit.state.hp * 0.1f;
			serverUnit.state.hp = Mathf.Clamp(serverUnit.state.hp, 0f, 1f);
		}
	}

	public bool CanDefendersRepelNextAttack()
	{
		this.defenders.Clear();
		this.defenders = (from u in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits
		where u.state.player == PlayerId.Player3 && this.defenderLocation.IsInLocation(u.ServerPosition)
		select u).ToList<ServerUnit>();
		this.HealDefenders();
		this.ResupplyDefenders();
		int antiArmourCount = 0;
		int heOrBulletCount = 0;
		foreach (ServerUnit serverUnit in this.defenders)
		{
			// A building counts through its crew, each crew member tallied like a standalone unit;
			// the building's own ammo is not counted.
			if (serverUnit.IsBuilding())
			{
				foreach (ServerUnit crewMember in serverUnit.crewManager.units)
				{
					if (crewMember.prototype.ammoAP > 0)
					{
						antiArmourCount++;
					}
					if (crewMember.prototype.ammoHE > 0 || crewMember.prototype.ammoBullet > 0)
					{
						heOrBulletCount++;
					}
				}
				continue;
			}
			if (serverUnit.prototype.ammoAP > 0)
			{
				antiArmourCount++;
			}
			if (serverUnit.prototype.ammoHE > 0 || serverUnit.prototype.ammoBullet > 0)
			{
				heOrBulletCount++;
			}
		}
		// The side passes with at least 4 AP users and 7 HE or bullet users, and a unit carrying
		// both kinds counts in both tallies; e.g. 4 AP-armed plus 7 bullet-armed units pass, while
		// 3 AP-armed units fail.
		return antiArmourCount > 3 && heOrBulletCount > 6;
	}

	private List<ServerUnit> defenders;

	private Location defenderLocation;
}
