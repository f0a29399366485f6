/*
 * On Awake, disables the MeshRenderers found on this object and its active children.
 */
using UnityEngine;

public class AutoHide : MonoBehaviour {

	// Use this for initialization
	void Awake () {
	    var childRenderers = GetComponentsInChildren<MeshRenderer>();

        foreach (var childRenderer in childRenderers)
        {
            childRenderer.enabled = false;
        }
	}
}
