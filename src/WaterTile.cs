/*
 * Before each camera renders the tile, asks the Water on this object or its parent to refresh
 * per-camera properties, then applies that shared property block to the tile's renderer.
 */
using UnityEngine;

[ExecuteInEditMode()]
public class WaterTile : MonoBehaviour {
	internal Water      water { get; set; }
	
	Renderer meshRenderer;

	void Start () {
		water = GetComponent<Water>();
		if (!water) {
			water = transform.parent.GetComponent<Water>();
		}
		meshRenderer = GetComponent<Renderer>();
	}

	public void OnWillRenderObject () {
		if (!enabled || !meshRenderer || !meshRenderer.sharedMaterial || !meshRenderer.enabled || !Camera.current) {
			return;
		}
		if (water) {
			water.UpdateResources();
			meshRenderer.SetPropertyBlock(water.materialProperties);
		}
	}
}
