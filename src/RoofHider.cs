/*
 * Fades a roof model out while any of its reference points is visible to the local player, and
 * back in once none has been visible for unhideDelay seconds. The points are the positions of
 * Prop-tagged descendants, gathered once at Start. Updates only run in play mode.
 */
using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;

[ExecuteInEditMode]
public class RoofHider : MonoBehaviour
{
    private List<Vec2> points;
    private bool hide;
    private float unhideTimer;

    private const float fadeDuration = 1;
    private const float unhideDelay = 1;

    [HideInInspector] public ModelFader fader = new ModelFader();

    private void Start()
    {
        points = new List<Vec2>();
        GatherReferencePoints(gameObject);

        fader.Initialize(gameObject, fadeDuration, fadeDuration, false, 0, 1);
    }

    /// <summary>
    /// Stops at the first Prop-tagged object on each branch and records its position. A Prop whose
    /// name contains "exclude" is not recorded, but its children are searched.
    /// </summary>
    private void GatherReferencePoints(GameObject obj)
    {
        if (obj.tag == "Prop" && obj.name.IndexOf("exclude", 0, StringComparison.InvariantCultureIgnoreCase) < 0) {
            points.Add((Vec2)obj.transform.position);
        }
        else {
            for (int i = 0, c = obj.transform.childCount; i < c; ++i) {
                if (obj.transform.GetChild(i))
                    GatherReferencePoints(obj.transform.GetChild(i).gameObject);
            }
        }
    }
    
    private void Update()
    {
        if (!Application.isPlaying)
            return;
        // A single visible point is enough to hide, and it restarts the unhide delay.
        hide = false;
        for (int i = 0, c = points.Count; i < c; ++i) {
            if (MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.IsPointVisibleByPlayer(points[i],
                 MonoBehaviourSingleton<GameLogic>.instance.localPlayer))
            {
                hide = true;
                unhideTimer = unhideDelay;
                break;
            }
        }

        // After the last point goes out of view, fading back waits until unhideTimer has run down.
        if (!hide && unhideTimer > 0) {
            unhideTimer -= Time.deltaTime;
            return;
        }

        fader.UpdateFading(hide);
    }
}
