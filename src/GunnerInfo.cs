/*
 * Serializable gunner data: a weapon, a prototype and inline properties.
 */
using System;
using Kite;
using UnityEngine;

[System.Serializable]
public class GunnerInfo
{
	public WeaponPrototype weapon;
	public GunnerPrototype prototype;
	public GunnerProperties properties;
}
