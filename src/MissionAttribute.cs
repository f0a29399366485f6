using System;

/// <summary>
/// Marks a Mission class with the id of the mission it scripts.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class MissionAttribute : Attribute
{
	public string Id { get; set; }
}
