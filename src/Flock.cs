/*
 * Simulates one flock of boids that travels between points of a route spline. Start registers the
 * flock with FlockManager, spawns the boids and builds the neighbour grid. FlockManager then calls
 * ClientUpdate, which rebuilds the grid, collects nearby antigoals and moves every boid. When the
 * boids' centroid comes within goalReach of the current goal, the flock wanders for wonderingTime
 * seconds and then takes the next spline point as its goal.
 */
using Kite;
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class Flock : MonoBehaviour {

    [System.Serializable]
    public struct FlockWeights {
        public float speed;
        public float cohesion;
        public float separation;
        public float aligment;
        public float goal;
        public float antiGoal;
        public float flee;

        public readonly int boundingWeight;

        /// <summary>
        /// Arguments come in the order speed, cohesion, separation, aligment, goal, flee, antiGoal,
        /// which differs from the field order; boundingWeight is always 10.
        /// </summary>
        public FlockWeights(float speed, float cohesion, float separation, float aligment, float goal, float flee, float antiGoal) {
            this.speed = speed;
            this.cohesion = cohesion;
            this.separation = separation;
            this.aligment = aligment;
            this.goal = goal;
            this.antiGoal = antiGoal;
            this.flee = flee;
            boundingWeight = 10; // 10 get (already) perfect results
        }
    }

    [System.Serializable]
    public struct Distances {
        public float separation;
        public float avoid;
        public float goalReach;

        public readonly float boundingStart;

        public Distances(float grouping, float separation, float avoid, float goalReach) {
            this.separation = separation;
            this.avoid = avoid;
            this.goalReach = goalReach;
            boundingStart = 0.001f;
        }
    }

    public GameObject[] boidModels;
    public bool hardBounding;
    public bool followTerrain;
    public FlockGoalFollowType flockGoalFollowType;

    public int count = 50;
    public Vector2 scaleInterval = new Vector2(1, 1);

    public float movementSpeed = 2;
    public float rotationSpeed = 1.5f;
    public float startSpread = 1;
    [Range(0, 1)] public float flockBehaviourProbability = 0.333f;

    // demo stuff currently
    public Distances distances = new Distances(9999, 0.5f, 2, 2);
    /// <summary>
    /// Because of the constructor's argument order this yields flee 1 and antiGoal 500.
    /// </summary>
    public FlockWeights weights = new FlockWeights(1, 1, 3.2f, 1, 3, 1, 500);
    public Vector3 wind;

    public float gridSize = 3;
    [System.NonSerialized] public BoxCollider boundingBox;
    [Range(0, 0.005f)] public float animChangeProbability = 0.003f;
    [Range(0, 0.005f)] public float loungeProbability;
    public float loungeTime = 3;

    public float wonderingTime = 3;
    public float maxGoalSearchTime = 15;

    public Vector3 CurrentGoalPosition { get; private set; }

    public List<AntiGoalNode> allAntiGoals = new List<AntiGoalNode>();
    private int goalIndex = -1;

    [System.NonSerialized] public Vector3 centerPosition = Vector3.zero;
    [System.NonSerialized] public Boid[] allBoid;
    [System.NonSerialized] public GameObject[] allModels;
    [System.NonSerialized] public bool Scattering;
    [System.NonSerialized] public bool Wondering;
    private float timeSpentWondering;
    [System.NonSerialized] public bool followSpline = true;

    public FlockGrid flockGrid;

    private Spline routeSpline;
    private Bounds bounds;

    /// <summary>
    /// An off-screen flock runs one ClientUpdate in every 30 frames; randomFrame, picked from 0 to
    /// 29 in Start, decides which frame, so off-screen flocks spread their updates across frames.
    /// </summary>
    private const int offScreenUpdateRate = 30;
    private int randomFrame;

    private static Profiler.Section profileFlockClientUpdate = new Profiler.Section("Flock.ClientUpdate", Profiler.Frame.Client);
    private static Profiler.Section profileFlockGridProcessGrid = new Profiler.Section("FlockGrid.ProcessGrid", Profiler.Frame.Client);
    private static Profiler.Section profileFlockCalcAntiGoals = new Profiler.Section("Flock.CalcAntiGoals", Profiler.Frame.Client);
    private static Profiler.Section profileFlockClientUpdate_MoveBoids = new Profiler.Section("Flock.ClientUpdate_MoveBoids", Profiler.Frame.Client);

    void Start() {
        MonoBehaviourSingleton<FlockManager>.instance.AddFlock(this);
        randomFrame = UnityEngine.Random.Range(0, offScreenUpdateRate);

        boundingBox = gameObject.GetComponent<BoxCollider>();
        routeSpline = GetComponent<Spline>();
        // The spline is started before its nodes are read. The first goal is set before spawning
        // because spawn positions are scattered around CurrentGoalPosition, and the grid is built
        // last because it needs the spawned boids.
        routeSpline.ServerStart();

        followSpline = flockGoalFollowType != FlockGoalFollowType.DontFollow;
        CurrentGoalPosition = routeSpline.GetNodePoint(0);

        new FlockSpawner(this).Spawn();
        flockGrid = new FlockGrid(allBoid, gridSize);
    }

    public void ClientUpdate() {
        // bounds comes from the previous CalcAntiGoals call, so visibility is judged on the boid
        // positions of the last update.
        if ((MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckBounds(bounds) == IntersectResult.Out) && (Time.frameCount % offScreenUpdateRate != randomFrame))
            return;

        profileFlockClientUpdate.Begin();

        // vytvori se mrizky pro kazdou jednotku na zaklade sve pozice v gridu...
        profileFlockGridProcessGrid.Begin();
        flockGrid.ProcessGrid();
        profileFlockGridProcessGrid.End();

        // vytvoreni anti goals
        profileFlockCalcAntiGoals.Begin();
        CalcAntiGoals();
        profileFlockCalcAntiGoals.End();

        // pohyb jednotky
        profileFlockClientUpdate_MoveBoids.Begin();
        // Grid hashes and the antigoal list are refreshed above, before any boid moves in this
        // update.
        foreach (Boid boid in allBoid)
            boid.Move();
        profileFlockClientUpdate_MoveBoids.End();

        if (Wondering)
            ProcessWonderingAndSetNextNodeIfFinished();
        else if (IsFlockReachedGoal() && IsAtWonderingPoint()) {
            EnableWondering();
        }

        profileFlockClientUpdate.End();
    }

    public void CalcAntiGoals() {
        // The list is rebuilt on each call, so entries added through AddAntiGoalNode last only
        // until the next call.
        allAntiGoals.Clear();

        // vypocitam bounds okolo caky boid group
        bounds = new Bounds(centerPosition, Vector3.zero);
        foreach (var boid in allBoid)
            bounds.Encapsulate(boid.Position);

        foreach (var antigoal in MonoBehaviourSingleton<FlockManager>.instance.allAntigoals) {
            // radius is used as the full box size, so an antigoal of radius 4 tests a box that
            // reaches 2 units each way from its position.
            Bounds antiGoalBounds = new Bounds(antigoal.position,
                                               new Vector3(antigoal.radius, antigoal.radius, antigoal.radius));
            if (bounds.Intersects(antiGoalBounds))
                allAntiGoals.Add(antigoal);
        }
    }

    private bool IsAtWonderingPoint() {
        return true;
    }

    private void ProcessWonderingAndSetNextNodeIfFinished() {
        timeSpentWondering += Time.deltaTime;
        // With wonderingTime 3, wandering ends on the first update after more than 3 seconds have
        // accumulated.
        if (wonderingTime < timeSpentWondering) {
            Wondering = false;
            SetNextGoal();
        }
    }

    private void SetNextGoal() {
        // goalIndex starts at -1, so the first call picks index 0, and the modulo wraps, e.g. with
        // 4 nodes index 3 goes to 0. ThreadFollow steps through spine points, the other follow
        // types through spline nodes, and DontFollow leaves the goal as it is.
        if (flockGoalFollowType == FlockGoalFollowType.ThreadFollow && routeSpline.data.spine.Count > 0) {
            goalIndex = (goalIndex + 1) % routeSpline.data.spine.Count;
            CurrentGoalPosition = routeSpline.data.spine[goalIndex].point;
        } else if (flockGoalFollowType != FlockGoalFollowType.DontFollow && routeSpline.GetNodeCount() > 0) {
            goalIndex = (goalIndex + 1) % routeSpline.GetNodeCount();
            CurrentGoalPosition = routeSpline.GetNodePoint(goalIndex);
        }
    }

    // FB pro WONDERING
    private bool IsFlockReachedGoal() {
        centerPosition = Vector3.zero;
        foreach (var boid in allBoid)
            centerPosition += boid.Position;
        centerPosition /= allBoid.Length;

        // The goal counts as reached when the centroid is closer than goalReach, e.g. under 2
        // units with the default distances.
        return Vector3.Distance(CurrentGoalPosition, centerPosition) < distances.goalReach;
    }

    private void EnableWondering() {
        Wondering = true;
        timeSpentWondering = 0;
    }

    public void AddAntiGoalNode(AntiGoalNode antigoal) {
        allAntiGoals.Add(antigoal);
    }
}
