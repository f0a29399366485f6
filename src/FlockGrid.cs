using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// Spatial hash that groups boids sharing a cell of edge gridSize, so neighbour searches only scan
/// one cell.
/// </summary>
public class FlockGrid {

    Boid[] allBoid;

    float gridSize;

    Dictionary<int, List<Boid>> grid = new Dictionary<int, List<Boid>>();
    List<int> keysToDelete = new List<int>();

    public FlockGrid(Boid[] allBoid, float gridSize) {
        this.allBoid = allBoid;
        this.gridSize = gridSize;
    }

    // Creates hashes and gives same keys to Boids in same area and we can take it as family.
    // konverze pozice do hashu ktery muze byt pouzit jako klic do dictionary
    public void ProcessGrid() {
        // A cell stays empty for one pass before removal, so lists that are reused each frame are
        // not reallocated.
        foreach (var pair in grid) {
            if (pair.Value.Count == 0)
                keysToDelete.Add(pair.Key);
            else
                pair.Value.Clear();
        }

        foreach (var key in keysToDelete)
            grid.Remove(key);
        keysToDelete.Clear();

        // doprostred "gridu" se soupnou boidi kteri jsou "tolerancni vzdalenosti"
        for (int i = 0; i < allBoid.Length; i++) {
            // Cell key: with gridSize 3, a boid at (4,0,7) hashes (1.33,0,2.33).
            allBoid[i].hash = Utils.HashInt(allBoid[i].Position / gridSize);

            if (!grid.ContainsKey(allBoid[i].hash))
                grid[allBoid[i].hash] = new List<Boid>();

            grid[allBoid[i].hash].Add(allBoid[i]);
        }
    }

    // neighbours lze ziskat podle indexu, dale je to pak urceno prislusnym hashem
    public List<Boid> GetNeighbours(int hash) {
        // Throws for a hash not set during the last ProcessGrid.
        return grid[hash];
    }
}
