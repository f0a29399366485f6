/*
 * A serializable pair of a watercraft type and a float range, kept as public fields.
 */
using System;

[Serializable]
public class AirStrikeCounterMeasure
{
    public WatercraftType counterType;
    public float counterRange;
}
