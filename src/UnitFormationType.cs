/// <summary>
/// A formation given to a move command as its units-per-row parameter (MovementGroup reads the
/// command's intParam as the row width): Column moves one unit per row, Line six (the width a
/// forced group formation gets).
/// </summary>
public enum UnitFormationType
{
	Column = 1,
	Line = 6,
}
