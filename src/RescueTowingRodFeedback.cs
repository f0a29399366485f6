/*
 * Shows a rod made from a prefab under a root transform and stretches it to reach a hook. The
 * constructor creates and hides the rod. Each Activate(true) measures the root-to-hook distance
 * and slides the rod's extension child so the overall length matches.
 */
using UnityEngine;

public class RescueTowingRodFeedback
{
    //------------------------------------------
    // Constructor
    //------------------------------------------

    public RescueTowingRodFeedback(GameObject rodPrefab, Transform rodRoot, Transform towingHook)
    {
        // rodRoot must be assigned before CreateRodInstance, which parents the new rod under it.
        this.rodRoot = rodRoot;
        this.towingHook = towingHook;
        rodGO = CreateRodInstance(rodPrefab);
        Activate(false);
    }

    //------------------------------------------
    // Public methods
    //------------------------------------------

    public void Activate(bool doActivate)
    {
        rodGO.SetActive(doActivate);
        // Visibility changes first; length is set only when activating with both nodes present,
        // otherwise an error is logged.
        if (CheckTowingNodes() && doActivate)
        {
            SetLength(Vector3.Distance(rodRoot.transform.position, towingHook.transform.position));
        }
    }

    //------------------------------------------
    // Private methods
    //------------------------------------------

    GameObject CreateRodInstance(GameObject rodPrefab)
    {
        var rodGO = GameObject.Instantiate(rodPrefab);
        var rod = rodGO.transform;
        rod.SetParent(rodRoot);
        rod.localPosition = Vector3.zero;
        rod.localScale = new Vector3(1f, 1f, 1f);
        rod.localRotation = new Quaternion(0f, 180f, 0f, 0f);
        rodExtension = Utils.FindChildRecursive(rod, "rod_extension");
        return rodGO;
    }

    void SetLength(float overallLength)
    {
        // Example: a distance of 2.0 gives extension 0.35, placing the extension child at local z
        // -0.35; distances under 1.65 give positive z.
        float extension = overallLength - defaultRodLength;
        rodExtension.localPosition = new Vector3(0f, 0f, -extension);
    }

    bool CheckTowingNodes()
    {
        var nodesAvailable = rodRoot != null && towingHook != null;
        if (!nodesAvailable)
        {
            Debug.LogError($"Couldn't find one of the nodes required for rescue towing: rod root {rodRoot}, hook {towingHook}.");
        }
        return nodesAvailable;
    }

    //------------------------------------------
    // Private data
    //------------------------------------------

    GameObject rodGO;
    Transform rodRoot;
    Transform towingHook;
    Transform rodExtension;
    const float defaultRodLength = 1.65f;
}
