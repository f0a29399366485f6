/*
 * Serializable holder for one array of height values.
 */
using Kite;

[System.Serializable]
public class HeightMapModifier 
{
    public float[] heightMap;
}
