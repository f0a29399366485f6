/*
 * Destroys this object's parent along with this object.
 */
using UnityEngine;

public class DestroyDecal : MonoBehaviour
{
	internal void AnimEvent()
	{
		Destroy(gameObject.transform.parent.gameObject);
		// Destroy takes effect at the end of the frame, so deactivating hides the parent at once.
		gameObject.transform.parent.gameObject.SetActive(false);
	}
}
