/*
 * Chooses which AttackSide to use next. It prefers a side on a different path from the last one
 * whose defenders pass their strength check, and falls back to repeating the last side.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Kite;
using UnityEngine;

public class GenericAttack
{
	public GenericAttack(AttackSide previousSide, List<AttackSide> availableAttackSides)
	{
		this.previousSide = previousSide;
		// The list is copied, so later AddAvailableAttackSide calls leave the caller's list
		// untouched.
		this.availableAttackSides = new List<AttackSide>(availableAttackSides);
	}

	public GenericAttack()
	{
		this.previousSide = new AttackSide();
		this.availableAttackSides = new List<AttackSide>();
	}

	public void AddAvailableAttackSide(AttackSide attackSide)
	{
		this.availableAttackSides.Add(attackSide);
	}

	public AttackSide GetNextAttackSide()
	{
		AttackSide attackSide = null;
		// Sides are tried in list order. Each side on a different path gets the check, which heals
		// and resupplies its defenders even when the side is not picked.
		foreach (AttackSide attackSide2 in this.availableAttackSides)
		{
			if (attackSide2.attackPathName != this.previousSide.attackPathName && attackSide2.CanDefendersRepelNextAttack())
			{
				attackSide = attackSide2;
				this.previousSide = new AttackSide(attackSide2);
				break;
			}
		}
		// The fallback repeats the previous path if its defenders pass; null means no side
		// qualified.
		if (attackSide == null && this.previousSide.CanDefendersRepelNextAttack())
		{
			attackSide = this.previousSide;
		}
		return attackSide;
	}

	private AttackSide previousSide;

	private List<AttackSide> availableAttackSides;
}
