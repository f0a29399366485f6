/*
 * Keeps circular areas reserved by deploying units and reports whether a new circle overlaps an
 * area held by a different unit. Callers add a reservation, query IsBlockFree, and call Remove
 * when the reservation should end.
 */
using System.Collections.Generic;
using Kite;

public class DebployableUnitBlockHandler {
	private List<DeployableUnitBlockInfo> deployableUnitBlockInfos = new List<DeployableUnitBlockInfo>();
	private struct DeployableUnitBlockInfo {
		public ServerUnit deployerUnit;
		public Vec2 position;
		public float radius;

		public DeployableUnitBlockInfo(ServerUnit deployerUnit, Vec2 position, float radius) {
			this.deployerUnit = deployerUnit;
			this.position = position;
			this.radius = radius;
		}
	}

	public void AddDeployableUnitBlockInfo(ServerUnit deployerUnit, Vec2 position, float radius) {
		deployableUnitBlockInfos.Add(new DeployableUnitBlockInfo(deployerUnit, position, radius));
	}

	/// <summary>
	/// Circles are blocked when the distance between centres is less than the sum of their radii.
	/// Example: radii 2 and 3 at distance 4.9 are blocked, while at distance 5 they are free. The
	/// deployer's own entries are skipped.
	/// </summary>
	public bool IsBlockFree(ServerUnit deployerUnit, Vec2 position, float radius) {
		foreach (DeployableUnitBlockInfo deployableUnitBlockInfo in deployableUnitBlockInfos) {
			if (deployerUnit != deployableUnitBlockInfo.deployerUnit && Vec2.Distance(deployableUnitBlockInfo.position, position) < radius + deployableUnitBlockInfo.radius) {
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Removes only the first entry that matches, and does nothing if none matches.
	/// </summary>
	public void Remove(ServerUnit deployerUnit) {
		int index = deployableUnitBlockInfos.FindIndex(x => x.deployerUnit == deployerUnit);
		if (index != -1) {
			deployableUnitBlockInfos.RemoveAt(index);
		}
	}
}
