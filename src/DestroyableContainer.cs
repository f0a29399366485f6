/*
 * A MonoBehaviour whose internal RegisterObjects method has an empty body.
 */
using UnityEngine;

public class DestroyableContainer : MonoBehaviour {
	internal void RegisterObjects() {
	}
}
