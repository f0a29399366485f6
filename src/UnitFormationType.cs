/// <summary>
/// A formation given to a move command as its units-per-row parameter (MovementGroup reads the
/// command's intParam as the row width): Column moves one unit per row.
/// </summary>
public enum UnitFormationType
{
	Column = 1,
}
