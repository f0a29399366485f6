/*
 * An asset holding one byte array, effectMap, which PreferBinarySerialization asks Unity to save
 * in binary form.
 */
using Kite;
using UnityEngine;

[PreferBinarySerialization]
public class EffectMapAsset : ScriptableObject {
	public byte[] effectMap;
}
