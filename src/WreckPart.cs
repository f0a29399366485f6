/*
 * Holds one wreckable section's intact renderers and colliders and its wreck renderers, and swaps
 * them when it is wrecked.
 */
using System.Collections.Generic;

class WreckPart
{
    internal enum PartType
    {
        Wing,
        Tail
    }

    internal List<UnityEngine.Renderer> intactParts = new List<UnityEngine.Renderer>();
    internal List<UnityEngine.Collider> intactColliders = new List<UnityEngine.Collider>();
    internal List<UnityEngine.Renderer> wreckParts = new List<UnityEngine.Renderer>();
    internal WreckPart.PartType type;
    internal UnityEngine.GameObject rootObject;
    internal float dropDelay;
    internal bool dropped;
    internal List<Utils.Container<int>> connectedParts = new List<Utils.Container<int>>();

    /// <summary>
    /// Hides intact renderers, disables intact colliders and shows wreck renderers; entries that
    /// are null or destroyed Unity objects test false and are skipped.
    /// </summary>
    internal void Wreck()
    {
        for (int i = 0, n = intactParts.Count; i < n;i++)
        {
            if (intactParts[i])
            {
                intactParts[i].enabled = false;
            }
        }
        for (int i = 0, n = intactColliders.Count; i < n; i++)
        {
            if (intactColliders[i])
            {
                intactColliders[i].enabled = false;
            }
        }
        for (int i = 0, n = wreckParts.Count; i < n; i++)
        {
            if (wreckParts[i])
            {
                wreckParts[i].enabled = true;
            }
        }
    }
}
