/*
 * Creates a flock's boids: for each of count slots it instantiates a random model under the flock,
 * places it near the current goal, randomizes its scale and rotation, and wraps it in a Boid at
 * the same index.
 */
using UnityEngine;

public class FlockSpawner {

    Flock flock;

    public FlockSpawner(Flock flock) {
        this.flock = flock;
    }

    public void Spawn() {
        InitBoidsAndModels();
    }

    void InitBoidsAndModels() {
        flock.allBoid = new Boid[flock.count];
        flock.allModels = new GameObject[flock.count];

        for (int i = 0; i < flock.allBoid.Length; i++) {

            var modelObject = GetRandomModel();
            var startPosition = GetInitialLocation(); // startSpread

            flock.allModels[i] = Object.Instantiate(modelObject, startPosition, Quaternion.identity, flock.transform);
            ApplyRandomScale(flock.allModels[i]);
            ApplyRandomRotation(flock.allModels[i]);

            flock.allBoid[i] = new Boid(flock, flock.allModels[i].transform);
        }
    }

    GameObject GetRandomModel() {
        // The integer Range excludes its upper bound, so indices 0 to Length - 1 can be picked.
        int randomIndex = Random.Range(0, flock.boidModels.Length);
        return flock.boidModels[randomIndex];
    }

    Vector3 GetInitialLocation() {
        Vector3 loc;
        loc = new Vector3();

        // Each axis gets an offset within startSpread, e.g. startSpread 1 around a goal at (10, 0,
        // 5) gives x between 9 and 11.
        loc.x = Random.Range(-flock.startSpread, flock.startSpread);
        loc.y = Random.Range(-flock.startSpread, flock.startSpread);
        loc.z = Random.Range(-flock.startSpread, flock.startSpread);

        // Aligned after adding the goal offset, so this uses the ground at the spawn point.
        loc += (Vector3)flock.CurrentGoalPosition;
        if (flock.followTerrain)
            loc = TerrainManager.AlignToGround(loc);

        return loc;
    }

    void ApplyRandomScale(GameObject model) {
        var scale = Random.Range(flock.scaleInterval.x, flock.scaleInterval.y);
        model.transform.localScale = new Vector3(scale, scale, scale);
    }

    void ApplyRandomRotation(GameObject model) {
        // Integer Range gives whole degrees: tilt from -30 to 29 on x and z, heading from 0 to
        // 359, applied by Rotate in local space.
        var rX = Random.Range(-30, 30);
        var rY = Random.Range(0, 360);
        var rZ = Random.Range(-30, 30);

        var rndR = new Vector3(rX, rY, rZ);
        model.transform.Rotate(rndR);
    }
}
