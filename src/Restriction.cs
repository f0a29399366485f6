using System;

/// <summary>
/// A barrier on a prop: the block map cells it marks and the flags it sets on them.
/// </summary>
[Serializable]
public class Restriction
{
	public int[] restrictions;
	public BlockMap.EBlockFlag restrictionFlags;
}
