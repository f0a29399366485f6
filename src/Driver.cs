/*
 * Holds designer-tuned movement settings for drivers, with sections for aircraft, physical
 * locomotion and warships, plus PID gain sets for steering and altitude. DriverPrototype stores
 * one set as a ScriptableObject asset.
 */
using UnityEngine;
using Kite;

[System.Serializable]
public class DriverProperties 
{
    [HeaderAttribute("Design!")]
    public DriverType type;
    public MovementMode mode;

    [HeaderAttribute("Aircaft")]
    public float moveHeight;
    public float attackHeight;
    public float bottom;
    public float ceiling;
    public bool useDive;

    public PIDPilotPrototype ghostLongitudinalControl;
    public PIDPilotPrototype ghostLateralControl;
    public PIDPilotPrototype ghostRotationControl;

    public LocomotionType locomotion = LocomotionType.Tracks;
    public float moveSpeed = 30;
    public float crawlingSpeed = 4;
    public float patrolSpeed = 5.47f;
    /// <summary>
    /// crawlingSpeed and patrolSpeed are stored in km/h and read in m/s, so a patrol speed of 5.47
    /// becomes about 1.52.
    /// </summary>
    public float CrawlingSpeed { get { return crawlingSpeed * KPH_TO_MPS; } }
    public float PatrolSpeed { get { return patrolSpeed * KPH_TO_MPS; } }

    public float turnRadius = 5;
    public float angularAccelerationScale = 0.1f;
    public float timeToFullSpeed = 2;

    public float steerOscillationPeriod = 2.5f;
    public float steerDampingFactor = 0.3f;
    public float steerMaximalizer = 2;

    public float aileronTiltFactor = 2;

    public PIDPilotPrototype elevationAutoPilot = new PIDPilotPrototype();
    public PIDPilotPrototype diveAutoPilot = new PIDPilotPrototype();

    [HeaderAttribute("Physical Locomotion Driver")]
    public PIDPilotPrototype autopilot = new PIDPilotPrototype();

    [HeaderAttribute("Warship")]
    public float ghostRushTime = 3;
    public float ghostPullDistance = 100;
    public float minGhostSpeedFactor = 0.5f;

    /// <summary>
    /// 5/18 converts km/h to m/s, as 1000 metres per 3600 seconds.
    /// </summary>
    internal static float KPH_TO_MPS = 5 / 18f;
}

public class DriverPrototype : ScriptableObject
{
    [ConditionalHide("properties", true)]
    public DriverProperties properties;
}
