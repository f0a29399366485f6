/*
 * Runs the server-side model of a building or trench: it builds hit shapes and outline corners
 * from the prefab and tracks visibility and the ruin state. It also seats the unit's crew in
 * gunner slots. InitModel and CloneTransformIfNeeded read the prototype's transforms into hit
 * proxies, corner points and point lists. Clone remaps those points onto a fresh skeleton, and
 * ServerStart turns the corners into world space. After that, each ServerUpdate refreshes
 * visibility, combat state, the ruin switch, the crew seating and entrance availability, in that
 * order. Seating changes are sent out through OnCrewChanged as one event that lists a crew member
 * or null for each slot.
 */
using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;

public class BuildingServerModel : ServerModel
{
	/// <summary>
	/// Transient, so it is false again after deserialisation; UpdateDamageModel then reapplies the
	/// ruin state on its next call.
	/// </summary>
	[KiteSerializer.Transient]
	private bool initialized;

	private bool isRuin;

	private HitProxy ruinHitProxy;

	internal PropDynamics propDynamics;

	internal List<ServerTransform> sightPoints;

	internal List<ServerTransform> roomPoints;

	/// <summary>
	/// Outline corners in model space, filled by InitModel; ServerStart places them in the world.
	/// </summary>
	protected List<Vec2> cornerPoints;

	protected List<Vec2> worldSpaceCornerPoints;

	/// <summary>
	/// Crew count as of the last reseat; ServerUpdate compares it with the live count to decide
	/// whether to reseat.
	/// </summary>
	private int storedUnitCount;

	/// <summary>
	/// KeepLowProfile result as of the last reseat; a change forces the whole seating to be
	/// rebuilt.
	/// </summary>
	private bool processedLowProfile;

	private const float testSize = 1f;

	public BuildingServerModel()
	{
		propDynamics = new PropDynamics();
		sightPoints = new List<ServerTransform>();
		roomPoints = new List<ServerTransform>();
		cornerPoints = new List<Vec2>();
		worldSpaceCornerPoints = new List<Vec2>();
	}

	internal override void ServerStart(ServerUnit unit)
	{
		// The position is captured before the base start so that a trench keeps this skeleton
		// position whatever the base call does to it.
		Vector3 skeletonPosition = serverSkeleton.position;
		base.ServerStart(unit);
		lastSeenHP = unit.state.hp;
		if (prototype.type == UnitType.Trench)
		{
			serverSkeleton.position = skeletonPosition;
			unit.ServerPosition = skeletonPosition;
		}
		unit.state.snowLayerStrength = 1f;
		// Corners are placed once, from the unit's position and rotation at start, so the world
		// corners do not follow the unit if it moves later.
		int count = cornerPoints.Count;
		for (int i = 0; i < count; i++)
		{
			Vec2 worldCorner = (Vec2)(unit.ServerRotation * (Vector3)cornerPoints[i] + unit.ServerPosition);
			worldSpaceCornerPoints.Add(worldCorner);
		}
	}

	internal override ServerModel Clone()
	{
		BuildingServerModel buildingServerModel = new BuildingServerModel()
		{
			prototype = this.prototype,
			unit = this.unit
		};
		// CloneServerSkeleton fills this map while it copies the skeleton, and each point list
		// below is translated through it so that the clone's points lie in its own skeleton.
		Dictionary<ServerTransform, ServerTransform> serverTransforms = new Dictionary<ServerTransform, ServerTransform>();
		buildingServerModel.serverSkeleton = this.CloneServerSkeleton(ref serverTransforms);
		buildingServerModel.hitProxy = this.hitProxy;
		buildingServerModel.ruinHitProxy = this.ruinHitProxy;
		buildingServerModel.lastSeenHP = this.lastSeenHP;
		int gunnerCount = this.gunners.Count;
		for (int i = 0; i < gunnerCount; i++)
		{
			// Empty gunner slots stay null in the clone, so slot indices match those of the
			// source.
			ServerModel.GunnerPos gunnerClone = null;
			if (this.gunners[i] != null)
			{
				gunnerClone = this.gunners[i].Clone();
				gunnerClone.transform = base.GetValueFromPairs(serverTransforms, this.gunners[i].transform);
			}
			buildingServerModel.gunners.Add(gunnerClone);
		}
		int entranceCount = this.entrances.Count;
		for (int j = 0; j < entranceCount; j++)
		{
			buildingServerModel.entrances.Add(base.GetValueFromPairs(serverTransforms, this.entrances[j]));
		}
		int sightPointCount = this.sightPoints.Count;
		for (int k = 0; k < sightPointCount; k++)
		{
			buildingServerModel.sightPoints.Add(base.GetValueFromPairs(serverTransforms, this.sightPoints[k]));
		}
		buildingServerModel.cornerPoints.AddRange(this.cornerPoints);
		int modulePointCount = this.modulePoints.Count;
		for (int l = 0; l < modulePointCount; l++)
		{
			buildingServerModel.modulePoints.Add(base.GetValueFromPairs(serverTransforms, this.modulePoints[l]));
		}
		int roomPointCount = this.roomPoints.Count;
		for (int m = 0; m < roomPointCount; m++)
		{
			buildingServerModel.roomPoints.Add(base.GetValueFromPairs(serverTransforms, this.roomPoints[m]));
		}
		// With no room points the skeleton root stands in, so GetWindowInfo always finds a room
		// point.
		if (buildingServerModel.roomPoints.Count <= 0)
		{
			buildingServerModel.roomPoints.Add(buildingServerModel.serverSkeleton);
		}
		return buildingServerModel;
	}

	internal override void ServerUpdate()
	{
		base.ServerUpdate();
		this.UpdateIsVisible();
		this.UpdateOutOfCombat();
		this.UpdateDamageModel();
		// A reseat happens only when the crew count or the low-profile decision has changed. A
		// change in low profile clears the old seating, while a change in count keeps the seats of
		// crew who are still present.
		bool crewCountChanged = this.storedUnitCount != this.unit.crewManager.units.Count;
		bool lowProfileChanged = this.processedLowProfile != this.KeepLowProfile();
		if (crewCountChanged || lowProfileChanged)
		{
			this.UpdateStoredUnits(lowProfileChanged);
			this.storedUnitCount = this.unit.crewManager.units.Count;
		}
		this.UpdateEntrances();
	}

	internal override bool GetWeaponTransform(int weaponId, int idx, out Vector3 weaponPosition, out Quaternion weaponRotation)
	{
		// Buildings have no real muzzle: every weapon fires from the unit position, with no
		// rotation.
		weaponPosition = this.unit.ServerPosition;
		weaponRotation = Quaternion.identity;
		return true;
	}

	/// <summary>
	/// Counts the building as seen if any outline corner is visible to the local player, or if the
	/// game setting forces buildings to show. lastSeenHP is only refreshed while it is seen, so a
	/// hidden building keeps the HP from its last sighting.
	/// </summary>
	private void UpdateIsVisible()
	{
		if (MonoBehaviourSingleton<GameLogic>.instance.alwaysShowBuildingStatus)
		{
			this.isVisibleByVisibilitySystem = true;
			this.lastSeenHP = this.unit.state.hp;
			return;
		}
		foreach (Vec2 worldSpaceCornerPoint in this.worldSpaceCornerPoints)
		{
			if (!MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.IsPointVisibleByLocalPlayer(worldSpaceCornerPoint))
			{
				continue;
			}
			this.isVisibleByVisibilitySystem = true;
			this.lastSeenHP = this.unit.state.hp;
			return;
		}
		this.isVisibleByVisibilitySystem = false;
	}

	/// <summary>
	/// Puts the building into combat as soon as one live crew member with a damage system is not
	/// out of combat. This method never sets the building back out of combat.
	/// </summary>
	private void UpdateOutOfCombat()
	{
		ServerUnit crew;
		int i = 0;
		int crewCount = this.unit.crewManager.units.Count;
		while (i < crewCount)
		{
			crew = this.unit.crewManager.units[i];
			if (crew == null || crew.isDead || crew.damageSystem == null || crew.state.isOutOfCombat)
			{
				i++;
			}
			else
			{
				this.unit.damageSystem.SetOutOfCombat(false);
				break;
			}
		}
	}

	/// <summary>
	/// True until the first damage-model pass has run, and after that for as long as the building
	/// was last seen with HP above zero.
	/// </summary>
	internal bool RequiresDeadUpdate()
	{
		return this.lastSeenHP > 0f || !this.initialized;
	}

	/// <summary>
	/// The first call always runs because initialized is false, so the terrain takes the right
	/// state even for a building that starts at 0 HP. Large structures leave the terrain as it is;
	/// their ruin shows only through ruinHitProxy in IntersectLine.
	/// </summary>
	private void UpdateDamageModel()
	{
		bool shouldBeRuin = this.unit.state.hp <= 0f;
		if (this.isRuin != shouldBeRuin || !this.initialized)
		{
			this.isRuin = shouldBeRuin;
			this.initialized = true;
			if (!this.prototype.largeStructure)
			{
				this.SwitchAreaToRuin(this.isRuin);
			}
		}
	}

	private void UpdateEntrances()
	{
		bool anyEntranceFree = false;
		// Each entrance is tested with infantry movement flags over a 1-unit block. The building
		// can take in units while at least one entrance is free. entranceValidator needs at least
		// as many entries as there are entrances.
		BlockMap.EBlockFlag movementFlags = Path.GetMovementFlags(UnitType.Infantry, BlockMap.EBlockFlag.None);
		int entranceCount = this.entrances.Count;
		for (int i = 0; i < entranceCount; i++)
		{
			this.entranceValidator[i] = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.IsBLockFree((Vec2)this.entrances[i].position, 1f, movementFlags);
			if (this.entranceValidator[i])
			{
				anyEntranceFree = true;
			}
		}
		this.unit.state.canStoreUnits = anyEntranceFree;
	}

	private void SwitchAreaToRuin(bool ruin)
	{
		bool heightmapChanged = false;
		if (ruin)
		{
			if (this.propDynamics.affectedBlocks != null)
			{
				int affectedBlockCount = this.propDynamics.affectedBlocks.Length;
				for (int i = 0; i < affectedBlockCount; i++)
				{
					// The AND with 254 clears only the lowest bit of each block flag and keeps the
					// other bits. The surface of the block is then set to the dense-ruin type.
					MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.map[this.propDynamics.affectedBlocks[i]] = (BlockMap.EBlockFlag)((byte)MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.map[this.propDynamics.affectedBlocks[i]] & 254);
					MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.surfaceMap[this.propDynamics.affectedBlocks[i]] = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.denseRuinSurfaceIndex;
				}
			}
			if (this.propDynamics.affectedHeightmap != null)
			{
				int affectedHeightCount = this.propDynamics.affectedHeightmap.Length;
				for (int j = 0; j < affectedHeightCount; j++)
				{
					heightmapChanged = true;
					// Each listed height sample takes its stored ruin height, and its density
					// takes a fixed value.
					MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.visHeightMap[this.propDynamics.affectedHeightmap[j].index] = this.propDynamics.affectedHeightmap[j].ruinValue;
					MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.visDensityMap[this.propDynamics.affectedHeightmap[j].index] = 1.81818187f;
				}
			}
			// Nearby units have their visibility caches dropped only if a height sample actually
			// changed, because heights feed line-of-sight.
			if (heightmapChanged)
			{
				int proximityCount = this.unit.proximity.proximityUnits.Count;
				for (int k = 0; k < proximityCount; k++)
				{
					this.unit.proximity.proximityUnits[k].InvalidateVisCache();
				}
			}
		}
	}

	internal bool isVisibleByPlayer(PlayerId player)
	{
		// Without sight points, the unit position alone decides; otherwise one visible sight point
		// is enough.
		if (this.sightPoints.Count == 0)
		{
			return MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.IsPointVisibleByPlayer((Vec2)this.unit.ServerPosition, player);
		}
		foreach (ServerTransform sightPoint in this.sightPoints)
		{
			if (!MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.IsPointVisibleByPlayer((Vec2)sightPoint.position, player))
			{
				continue;
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// An intact building is tested against hitProxy and a ruined large structure against
	/// ruinHitProxy. A ruined small building never blocks, and it reports p1 as the hit point.
	/// </summary>
	internal override bool IntersectLine(Vector3 p1, Vector3 p2, out Vector3 hitPoint)
	{
		if (!this.isRuin)
		{
			return base.IntersectLine(this.hitProxy, p1, p2, out hitPoint);
		}
		if (this.prototype.largeStructure)
		{
			return base.IntersectLine(this.ruinHitProxy, p1, p2, out hitPoint);
		}
		hitPoint = p1;
		return false;
	}

	/// <summary>
	/// Records a seat request only; it takes effect at the next UpdateStoredUnits, which seats
	/// requiredCrew first.
	/// </summary>
	internal void SetCrewPosition(ServerUnit crew, int position)
	{
		this.gunners[position].requiredCrew = crew;
	}

	/// <summary>
	/// Rebuilds the seating. With clearArrangement every seat is emptied, and any earlier
	/// SetCrewPosition requests still apply. Without it, crew who are still in the crew list keep
	/// their seat through requiredCrew. In low profile nobody is seated, and requiredCrew is kept
	/// for a later pass. Otherwise requested crew are seated first, the remaining crew fill the
	/// empty slots, and all requests are cleared.
	/// </summary>
	internal void UpdateStoredUnits(bool clearArrangement)
	{
		this.processedLowProfile = this.KeepLowProfile();
		if (clearArrangement)
		{
			int count = this.gunners.Count;
			for (int i = 0; i < count; i++)
			{
				if (this.gunners[i] != null)
				{
					this.gunners[i].crew = null;
				}
			}
		}
		else
		{
			int i = 0;
			int count = this.gunners.Count;
			while (i < count)
			{
				if (this.gunners[i] != null && this.gunners[i].crew != null)
				{
					// A seated unit that has left the crew list loses its seat and gets no request
					// to come back.
					if (this.unit.crewManager.units.FindIndex((ServerUnit u) => u == this.gunners[i].crew) >= 0)
					{
						this.gunners[i].requiredCrew = this.gunners[i].crew;
					}
					this.gunners[i].crew = null;
				}
				i++;
			}
		}
		if (this.processedLowProfile)
		{
			this.OnCrewChanged();
			return;
		}
		List<ServerUnit> seatedCrew = new List<ServerUnit>();
		List<int> emptySlots = new List<int>();
		int gunnerCount = this.gunners.Count;
		for (int j = 0; j < gunnerCount; j++)
		{
			if (this.gunners[j] != null)
			{
				if (this.gunners[j].requiredCrew == null)
				{
					emptySlots.Add(j);
				}
				else
				{
					this.SetupCrew(this.gunners[j].requiredCrew, j);
					seatedCrew.Add(this.gunners[j].crew);
				}
			}
		}
		// Buildings fill slots in crew order, while trenches give each crew member the nearest
		// free slot.
		if (this.unit.GetUnitType() != UnitType.Trench)
		{
			this.DistributeBuildingCrewToFreeSlots(seatedCrew, emptySlots);
		}
		else
		{
			this.DistributeTrenchCrewToFreeSlots(seatedCrew, emptySlots);
		}
		int seatCount = this.gunners.Count;
		for (int k = 0; k < seatCount; k++)
		{
			if (this.gunners[k] != null)
			{
				this.gunners[k].requiredCrew = null;
			}
		}
		this.OnCrewChanged();
	}

	/// <summary>
	/// Goes through the crew list in order. It skips null, dead and mortar-subtype units as well as
	/// units already seated, and fills empty slots in ascending index order until they run out.
	/// Example: empty slots [1, 3] and crew A, B (dead), C give A to slot 1 and C to slot 3.
	/// </summary>
	private void DistributeBuildingCrewToFreeSlots(List<ServerUnit> hostedUnits, List<int> emptySlots)
	{
		ServerUnit crew;
		int filledSlots = 0;
		int emptySlotCount = emptySlots.Count;
		int crewCount = this.unit.crewManager.units.Count;
		for (int i = 0; i < crewCount; i++)
		{
			if (filledSlots >= emptySlotCount)
			{
				break;
			}
			crew = this.unit.crewManager.units[i];
			if (crew == null || crew.isDead || crew.prototype.subtype == Subtype.Mortar || hostedUnits.Contains(crew))
			{
				continue;
			}
			this.SetupCrew(crew, emptySlots[filledSlots]);
			filledSlots++;
		}
	}

	/// <summary>
	/// Greedy nearest-slot matching in crew order: each living, unseated member takes the free slot
	/// whose gunner transform is closest by squared distance, and that slot is then removed.
	/// Example: free slots at x = 0 and x = 10, with crew at x = 9 and then x = 1, give the first
	/// member the slot at 10 and the second the slot at 0. Mortar units are not excluded here.
	/// </summary>
	private void DistributeTrenchCrewToFreeSlots(List<ServerUnit> hostedUnits, List<int> emptySlots)
	{
		ServerUnit crew;
		int crewIndex = 0;
		int crewCount = this.unit.crewManager.units.Count;
		while (crewIndex < crewCount)
		{
			if (emptySlots.Count <= 0)
			{
				break;
			}
			crew = this.unit.crewManager.units[crewIndex];
			if (crew == null || crew.isDead || hostedUnits.Contains(crew))
			{
				crewIndex++;
			}
			else
			{
				int nearestSlot = -1;
				float nearestSqrDistance = float.MaxValue;
				int emptySlotCount = emptySlots.Count;
				for (int i = 0; i < emptySlotCount; i++)
				{
					float sqrDistance = (this.gunners[emptySlots[i]].transform.position - crew.ServerPosition).sqrMagnitude;
					if (sqrDistance < nearestSqrDistance)
					{
						nearestSqrDistance = sqrDistance;
						nearestSlot = i;
					}
				}
				if (nearestSlot >= 0)
				{
					this.SetupCrew(crew, emptySlots[nearestSlot]);
					emptySlots.RemoveAt(nearestSlot);
				}
				crewIndex++;
			}
		}
	}

	private void SetupCrew(ServerUnit crew, int i)
	{
		this.gunners[i].crew = crew;
	}

	/// <summary>
	/// Returns the slot index or -1. A null argument matches the first non-null slot that has no
	/// crew.
	/// </summary>
	internal int GetCrewGunnerIndex(ServerUnit crew)
	{
		int count = this.gunners.Count;
		for (int i = 0; i < count; i++)
		{
			if (this.gunners[i] != null && this.gunners[i].crew == crew)
			{
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Sends nothing when there are no gunner slots. Otherwise the array lines up with the slot
	/// indices, with null for missing or empty slots.
	/// </summary>
	internal void OnCrewChanged()
	{
		if (this.gunners.Count <= 0)
		{
			return;
		}
		ServerUnit[] seatedCrew = new ServerUnit[this.gunners.Count];
		int length = seatedCrew.Length;
		for (int i = 0; i < length; i++)
		{
			seatedCrew[i] = (this.gunners[i] != null ? this.gunners[i].crew : null);
		}
		this.unit.AddEvent(new OnSetupBuildingCrew(seatedCrew));
	}

	internal int GetCrewIndex(ServerUnit crew)
	{
		int crewIndex = -1;
		int count = this.gunners.Count;
		for (int i = 0; i < count; i++)
		{
			if (this.gunners[i] != null && this.gunners[i].crew == crew)
			{
				crewIndex = i;
				break;
			}
		}
		return crewIndex;
	}

	/// <summary>
	/// Trenches never keep a low profile. A building does so only when it is out of combat, not
	/// identified by the enemy and set to defensive behaviour, and in that state it seats no
	/// gunners.
	/// </summary>
	internal bool KeepLowProfile()
	{
		if (this.unit.GetUnitType() == UnitType.Trench)
		{
			return false;
		}
		return this.unit.state.isOutOfCombat && !this.unit.proximity.IsIdentifiedByEnemy() && this.unit.state.behaviour == UnitState.Behaviour.Defensive;
	}

	/// <summary>
	/// A seated member gets its gunner transform and the result true. Anyone else gets a room point
	/// chosen by its crew-list index modulo the room count, with -1 clamped to 0, and the result
	/// false. Example: 3 room points and index 4 give room point 1. Only the yaw of the transform
	/// is used for alignment.
	/// </summary>
	internal bool GetWindowInfo(ServerUnit member, ref Vector3 point, ref Angle alignment)
	{
		int crewIndex = this.GetCrewIndex(member);
		if (crewIndex < 0)
		{
			int memberIndex = Mathf.Max(this.unit.crewManager.units.FindIndex((ServerUnit m) => m == member), 0);
			ServerTransform roomPoint = (this.roomPoints == null || this.roomPoints.Count <= 0 ? this.serverSkeleton : this.roomPoints[memberIndex % this.roomPoints.Count]);
			point = roomPoint.position;
			alignment = Angle.FromDegrees(roomPoint.rotation.eulerAngles.y);
			return false;
		}
		point = this.gunners[crewIndex].transform.position;
		alignment = Angle.FromDegrees(this.gunners[crewIndex].transform.rotation.eulerAngles.y);
		return true;
	}

	internal override void InitModel(UnitPrototype prototype)
	{
		base.InitModel(prototype);
		if (!prototype.feedback.model)
		{
			return;
		}
		Transform[] children = prototype.feedback.model.transform.GetComponentsInChildren<Transform>();
		for (int i = 0; i < children.Length; i++)
		{
			Transform child = children[i];
			// Only "p_" transforms make hit shapes. Those under a parent whose name contains
			// "Ruin" or "ruin" go into ruinHitProxy and add no corner points. The others go into
			// hitProxy and also add outline corners.
			if (child.name.StartsWith("p_"))
			{
				MeshCollider meshCollider = child.GetComponent<MeshCollider>();
				if (!meshCollider)
				{
					Debug.LogError("There is a transform with a name starting with 'p_', but with no MeshCollider in it");
					Debug.LogError(string.Concat("Transform: ", child.name));
					Debug.LogError(string.Concat("Prototype: ", prototype.name));
				}
				else if (!meshCollider.sharedMesh)
				{
					Debug.LogError("There is no mesh assigned to a MeshCollider in object");
					Debug.LogError(string.Concat("Transform: ", child.name));
					Debug.LogError(string.Concat("Prototype: ", prototype.name));
				}
				ConvexPoly convexPoly = new ConvexPoly(meshCollider.sharedMesh, child.rotation, child.position);
				if (child.parent != null && (child.parent.name.Contains("Ruin") || child.parent.name.Contains("ruin")))
				{
					this.ruinHitProxy += convexPoly;
					continue;
				}
				else
				{
					this.hitProxy += convexPoly;
				}
				// Vertices are moved to world space with w = 1 so that translation applies, then
				// flattened to x/z, so the hull outlines the shape as seen from above.
				List<Vec2> flatVertices = new List<Vec2>();
				Vector3[] vertices = meshCollider.sharedMesh.vertices;
				int length = vertices.Length;
				for (int j = 0; j < length; j++)
				{
					Vector4 localVertex = new Vector4(vertices[j].x, vertices[j].y, vertices[j].z, 1f);
					Vector4 worldVertex = child.localToWorldMatrix * localVertex;
					flatVertices.Add(new Vec2(worldVertex.x, worldVertex.z));
				}
				QuickHull2D quickHull2D = new QuickHull2D(flatVertices.ToArray());
				Vec2[] points = quickHull2D.GetPoints();
				int pointCount = points.Length;
				for (int k = 0; k < pointCount; k++)
				{
					// Utils.Mod makes the first and last hull points each other's neighbours.
					Vec2 previous = points[Utils.Mod(k - 1, pointCount)];
					Vec2 corner = points[k];
					Vec2 next = points[Utils.Mod(k + 1, pointCount)];
					// Each corner is pushed 0.8 outward along the bisector of its two edges.
					// Example: corner (0,0) with neighbours (1,0) and (0,1) gives a direction of
					// about (-0.707,-0.707) and the point (-0.566,-0.566).
					Vec2 outward = ((corner - previous).normalized + (corner - next).normalized).normalized;
					this.cornerPoints.Add(corner + outward * 0.8f);
				}
			}
		}
	}

	internal override void CloneTransformIfNeeded(Transform tr, ref ServerTransform s)
	{
		// For buildings, the two characters after "gunner_" give a 1-based slot number, and the
		// list is padded with nulls up to that slot. Example: "gunner_03" fills index 2, and
		// indexes 0 and 1 stay null until their own points turn up. Trench points are appended in
		// the order they are visited and renamed to the new count, for example "gunner_04".
		int gunnerTagStart = tr.name.IndexOf("gunner_", StringComparison.OrdinalIgnoreCase);
		if (gunnerTagStart >= 0)
		{
			if (this.prototype.type != UnitType.Trench)
			{
				if (int.TryParse(tr.name.Substring(gunnerTagStart + "gunner_".Length, 2), out int slotNumber))
				{
					int slotIndex = slotNumber - 1;
					for (int i = this.gunners.Count; i <= slotIndex; i++)
					{
						this.gunners.Add(null);
					}
					this.gunners[slotIndex] = new ServerModel.GunnerPos(this.CloneTransform(tr, ref s));
				}
				else
				{
					Debug.LogError(string.Concat(new string[] { "Invalid gunner point name: ", tr.name, " in ", this.unit.name }));
				}
			}
			else
			{
				this.gunners.Add(new ServerModel.GunnerPos(this.CloneTransform(tr, ref s)));
				int count = this.gunners.Count;
				tr.name = (count <= 9 ? string.Concat("gunner_0", count) : string.Concat("gunner_", count));
			}
		}
		// These name checks are independent of each other, so one transform can land in several
		// lists as well as being offered as a module point.
		if (tr.name.IndexOf("entrance", StringComparison.OrdinalIgnoreCase) >= 0)
		{
			this.entrances.Add(this.CloneTransform(tr, ref s));
		}
		if (tr.name.IndexOf("sight", StringComparison.OrdinalIgnoreCase) >= 0)
		{
			this.sightPoints.Add(this.CloneTransform(tr, ref s));
		}
		if (tr.name.IndexOf("room", StringComparison.OrdinalIgnoreCase) >= 0)
		{
			this.roomPoints.Add(this.CloneTransform(tr, ref s));
		}
		this.TryParseModulePoint(tr, ref s);
	}

	/// <summary>
	/// For trenches only, the host is moved to the centroid of its non-unit children. Children are
	/// detached, which keeps their world positions, and reattached in their original order. This
	/// leaves them in place while the host's origin moves, and the skeleton is then rebuilt from
	/// the host.
	/// </summary>
	internal override void InitCompositeServerModel(GameObject host)
	{
		if (this.prototype.type != UnitType.Trench)
		{
			return;
		}
		List<Transform> children = new List<Transform>();
		int childCount = host.transform.childCount;
		for (int i = childCount - 1; i >= 0; i--)
		{
			Transform child = host.transform.GetChild(i);
			children.Add(child);
			child.parent = null;
		}
		List<Transform> nonUnitChildren = new List<Transform>(children);
		nonUnitChildren.RemoveAll((Transform c) => c.GetComponent<Unit>());
		Vector3 centroid = Vector3.zero;
		foreach (Transform child in nonUnitChildren)
		{
			centroid += child.position;
		}
		if (nonUnitChildren.Count <= 0)
		{
			Debug.LogError(string.Concat("Empty trench: ", host.name));
		}
		else
		{
			centroid /= nonUnitChildren.Count;
			host.transform.position = centroid;
			for (int j = childCount - 1; j >= 0; j--)
			{
				children[j].parent = host.transform;
			}
		}
		ServerTransform serverTransform = base.CloneTransformRecursive(host.transform);
		if (serverTransform != null)
		{
			this.serverSkeleton = serverTransform;
		}
	}
}
