/*
 * Asset wrapper that stores a single gunner's serialized properties.
 */
using UnityEngine;

public class GunnerPrototype : ScriptableObject 
{
    public GunnerProperties                properties;
}
