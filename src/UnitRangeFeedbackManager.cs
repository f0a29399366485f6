/*
 * Tracks the active unit range feedbacks and holds the materials assigned to it in the inspector.
 * CreateFeedback builds, initializes and registers a feedback, and RemoveFeedback calls OnRemove
 * before dropping it. The bulk setters pass a target position, target unit or enabled state to
 * every tracked feedback. ClientUpdate updates each feedback, then shows restricted area decals
 * only when all feedbacks are restricted, then empties the per-building crew map. Disabling the
 * manager removes every feedback.
 */
using System.Collections.Generic;
using UnityEngine;

public class UnitRangeFeedbackManager : MonoBehaviourSingleton<UnitRangeFeedbackManager>
{
    [SerializeField]
    public Material inRangeAreaDecalMaterial;

    [SerializeField]
    public Material outOfRangeAreaDecalMaterial;

    [SerializeField]
    public Material restrictedRangeAreaDecalMaterial;

    [SerializeField]
    public Material inRangeAreaArtilleryStrikeDecalMaterial;

    [SerializeField]
    public Material inRangeTrajectoryMaterial;

    [SerializeField]
    public Material outOfRangeTrajectoryMaterial;

    [SerializeField]
    public Material inRangeArtilleryStrikeTrajectoryMaterial;

    [SerializeField]
    public Material inRangeFlakTrajectoryMaterial;

    [SerializeField]
    public Material inRangeGhostMaterial;

    [SerializeField]
    public Material outOfRangeGhostMaterial;

    [SerializeField]
    public Material markerMaterial;

    [SerializeField]
    public Material centralMarkerMaterial;

    [SerializeField]
    public Material verticalPathMaterial;

    [SerializeField]
    public Material outOfRangeMovePathMaterial;

    [SerializeField]
    public float restrictedRangeAreaDecalRadius = 3f;


    private List<UnitRangeFeedback> feedbacks = new List<UnitRangeFeedback>();
    /// <summary>
    /// Filled outside this class and emptied at the end of each ClientUpdate, so it holds entries
    /// from a single update pass.
    /// </summary>
    internal Dictionary<BuildingFeedback, List<UnitRangeFeedback>> buildingCrewFeedbacks = new Dictionary<BuildingFeedback, List<UnitRangeFeedback>>();


    internal UnitRangeFeedback CreateFeedback(Unit unit, UnitRangeFeedback.Type type)
    {
        return CreateFeedback(unit, unit.ServerPosition, type);
    }

    internal UnitRangeFeedback CreateFeedback(Unit unit, Vector3 targetPos, UnitRangeFeedback.Type type)
    {
        // The target and the center both start at the given position; SetTargetPos later moves
        // only what the feedback itself updates.
        UnitRangeFeedback feedback = new UnitRangeFeedback() { unit = unit, targetPos = targetPos, centerPos = targetPos, type = type };
        feedback.Init();
        feedbacks.Add(feedback);
        return feedback;
    }

    internal void RemoveFeedback(UnitRangeFeedback feedback)
    {
        feedback.OnRemove();
        feedbacks.Remove(feedback);
    }

    internal void RemoveAllFeedbacks()
    {
        // Iterates backwards because RemoveFeedback deletes from the same list.
        for (int i = feedbacks.Count - 1; i >= 0; i--)
        {
            RemoveFeedback(feedbacks[i]);
        }
    }

    internal void FadeOutAllFeedbacks()
    {
        for (int i = feedbacks.Count - 1; i >= 0; i--)
        {
            feedbacks[i].FadeOut();
        }
    }

    internal void SetEnabled(bool enabled)
    {
        for (int i = 0, iEnd = feedbacks.Count; i < iEnd; ++i)
        {
            feedbacks[i].SetEnabled(enabled);
        }
    }

    internal void SetAreaDecalEnabled(bool enabled)
    {
        for (int i = 0, iEnd = feedbacks.Count; i < iEnd; ++i)
        {
            feedbacks[i].SetAreaDecalEnabled(enabled);
        }
    }

    internal void SetTargetPosition(Vector3 targetPos)
    {
        for (int i = 0, iEnd = feedbacks.Count; i < iEnd; ++i)
        {
            feedbacks[i].SetTargetPos(targetPos);
        }
    }

    internal void SetTargetPositions(Vector3[] targetPositions)
    {
        // A null or empty array leaves every target unchanged.
        if (targetPositions == null || targetPositions.Length == 0)
        {
            return;
        }

        for (int i = 0, iEnd = feedbacks.Count; i < iEnd; ++i)
        {
            // Extra feedbacks reuse the last position: three feedbacks with two positions get
            // indices 0, 1 and 1.
            feedbacks[i].SetTargetPos(targetPositions[Mathf.Min(i, targetPositions.Length - 1)]);
        }
    }

    internal void SetTargetUnit(Unit targetUnit)
    {
        for (int i = 0, iEnd = feedbacks.Count; i < iEnd; ++i)
        {
            feedbacks[i].targetUnit = targetUnit;
        }
    }

    internal void ClientUpdate()
    {
        for (int i = feedbacks.Count - 1; i >= 0; i--)
        {
            feedbacks[i].ClientUpdate();
        }

        // If all the feedbacks are restricted, show only 1 range area decal
        for (int i = feedbacks.Count - 1; i >= 0; i--)
        {
            // Artillery strike feedbacks keep their decal as it is; other restricted ones show it
            // only when no feedback is unrestricted.
            if (feedbacks[i].isRestricted && feedbacks[i].type != UnitRangeFeedback.Type.ArtilleryStrike)
            {
                feedbacks[i].SetAreaDecalEnabled(IsEveryFeedbackRestricted());
            }
        }

        // Used to make sure only one crew feedback (range + artillery) is shown per building
        buildingCrewFeedbacks.Clear();
    }

    /// <summary>
    /// An empty list counts as all restricted and returns true.
    /// </summary>
    bool IsEveryFeedbackRestricted()
    {
        foreach (var item in feedbacks)
        {
            if (!item.isRestricted)
            {
                return false;
            }
        }

        return true;
    }

    void OnDisable()
    {
        // OnRemove runs on each feedback, so their cleanup happens when the manager is disabled.
        RemoveAllFeedbacks();
    }
}
