/*
 * Keeps a server-side camera state of position, zoom and angle, and moves each toward targets set
 * by commands. Each command stores a start time, an end time and start and target values, and
 * ServerUpdate interpolates against GameLogic's elapsedTime once per tick. Zoom and turn run
 * alongside whichever movement mode was set last. The teleport runs after all of them, so its jump
 * replaces any movement written in that tick. Completion callbacks fire once, on the first update
 * past their end time, and the followed-unit list and follow position belong to the CameraControl
 * singleton.
 */
using UnityEngine;
using System;
using Kite;
using System.Collections.Generic;

internal class ServerCamera {
    internal delegate void ServerCameraDelegate();
    
    internal Vector3 position = Vector3.zero;
    internal float zoom = 1f;
    internal float angle;

    /// <summary>
    /// Copied from the current values at the start of every ServerUpdate, so after an update they
    /// hold the previous tick's state; the teleport overwrites them so both sets match across the
    /// jump.
    /// </summary>
    internal Vector3 lastPosition = Vector3.zero;
    internal float lastZoom = 1f;
    internal float lastAngle;

    internal bool areUnitsVisibleOutsideOfLevelLimits;
    internal bool isAllEnemyUnitVisible;

    enum Mode {
        Manual,
        MoveToPoint,
        MoveOnPath,
        Follow,
    }

    /// <summary>
    /// Starts as Manual, where ServerUpdate moves nothing; only MoveToPoint, MoveOnPath and the two
    /// Follow methods change it, and nothing in this class sets it back to Manual.
    /// </summary>
    Mode mode;

    /// <summary>
    /// Every start and end time begins at float.MinValue, so early updates take the finished branch
    /// and, with no callback stored, do nothing.
    /// </summary>
    float zoomStartTime = float.MinValue;
    float zoomEndTime = float.MinValue;
    float zoomStartValue = 1f;
    float zoomTargetValue = 1f;
    ServerCameraDelegate zoomCompleteDelegate;

    float turnStartTime = float.MinValue;
    float turnEndTime = float.MinValue;
    float turnStartValue;
    float turnTargetValue;
    ServerCameraDelegate turnCompleteDelegate;

    float moveStartTime = float.MinValue;
    float moveArriveTime = float.MinValue;
    Vector3 moveStartPosition = Vector3.zero;
    Vector3 moveTargetPosition = Vector3.zero;
    ServerCameraDelegate moveArriveDelegate;

    SplineData movePath;
    float moveOnPathStartTime = float.MinValue;
    float moveOnPathSplineStartTime = float.MinValue;
    float moveOnPathArriveTime = float.MinValue;
    Vector3 moveOnPathStartPosition = Vector3.zero;
    ServerCameraDelegate pathStartDelegate;
    ServerCameraDelegate pathCompleteDelegate;

    float followStartTime = float.MinValue;
    float followArriveTime = float.MinValue;
    Vector3 followStartPosition = Vector3.zero;
    ServerCameraDelegate followArriveDelegate;

    List<Unit> followedUnits {
        get { return MonoBehaviourSingleton<CameraControl>.instance.targetUnits; }
    }

    Vector3 followPosition {
        get { return MonoBehaviourSingleton<CameraControl>.instance.followPosition; }
    }

    /// <summary>
    /// The last values are saved before anything changes, zoom and turn advance in every mode, and
    /// the teleport runs last so its jump wins over movement in the same tick.
    /// </summary>
    internal void ServerUpdate() {
        lastPosition = position;
        lastZoom = zoom;
        lastAngle = angle;

        UpdateZoom();
        UpdateTurn();
        switch (mode) {
            case Mode.MoveToPoint:
                UpdateMoveToPoint();
                break;

            case Mode.MoveOnPath:
                UpdateMoveOnPath();
                break;

            case Mode.Follow:
                UpdateFollow();
                break;
        }

        if (isTeleporting) {
            UpdateTeleport();
        }
    }

    /// <summary>
    /// Starts from the current zoom, so a call mid-transition continues from wherever the zoom is;
    /// a transitionTime of 0 makes the end equal the start, and the target is then set only if an
    /// update runs at that same elapsed time.
    /// </summary>
    internal void ZoomTo(float targetValue, float transitionTime = 0f, ServerCameraDelegate completitionDelegate = null) {
        zoomStartTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;
        zoomEndTime = zoomStartTime + transitionTime;
        zoomStartValue = zoom;
        zoomTargetValue = targetValue;
        zoomCompleteDelegate = completitionDelegate;
    }

    /// <summary>
    /// Moves the end time into the past so the next update leaves zoom where it is; a stored
    /// callback is not cleared and still fires on that update.
    /// </summary>
    internal void StopZooming() {
        zoomEndTime = float.MinValue;
    }

    void UpdateZoom() {
        float elapsedTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;

        if (elapsedTime > zoomEndTime) {
            if (zoomCompleteDelegate != null) {
                // Cleared before the call so the callback fires once and can start a new zoom with
                // its own callback without that one being wiped.
                ServerCameraDelegate temp = zoomCompleteDelegate;
                zoomCompleteDelegate = null;
                temp();
            }
            return;
        }

        float duration = zoomEndTime - zoomStartTime;
        // Example: start 10, end 12, elapsed 11 gives delta 0.5, so zooming from 1 to 2 yields
        // 1.5; delta cannot exceed 1 because this runs only while elapsed is not past the end.
        float delta = (duration > 0) ? (elapsedTime - zoomStartTime) / duration : 1f;
        zoom = Mathf.Lerp(zoomStartValue, zoomTargetValue, delta);
    }

    /// <summary>
    /// Works like ZoomTo, blending the angle linearly with no wrapping around a full turn.
    /// </summary>
    internal void TurnTo(float targetAngle, float transitionTime = 0f, ServerCameraDelegate completitionDelegate = null) {
        turnStartTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;
        turnEndTime = turnStartTime + transitionTime;
        turnStartValue = angle;
        turnTargetValue = targetAngle;
        turnCompleteDelegate = completitionDelegate;
    }

    internal void StopTurning() {
        turnEndTime = float.MinValue;
    }

    void UpdateTurn() {
        float elapsedTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;

        if (elapsedTime > turnEndTime) {
            if (turnCompleteDelegate != null) {
                ServerCameraDelegate temp = turnCompleteDelegate;
                turnCompleteDelegate = null;
                temp();
            }
            return;
        }

        float duration = turnEndTime - turnStartTime;
        float delta = (duration > 0) ? (elapsedTime - turnStartTime) / duration : 1f;
        angle = Mathf.Lerp(turnStartValue, turnTargetValue, delta);
    }

    internal void MoveToPoint(Vector3 targetPos, float transitionTime, ServerCameraDelegate arriveDelegate = null) {
        mode = Mode.MoveToPoint;

        moveStartTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;
        moveArriveTime = moveStartTime + transitionTime;
        moveStartPosition = position;
        moveTargetPosition = targetPos;
        moveArriveDelegate = arriveDelegate;
    }

    void UpdateMoveToPoint() {
        float elapsedTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;

        if ( elapsedTime > moveArriveTime ) {
            if ( moveArriveDelegate != null ) {
                ServerCameraDelegate temp = moveArriveDelegate;
                moveArriveDelegate = null;
                temp();
            }
            return;
        }

        float duration = moveArriveTime - moveStartTime;
        float delta = (duration > 0) ? ( elapsedTime - moveStartTime ) / duration : 1f;
        position = Vector3.Lerp( moveStartPosition, moveTargetPosition, delta );
    }

    /// <summary>
    /// Runs in two phases: over transitionTime the camera blends from CameraControl's position, not
    /// this camera's own field, to the path's first vertebra, then over timeOnPath it steps along
    /// the vertebrae.
    /// </summary>
    internal void MoveOnPath(string pathName, float transitionTime, float timeOnPath, ServerCameraDelegate startPathDelegate = null, ServerCameraDelegate completePathDelegate = null) {
        mode = Mode.MoveOnPath;

        movePath = MonoBehaviourSingleton<GameLogic>.instance.GetPath(pathName);

        moveOnPathStartTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;
        moveOnPathSplineStartTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime + transitionTime;
        moveOnPathArriveTime = moveOnPathSplineStartTime + timeOnPath;
        moveOnPathStartPosition = (Vector3)MonoBehaviourSingleton<CameraControl>.instance.position;
        pathStartDelegate = startPathDelegate;
        pathCompleteDelegate = completePathDelegate;
    }

    void UpdateMoveOnPath() {
        float elapsedTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;

        // Checked first, so an update landing past the arrival time before the second phase ever
        // ran never calls pathStartDelegate.
        if ( elapsedTime > moveOnPathArriveTime ) {
            if ( pathCompleteDelegate != null ) {
                ServerCameraDelegate temp = pathCompleteDelegate;
                pathCompleteDelegate = null;
                temp();
            }
            return;
        }

        if( elapsedTime < moveOnPathSplineStartTime ) {
            float duration = moveOnPathSplineStartTime - moveOnPathStartTime;
            float delta = (duration > 0) ? ( elapsedTime - moveOnPathStartTime ) / duration : 1f;
            Vector3 splinePos = movePath.GetVertebra(0).point;
            position = Vector3.Lerp( moveOnPathStartPosition, splinePos, delta );
        } else {
            if ( pathStartDelegate != null ) {
                ServerCameraDelegate temp = pathStartDelegate;
                pathStartDelegate = null;
                temp();
            }

            float duration = moveOnPathArriveTime - moveOnPathSplineStartTime;
            float delta = (duration > 0) ? ( elapsedTime - moveOnPathSplineStartTime ) / duration : 1f;
            // The camera jumps between vertebrae instead of blending: with 10 vertebrae, delta 0.5
            // gives index 5 and delta 0.96 gives RoundToInt(9.6) = 10; a null vertebra leaves the
            // position unchanged.
            SplineData.Vertebra vertebra = movePath.GetVertebra( Mathf.RoundToInt(delta * movePath.GetVertebraCount()) );
            if( vertebra != null ) {
                position = vertebra.point;
            }
        }
    }

    /// <summary>
    /// Replaces the followed set in CameraControl's list rather than extending it; the position
    /// then blends from where the camera is toward CameraControl's followPosition.
    /// </summary>
    internal void FollowUnit(ServerUnit unit, float transitionTime = 0f, ServerCameraDelegate arriveDelegate = null) {
        mode = Mode.Follow;
        UnfollowUnits();
        followedUnits.Add(unit.clientUnit);

        followStartTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;
        followArriveTime = followStartTime + transitionTime;
        followStartPosition = position;
        followArriveDelegate = arriveDelegate;
    }

    /// <summary>
    /// An empty list leaves nothing followed, and UpdateFollow then leaves the position alone and
    /// holds back the arrive callback.
    /// </summary>
    internal void FollowUnits(List<ServerUnit> units, float transitionTime, ServerCameraDelegate arriveDelegate = null) {
        mode = Mode.Follow;
        UnfollowUnits();
        foreach (ServerUnit unit in units) {
            followedUnits.Add(unit.clientUnit);
        }

        followStartTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;
        followArriveTime = followStartTime + transitionTime;
        followStartPosition = position;
        followArriveDelegate = arriveDelegate;
    }

    internal void UnfollowUnits() {
        followedUnits.Clear();
    }

    void UpdateFollow() {
        if (followedUnits.Count <= 0) {
            return;
        }

        float elapsedTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;

        // Unlike the other movements this does not return after arrival; Vector3.Lerp clamps delta
        // to 1, so the camera then sits on followPosition every tick.
        if ( elapsedTime > followArriveTime ) {
            if ( followArriveDelegate != null ) {
                ServerCameraDelegate temp = followArriveDelegate;
                followArriveDelegate = null;
                temp();
            }
        }

        // Checked again because the arrive callback may have called UnfollowUnits.
        if(followedUnits.Count <= 0) {
            return;
        }

        float duration = followArriveTime - followStartTime;
        float delta = (duration > 0) ? (elapsedTime - followStartTime) / duration : 1f;
        position = Vector3.Lerp(followStartPosition, followPosition, delta);
    }

    /// <summary>
    /// MoveToPoint and MoveOnPath then stop writing position and fire any pending callback; in
    /// Follow mode the duration turns negative, delta becomes 1 and the camera goes straight onto
    /// followPosition.
    /// </summary>
    internal void StopMoving() {
        moveArriveTime = float.MinValue;
        moveOnPathArriveTime = float.MinValue;
        followArriveTime = float.MinValue;
    }

    #region Teleport
    /// <summary>
    /// A teleport follows a fixed timeline from teleportStartTime: FullFadeStart after 0.5 s,
    /// FullFadeEnd after 1.0 s and End after 1.5 s.
    /// </summary>
    bool isTeleporting;
    internal bool teleportTargetAngleSpecified;
    internal const float teleportFadeDuration = 0.5f;
    const float teleportFullBlackDuration = 0.5f;

    internal Vector3 teleportTargetPos = Vector3.zero;
    float teleportTargetAngle;
    float teleportTargetZoom = 1f;
    internal bool teleportTargetZoomSpecified;
    ServerCameraDelegate teleportDelegate;
    float teleportStartTime;
    /// <summary>
    /// One flag per OnCutsceneTeleportEvent type, indexed by casting the type to int, so each timed
    /// event is sent once per teleport.
    /// </summary>
    bool[] teleportEventSent = new bool[4];

    /// <summary>
    /// A call during a running teleport restarts the timeline and the flags; a null angle or zoom
    /// leaves that value as it is at the jump.
    /// </summary>
    internal void TeleportTo( Vector3 targetPos, float? targetAngle = null, float? targetZoom = null, ServerCameraDelegate teleportDelegate = null ) {
        isTeleporting = true;

        teleportTargetPos = targetPos;

        teleportTargetAngleSpecified = targetAngle.HasValue;
        if ( teleportTargetAngleSpecified ) {
            teleportTargetAngle = (float)targetAngle;
        }

        teleportTargetZoomSpecified = targetZoom.HasValue;
        if (teleportTargetZoomSpecified) {
            teleportTargetZoom = (float)targetZoom;
        }

        this.teleportDelegate = teleportDelegate;
        teleportStartTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;

        for (int i = 0; i < teleportEventSent.Length; i++) {
            teleportEventSent[i] = false;
        }

        MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnCutsceneTeleportEvent(OnCutsceneTeleportEvent.Type.Start));
    }

    void UpdateTeleport() {
        float elapsedTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;

        // Thresholds are checked from the latest down, so an update skipping several sends
        // FullFadeEnd before FullFadeStart, and one landing past 1.5 s sends only End and applies
        // no jump.
        if ( elapsedTime > (teleportStartTime + teleportFadeDuration * 2f + teleportFullBlackDuration) ) {
            if(teleportEventSent[(int)OnCutsceneTeleportEvent.Type.End] == false) {
                MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnCutsceneTeleportEvent(OnCutsceneTeleportEvent.Type.End));
                teleportEventSent[(int)OnCutsceneTeleportEvent.Type.End] = true;
            }

            isTeleporting = false;
            return;
        }

        if ( elapsedTime > (teleportStartTime + teleportFadeDuration + teleportFullBlackDuration) && teleportEventSent[(int)OnCutsceneTeleportEvent.Type.FullFadeEnd] == false ) {
            MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnCutsceneTeleportEvent(OnCutsceneTeleportEvent.Type.FullFadeEnd));
            teleportEventSent[(int)OnCutsceneTeleportEvent.Type.FullFadeEnd] = true;
        }

        // The Stop calls keep the movement, turn and zoom updates from overwriting the new values,
        // though in Follow mode later updates still place the camera on followPosition.
        if(elapsedTime > (teleportStartTime + teleportFadeDuration) && teleportEventSent[(int)OnCutsceneTeleportEvent.Type.FullFadeStart] == false ) {
            StopMoving();
            position = teleportTargetPos;
            lastPosition = position;

            if(teleportTargetAngleSpecified) {
                StopTurning();
                angle = teleportTargetAngle;
                lastAngle = angle;
            }

            if (teleportTargetZoomSpecified) {
                StopZooming();
                zoom = teleportTargetZoom;
                lastZoom = zoom;
            }

            // Runs after the camera is placed, so the callback sees the new position, angle and
            // zoom.
            if ( teleportDelegate != null ) {
                ServerCameraDelegate temp = teleportDelegate;
                teleportDelegate = null;
                temp();
            }

            MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnCutsceneTeleportEvent(OnCutsceneTeleportEvent.Type.FullFadeStart));
            teleportEventSent[(int)OnCutsceneTeleportEvent.Type.FullFadeStart] = true;
        }
    }
    #endregion
}
