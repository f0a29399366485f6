/*
 * Serializable record pairing a height map index with its intact and ruined height values.
 */
using Kite;
using UnityEngine;

[System.Serializable]
public struct HeightMapRecord
{
	public int index;
	public float intactValue;
	public float ruinValue;

	internal HeightMapRecord(int index, float intactValue, float ruinValue)
	{
		this.index = index;
		this.intactValue = intactValue;
		this.ruinValue = ruinValue;
	}
}
