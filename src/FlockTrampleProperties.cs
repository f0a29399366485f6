/*
 * Serializable, so Unity can edit and save these three trample values in assets.
 */
using System;

[Serializable]
public class FlockTrampleProperties
{
    public float significance;
    public float radius;
    public float lifeTime;
}
