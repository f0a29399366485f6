/*
 * Exposes this object's Light through the edit-mode singleton base.
 */
using UnityEngine;

[ExecuteInEditMode()]
public class Sunlight : MonoBehaviourSingletonEditMode<Sunlight> {
	public Light light;

	void OnEnable () {
		light = GetComponent<Light>();
	}
}
