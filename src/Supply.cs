using System;

/// <summary>
/// Supply amounts: on a prototype the capacity, on a unit's resources the fraction left (0-1).
/// </summary>
[Serializable]
public class Supply
{
	public float ammo;
	public float fuel;
	public float parts;
	public float medicine;
}
