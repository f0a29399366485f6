using System;

/// <summary>
/// Marks a mission test field as used by the named objective; a field may name several.
/// </summary>
[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
public class ObjectiveVariableAttribute : Attribute
{
	public string Objective { get; }

	public ObjectiveVariableAttribute(string objective)
	{
		Objective = objective;
	}
}
