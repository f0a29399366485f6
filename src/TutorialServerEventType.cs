/// <summary>
/// Names are in alphabetical order and numbered by position, so inserting one renumbers every name
/// after it.
/// </summary>
public enum TutorialServerEventType
{
	AmmoLow,
	CombatEnded,
	CriticalDamage,
	Deflect,
	FormationUsed,
	FuelLow,
	HelpProjectileShot,
	MoveCommand,
	RepairFinished,
	SkillUsed,
	SufferingStarted,
	TNTPlaced,
	UnitBogged,
	UnitDrown,
}
