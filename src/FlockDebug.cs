/*
 * Draws debug views of the Flock on the same GameObject: a sphere at the boids' centroid, a cube
 * at the current goal, capsules at antigoal nodes, per-boid force lines, a tint on lounging boids
 * and a gizmo box for the bounding collider. An on-screen panel toggles each view and adjusts the
 * flock's speed weight, and key combinations add or remove antigoal nodes. Update reads the
 * flock's boid and model arrays, which exist only once the Flock's Start has spawned them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class FlockDebug : MonoBehaviour {

    #region Debug

    public bool showDebugGUI;
    public bool drawCenter;
    public bool drawCohesion;
    public bool drawSeparation;
    public bool drawAlignment;
    public bool drawGoal;
    public bool drawAntiGoal;
    public bool drawSum;
    public bool drawBounds;
    public bool drawGoalNode;
    public bool drawAntiGoalNodes;
    public bool drawLoungers;

    Flock flock;
    Transform center;
    Transform goalNode;
    BoxCollider boundsGizmo;

    private readonly Color NeonGreen = new Color(0, 1, 0);
    private readonly Color Brown = new Color(0.51f, 0.36f, 0.23f);
    private readonly Color Pink = new Color(1f, 0.8f, 0.8f);
    private readonly Color Scarlet = new Color(1f, 0.141f, 0f);

    List<GameObject> allAntiGoalNodeMarker = new List<GameObject>();

    void Start() {
        flock = gameObject.GetComponent<Flock>();
        // The collider reference is copied once here, so it is whatever Flock.boundingBox holds at
        // this moment; while it is null the gizmo box is skipped.
        boundsGizmo = flock.boundingBox;
        InitCenter();
        InitGoalNode();
    }

    void InitCenter() {
        center = GameObject.CreatePrimitive(PrimitiveType.Sphere).transform;
        float precision = 2; // kedze center.max distance... volime precision...
        // Unity's sphere primitive has diameter 1, so scaling by twice goalReach gives a radius
        // equal to goalReach, the distance at which the flock counts its goal as reached;
        // goalReach 2 gives scale 4.
        center.localScale = new Vector3(flock.distances.goalReach, flock.distances.goalReach, flock.distances.goalReach) * precision;
        center.parent = transform;
    }

    void InitGoalNode() {
        var goalObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
        goalObject.GetComponent<MeshRenderer>().material.color = Brown;
        goalNode = goalObject.transform;
        goalNode.parent = transform;
    }

    void Update() {
        DrawCenter();
        DrawLines();
        DrawGoalNode();
        DrawAntiGoalNodes();
        DrawLoungers();

        // G + LCtrl == place, G + LShift == destroy last
        if (Input.GetKeyUp(KeyCode.G) && Input.GetKey(KeyCode.LeftControl))
            flock.AddAntiGoalNode(new AntiGoalNode(position: center.position, ftt: FlockTrampleType.Impact));
        if (Input.GetKeyUp(KeyCode.G) && Input.GetKey(KeyCode.LeftShift) && flock.allAntiGoals.Count > 0)
            flock.allAntiGoals.RemoveAt(flock.allAntiGoals.Count - 1);
    }

    // debug sphere kolem boidu kopirujici aktualni centroid skupiny
    void DrawCenter() {
        if (center.gameObject.activeSelf != drawCenter)
            center.gameObject.SetActive(drawCenter);

        if (center.transform.localScale.x != flock.distances.goalReach) {
            var precision = 2;
            center.localScale = new Vector3(flock.distances.goalReach, flock.distances.goalReach, flock.distances.goalReach) * precision;
        }
        var pos = Vector3.zero;
        // The centroid is taken from the model transforms and divided by flock.count, the length
        // the spawner gave the model array.
        foreach (var model in flock.allModels) {
            pos += model.transform.position;
        }
        center.position = pos / flock.count;
    }

    // debug linie kopiruji rotace
    void DrawLines() {
        // Each line starts at the boid and runs along a force vector, so its length shows the
        // force's size; the lines last one frame and are redrawn on every Update.
        foreach (var boid in flock.allBoid) {
            if (drawAlignment)
                Debug.DrawLine(boid.Position, boid.Position + boid.Alignment, Color.green);
            if (drawCohesion)
                Debug.DrawLine(boid.Position, boid.Position + boid.Cohesion, Color.cyan);
            if (drawSeparation)
                Debug.DrawLine(boid.Position, boid.Position + boid.Separation, Color.blue);
            if (drawGoal)
                Debug.DrawLine(boid.Position, boid.Position + boid.Goal, Color.black);
            if (drawAntiGoal)
                Debug.DrawLine(boid.Position, boid.Position + boid.AntiGoal, Color.red);
            if (drawSum)
                Debug.DrawLine(boid.Position, boid.Position + boid.Direction, Color.yellow);
        }
    }

    void DrawAntiGoalNodes() {
        if (!drawAntiGoalNodes)
            return;

        // Markers are matched to antigoals by index, so their count is synced before positions are
        // written; turning the flag off leaves existing markers where they are.
        HandleAntiGoalMarkerCount();

        for (int i = 0; i < flock.allAntiGoals.Count; i++)
            allAntiGoalNodeMarker[i].transform.position = flock.allAntiGoals[i].position;
    }

    void DrawGoalNode() {
        if (goalNode.gameObject.activeSelf != drawGoalNode)
            goalNode.gameObject.SetActive(drawGoalNode);

        // The position is updated even while the cube is hidden.
        goalNode.transform.position = flock.CurrentGoalPosition;
    }

    void HandleAntiGoalMarkerCount() {
        // Adds or removes one marker per pass until the counts match; surplus markers are
        // destroyed from the end, and new capsules sit at the origin until DrawAntiGoalNodes
        // positions them.
        if (flock.allAntiGoals.Count != allAntiGoalNodeMarker.Count)
            while (flock.allAntiGoals.Count != allAntiGoalNodeMarker.Count) {
                if (flock.allAntiGoals.Count < allAntiGoalNodeMarker.Count) {
                    var last = allAntiGoalNodeMarker.Count - 1;
                    Destroy(allAntiGoalNodeMarker[last]);
                    allAntiGoalNodeMarker.RemoveAt(last);
                }
                else {
                    var antigoalObject = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                    antigoalObject.GetComponent<MeshRenderer>().material.color = Pink;
                    allAntiGoalNodeMarker.Add(antigoalObject);
                }
            }
    }

    void DrawLoungers() {
        for (int i = 0; i < flock.allBoid.Length; i++) {
            // allModels[i] belongs to allBoid[i] because the spawner fills both in the same loop;
            // reading material gives this renderer its own material instance, so tinting one boid
            // leaves the others unchanged.
            SkinnedMeshRenderer model = flock.allModels[i].GetComponentInChildren<SkinnedMeshRenderer>();

            if (!drawLoungers) {
                if (Scarlet == model.material.color)
                    model.material.color = Color.white;
                continue;
            }

            // Only white and Scarlet are swapped, so a model with any other colour is never tinted
            // or reset.
            if (flock.allBoid[i].lounging && (Color.white == model.material.color))
                model.material.color = Scarlet;
            if (!flock.allBoid[i].lounging && (Scarlet == model.material.color))
                model.material.color = Color.white;
        }
    }

    void OnGUI() {
        if (showDebugGUI) {
            DrawLineTicksGUI();
            DrawSpeedModifierGUI();
        }
    }

    void DrawLineTicksGUI() {
        drawCenter = GUILayout.Toggle(drawCenter, "<color=white>Center</color>");
        drawAlignment = GUILayout.Toggle(drawAlignment, "<color=green>Aligment</color>");
        drawSeparation = GUILayout.Toggle(drawSeparation, "<color=blue>Separation</color>");
        drawCohesion = GUILayout.Toggle(drawCohesion, "<color=cyan>Cohesion</color>");
        drawGoal = GUILayout.Toggle(drawGoal, "<color=black>Goal</color>");
        drawAntiGoal = GUILayout.Toggle(drawAntiGoal, "<color=red>AntiGoal</color>");
        drawSum = GUILayout.Toggle(drawSum, "<color=yellow>Sum</color>");
        drawBounds = GUILayout.Toggle(drawBounds, "<color=" + Utils.GetHexString(NeonGreen) + ">Bounds</color>");
        drawGoalNode = GUILayout.Toggle(drawGoalNode, "<color=" + Utils.GetHexString(Brown) + ">Goal</color>");
        drawAntiGoalNodes = GUILayout.Toggle(drawAntiGoalNodes, "<color=" + Utils.GetHexString(Pink) + ">AntiGoal Nodes</color>");
        drawLoungers = GUILayout.Toggle(drawLoungers, "<color=" + Utils.GetHexString(Scarlet) + ">Show Loungers</color>");
    }

    void DrawSpeedModifierGUI() {
        GUILayout.BeginHorizontal();
        // RepeatButton stays true while held, so the speed weight keeps changing by 0.1 per GUI
        // pass; this edits the flock directly because weights is a field, not a property.
        if (GUILayout.RepeatButton("+"))
            flock.weights.speed += 0.1f;
        if (GUILayout.RepeatButton("-"))
            flock.weights.speed -= 0.1f;
        GUILayout.Label(flock.weights.speed.ToString());
        GUILayout.EndHorizontal();
    }

    // debug helping in world-space
    void OnDrawGizmos() {
        if (boundsGizmo != null && drawBounds) {
            Color oldColor = Gizmos.color;
            Gizmos.color = NeonGreen;

            // The box is offset by the flock's position but drawn without its rotation or scale.
            Gizmos.DrawWireCube(boundsGizmo.center + flock.transform.position, boundsGizmo.size);

            Gizmos.color = oldColor;
        }
    }

    #endregion Debug
}
