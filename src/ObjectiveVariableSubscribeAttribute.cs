using System;

/// <summary>
/// Marks a mission test method as subscribed to the named objective variable source.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public class ObjectiveVariableSubscribeAttribute : Attribute
{
	public string Source { get; }

	public ObjectiveVariableSubscribeAttribute(string source)
	{
		Source = source;
	}
}
