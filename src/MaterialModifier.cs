/*
 * Gives a Projector its own copy of its material, keeps that copy's alpha equal to materialAlpha
 * every frame, and sets its desaturation on request.
 */
using UnityEngine;

public class MaterialModifier : MonoBehaviour {
    Material materialClone;
    public float materialAlpha = 1.0f;
    // Use this for initialization
    void Start () {

        Projector projector = GetComponent<Projector>();

        materialClone = new Material(projector.material);
        projector.material = materialClone;
    }

    // Update is called once per frame
    void Update () {
        materialClone.color = new Color(materialClone.color.r,materialClone.color.g,materialClone.color.b, materialAlpha);

    }

    internal void SetMaterialAlpha(float alpha)
    {
		materialAlpha = alpha;

		// If this runs before Start, the clone doesn't exist yet, so it is built first.
		if(materialClone == null)
		{
            Start();

		}

        Update();
    }

    internal void SetDesaturation(float desaturation)
    {
        // materialClone must already exist, so call this only after Start or SetMaterialAlpha.
        materialClone.SetFloat("_Desaturation", desaturation);
    }
}
