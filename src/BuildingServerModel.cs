using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;

/// <summary>
/// Server-side model for buildings and trenches: seats garrisoned crew at gunner spots, tracks
/// visibility from corner points and switches the area to ruin when hp reaches zero.
/// </summary>
public class BuildingServerModel : ServerModel
{
	/// <summary>
	/// Transient, so a deserialized model reruns the first UpdateDamageModel pass and reapplies the
	/// ruin state to the terrain.
	/// </summary>
	[KiteSerializer.Transient]
	private bool initialized;

	private bool isRuin;

	private HitProxy ruinHitProxy;

	internal PropDynamics propDynamics;

	internal List<ServerTransform> sightPoints;

	internal List<ServerTransform> roomPoints;

	protected List<Vec2> cornerPoints;

	protected List<Vec2> worldSpaceCornerPoints;

	private int storedUnitCount;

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

	/// <summary>
	/// Trenches keep the skeleton position from before base start, because InitCompositeServerModel
	/// already moved the host to the centroid of its children.
	/// </summary>
	internal override void ServerStart(ServerUnit unit)
	{
		Vector3 vector3 = serverSkeleton.position;
		base.ServerStart(unit);
		lastSeenHP = unit.state.hp;
		if (prototype.type == UnitType.Trench)
		{
			serverSkeleton.position = vector3;
			unit.ServerPosition = vector3;
		}
		unit.state.snowLayerStrength = 1f;
		// Corner points are local offsets and are placed in world space once here, so a building
		// that moves later keeps stale corners.
		int count = cornerPoints.Count;
		for (int i = 0; i < count; i++)
		{
			Vec2 vec2 = (Vec2)(unit.ServerRotation * (Vector3)cornerPoints[i] + unit.ServerPosition);
			worldSpaceCornerPoints.Add(vec2);
		}
	}

	/// <summary>
	/// Transforms are mapped through serverTransforms so gunners, entrances and other points in the
	/// clone refer to the clone's own skeleton and not the source's.
	/// </summary>
	internal override ServerModel Clone()
	{
		BuildingServerModel buildingServerModel = new BuildingServerModel()
		{
			prototype = this.prototype,
			unit = this.unit
		};
		Dictionary<ServerTransform, ServerTransform> serverTransforms = new Dictionary<ServerTransform, ServerTransform>();
		buildingServerModel.serverSkeleton = this.CloneServerSkeleton(ref serverTransforms);
		buildingServerModel.hitProxy = this.hitProxy;
		buildingServerModel.ruinHitProxy = this.ruinHitProxy;
		buildingServerModel.lastSeenHP = this.lastSeenHP;
		int count = this.gunners.Count;
		for (int i = 0; i < count; i++)
		{
			// Null gunner slots are kept so indices stay aligned with the gunner_NN numbering.
			ServerModel.GunnerPos nullable = null;
			if (this.gunners[i] != null)
			{
				nullable = this.gunners[i].Clone();
				nullable.transform = base.GetValueFromPairs(serverTransforms, this.gunners[i].transform);
			}
			buildingServerModel.gunners.Add(nullable);
		}
		int num = this.entrances.Count;
		for (int j = 0; j < num; j++)
		{
			buildingServerModel.entrances.Add(base.GetValueFromPairs(serverTransforms, this.entrances[j]));
		}
		int count1 = this.sightPoints.Count;
		for (int k = 0; k < count1; k++)
		{
			buildingServerModel.sightPoints.Add(base.GetValueFromPairs(serverTransforms, this.sightPoints[k]));
		}
		buildingServerModel.cornerPoints.AddRange(this.cornerPoints);
		int count2 = this.modulePoints.Count;
		for (int l = 0; l < count2; l++)
		{
			buildingServerModel.modulePoints.Add(base.GetValueFromPairs(serverTransforms, this.modulePoints[l]));
		}
		int count3 = this.roomPoints.Count;
		for (int m = 0; m < count3; m++)
		{
			buildingServerModel.roomPoints.Add(base.GetValueFromPairs(serverTransforms, this.roomPoints[m]));
		}
		// An empty roomPoints list falls back to the skeleton, so GetWindowInfo always has a point
		// to use.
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
		// Crew is rearranged only when the crew count or the low-profile state changes, not on
		// every tick.
		bool flag = this.storedUnitCount != this.unit.crewManager.units.Count;
		bool flag1 = this.processedLowProfile != this.KeepLowProfile();
		if (flag || flag1)
		{
			this.UpdateStoredUnits(flag1);
			this.storedUnitCount = this.unit.crewManager.units.Count;
		}
		this.UpdateEntrances();
	}

	internal override bool GetWeaponTransform(int weaponId, int idx, out Vector3 weaponPosition, out Quaternion weaponRotation)
	{
		weaponPosition = this.unit.ServerPosition;
		weaponRotation = Quaternion.identity;
		return true;
	}

	private void UpdateIsVisible()
	{
		// With the global status flag set, the building counts as visible and lastSeenHP follows
		// the live hp.
		if (MonoBehaviourSingleton<GameLogic>.instance.alwaysShowBuildingStatus)
		{
			this.isVisibleByVisibilitySystem = true;
			this.lastSeenHP = this.unit.state.hp;
			return;
		}
		// The building is visible if any one corner is visible, and lastSeenHP is refreshed only
		// while it is seen.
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

	private void UpdateOutOfCombat()
	{
		ServerUnit item;
		int count = 0;
		// A single living crew member that is in combat is enough to put the building into combat;
		// nothing here sets it back to out of combat.
		int count1 = this.unit.crewManager.units.Count;
		while (count < count1)
		{
			item = this.unit.crewManager.units[count];
			if (item == null || item.isDead || item.damageSystem == null || item.state.isOutOfCombat)
			{
				count++;
			}
			else
			{
				this.unit.damageSystem.SetOutOfCombat(false);
				break;
			}
		}
	}

	internal bool RequiresDeadUpdate()
	{
		// Updates keep running until the last seen hp drops to zero, and always run once before
		// the first damage-model pass.
		return this.lastSeenHP > 0f || !this.initialized;
	}

	private void UpdateDamageModel()
	{
		bool hp = this.unit.state.hp <= 0f;
		// The first pass always runs so the initial ruin state is applied even when hp has not
		// changed.
		if (this.isRuin != hp || !this.initialized)
		{
			this.isRuin = hp;
			this.initialized = true;
			if (!this.prototype.largeStructure)
			{
				this.SwitchAreaToRuin(this.isRuin);
			}
		}
	}

	private void UpdateEntrances()
	{
		bool flag = false;
		// An entrance is usable if a 1-unit block around it is free for infantry movement; one
		// usable entrance lets the building store units.
		BlockMap.EBlockFlag movementFlags = Path.GetMovementFlags(UnitType.Infantry, BlockMap.EBlockFlag.None);
		int count = this.entrances.Count;
		for (int i = 0; i < count; i++)
		{
			this.entranceValidator[i] = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.IsBLockFree((Vec2)this.entrances[i].position, 1f, movementFlags);
			if (this.entranceValidator[i])
			{
				flag = true;
			}
		}
		this.unit.state.canStoreUnits = flag;
	}

	/// <summary>
	/// Only the switch to ruin changes terrain; passing false restores nothing.
	/// </summary>
	private void SwitchAreaToRuin(bool ruin)
	{
		bool flag = false;
		if (ruin)
		{
			if (this.propDynamics.affectedBlocks != null)
			{
				int length = (int)this.propDynamics.affectedBlocks.Length;
				for (int i = 0; i < length; i++)
				{
					// Clears bit 0 of each affected block flag and sets its surface to dense ruin.
					MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.map[this.propDynamics.affectedBlocks[i]] = (BlockMap.EBlockFlag)((byte)MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.map[this.propDynamics.affectedBlocks[i]] & 254);
					MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.surfaceMap[this.propDynamics.affectedBlocks[i]] = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.denseRuinSurfaceIndex;
				}
			}
			if (this.propDynamics.affectedHeightmap != null)
			{
				int num = (int)this.propDynamics.affectedHeightmap.Length;
				for (int j = 0; j < num; j++)
				{
					flag = true;
					MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.visHeightMap[this.propDynamics.affectedHeightmap[j].index] = this.propDynamics.affectedHeightmap[j].ruinValue;
					MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.visDensityMap[this.propDynamics.affectedHeightmap[j].index] = 1.81818187f;
				}
			}
			// Nearby units drop their visibility caches only when the heightmap changed.
			if (flag)
			{
				int count = this.unit.proximity.proximityUnits.Count;
				for (int k = 0; k < count; k++)
				{
					this.unit.proximity.proximityUnits[k].InvalidateVisCache();
				}
			}
		}
	}

	internal bool isVisibleByPlayer(PlayerId player)
	{
		// Without sight points the unit's own position is tested instead.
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
	/// An intact building uses hitProxy, a large ruin uses ruinHitProxy, and any other ruin blocks
	/// nothing.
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

	internal void SetCrewPosition(ServerUnit crew, int position)
	{
		this.gunners[position].requiredCrew = crew;
	}

	/// <summary>
	/// With clearArrangement, every seat is emptied. Otherwise, seated crew still in the building
	/// are marked as requiredCrew so they get the same slot back.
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
			int num = 0;
			int count1 = this.gunners.Count;
			while (num < count1)
			{
				if (this.gunners[num] != null && this.gunners[num].crew != null)
				{
					if (this.unit.crewManager.units.FindIndex((ServerUnit u) => u == this.gunners[num].crew) >= 0)
					{
						this.gunners[num].requiredCrew = this.gunners[num].crew;
					}
					this.gunners[num].crew = null;
				}
				num++;
			}
		}
		// In low profile nobody is seated, and clients get a list with every slot empty.
		if (this.processedLowProfile)
		{
			this.OnCrewChanged();
			return;
		}
		List<ServerUnit> serverUnits = new List<ServerUnit>();
		List<int> nums = new List<int>();
		int count2 = this.gunners.Count;
		for (int j = 0; j < count2; j++)
		{
			if (this.gunners[j] != null)
			{
				if (this.gunners[j].requiredCrew == null)
				{
					nums.Add(j);
				}
				else
				{
					this.SetupCrew(this.gunners[j].requiredCrew, j);
					serverUnits.Add(this.gunners[j].crew);
				}
			}
		}
		// Buildings fill free slots in crew order; trenches send each unit to the nearest free
		// slot.
		if (this.unit.GetUnitType() != UnitType.Trench)
		{
			this.DistributeBuildingCrewToFreeSlots(serverUnits, nums);
		}
		else
		{
			this.DistributeTrenchCrewToFreeSlots(serverUnits, nums);
		}
		// requiredCrew only lasts for this one pass.
		int num1 = this.gunners.Count;
		for (int k = 0; k < num1; k++)
		{
			if (this.gunners[k] != null)
			{
				this.gunners[k].requiredCrew = null;
			}
		}
		this.OnCrewChanged();
	}

	private void DistributeBuildingCrewToFreeSlots(List<ServerUnit> hostedUnits, List<int> emptySlots)
	{
		// Mortar units are never seated in buildings, and filling stops once the free slots run
		// out.
		ServerUnit item;
		int num = 0;
		int count = emptySlots.Count;
		int count1 = this.unit.crewManager.units.Count;
		for (int i = 0; i < count1; i++)
		{
			if (num >= count)
			{
				break;
			}
			item = this.unit.crewManager.units[i];
			if (item == null || item.isDead || item.prototype.subtype == Subtype.Mortar || hostedUnits.Contains(item))
			{
				continue;
			}
			this.SetupCrew(item, emptySlots[num]);
			num++;
		}
	}

	/// <summary>
	/// Greedy assignment: units in crew order each take the closest remaining slot by squared
	/// distance, so earlier units get first choice.
	/// </summary>
	private void DistributeTrenchCrewToFreeSlots(List<ServerUnit> hostedUnits, List<int> emptySlots)
	{
		ServerUnit item;
		int count = 0;
		int count1 = this.unit.crewManager.units.Count;
		while (count < count1)
		{
			if (emptySlots.Count <= 0)
			{
				break;
			}
			item = this.unit.crewManager.units[count];
			if (item == null || item.isDead || hostedUnits.Contains(item))
			{
				count++;
			}
			else
			{
				int num = -1;
				float single = float.MaxValue;
				int count2 = emptySlots.Count;
				for (int i = 0; i < count2; i++)
				{
					float single1 = (this.gunners[emptySlots[i]].transform.position - item.ServerPosition).sqrMagnitude;
					if (single1 < single)
					{
						single = single1;
						num = i;
					}
				}
				if (num >= 0)
				{
					this.SetupCrew(item, emptySlots[num]);
					emptySlots.RemoveAt(num);
				}
				count++;
			}
		}
	}

	private void SetupCrew(ServerUnit crew, int i)
	{
		this.gunners[i].crew = crew;
	}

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
	/// Sends the full seat array, with null for empty seats, to clients; nothing is sent when there
	/// are no gunner slots.
	/// </summary>
	internal void OnCrewChanged()
	{
		if (this.gunners.Count <= 0)
		{
			return;
		}
		ServerUnit[] serverUnitArray = new ServerUnit[this.gunners.Count];
		int length = (int)serverUnitArray.Length;
		for (int i = 0; i < length; i++)
		{
			serverUnitArray[i] = (this.gunners[i] != null ? this.gunners[i].crew : null);
		}
		this.unit.AddEvent(new OnSetupBuildingCrew(serverUnitArray));
	}

	internal int GetCrewIndex(ServerUnit crew)
	{
		int num = -1;
		int count = this.gunners.Count;
		for (int i = 0; i < count; i++)
		{
			if (this.gunners[i] != null && this.gunners[i].crew == crew)
			{
				num = i;
				break;
			}
		}
		return num;
	}

	internal bool KeepLowProfile()
	{
		if (this.unit.GetUnitType() == UnitType.Trench)
		{
			return false;
		}
		return this.unit.state.isOutOfCombat && !this.unit.proximity.IsIdentifiedByEnemy() && this.unit.state.behaviour == UnitState.Behaviour.Defensive;
	}

	/// <summary>
	/// Returns true with the gunner spot for seated crew. Unseated crew get a room point chosen by
	/// their crew index modulo the room count, for example index 5 with 3 rooms gives room 2, and
	/// the method returns false.
	/// </summary>
	internal bool GetWindowInfo(ServerUnit member, ref Vector3 point, ref Angle alignment)
	{
		int crewIndex = this.GetCrewIndex(member);
		if (crewIndex < 0)
		{
			int num = Mathf.Max(this.unit.crewManager.units.FindIndex((ServerUnit m) => m == member), 0);
			ServerTransform item = (this.roomPoints == null || this.roomPoints.Count <= 0 ? this.serverSkeleton : this.roomPoints[num % this.roomPoints.Count]);
			point = item.position;
			alignment = Angle.FromDegrees(item.rotation.eulerAngles.y);
			return false;
		}
		point = this.gunners[crewIndex].transform.position;
		alignment = Angle.FromDegrees(this.gunners[crewIndex].transform.rotation.eulerAngles.y);
		return true;
	}

	/// <summary>
	/// Children named "p_" are collision meshes: a "Ruin"/"ruin" parent puts them in ruinHitProxy,
	/// others go to hitProxy and also add corner points.
	/// </summary>
	internal override void InitModel(UnitPrototype prototype)
	{
		base.InitModel(prototype);
		if (!prototype.feedback.model)
		{
			return;
		}
		Transform[] transformArrays = prototype.feedback.model.transform.GetComponentsInChildren<Transform>();
		for (int i = 0; i < (int)transformArrays.Length; i++)
		{
			Transform transforms = transformArrays[i];
			if (transforms.name.StartsWith("p_"))
			{
				MeshCollider component = transforms.GetComponent<MeshCollider>();
				if (!component)
				{
					Debug.LogError("There is a transform with a name starting with 'p_', but with no MeshCollider in it");
					Debug.LogError(string.Concat("Transform: ", transforms.name));
					Debug.LogError(string.Concat("Prototype: ", prototype.name));
				}
				else if (!component.sharedMesh)
				{
					Debug.LogError("There is no mesh assigned to a MeshCollider in object");
					Debug.LogError(string.Concat("Transform: ", transforms.name));
					Debug.LogError(string.Concat("Prototype: ", prototype.name));
				}
				// This still runs after the errors above, when the collider or mesh is missing.
				ConvexPoly convexPoly = new ConvexPoly(component.sharedMesh, transforms.rotation, transforms.position);
				if (transforms.parent != null && (transforms.parent.name.Contains("Ruin") || transforms.parent.name.Contains("ruin")))
				{
					this.ruinHitProxy += (HitProxy)convexPoly;
					continue;
				}
				else
				{
					this.hitProxy += (HitProxy)convexPoly;
				}
				List<Vec2> vec2s = new List<Vec2>();
				Vector3[] vertices = component.sharedMesh.vertices;
				int length = (int)vertices.Length;
				for (int j = 0; j < length; j++)
				{
					Vector4 vector4 = new Vector4(vertices[j].x, vertices[j].y, vertices[j].z, 1f);
					Vector4 vector41 = transforms.localToWorldMatrix * vector4;
					vec2s.Add(new Vec2(vector41.x, vector41.z));
				}
				QuickHull2D quickHull2D = new QuickHull2D(vec2s.ToArray());
				Vec2[] points = quickHull2D.GetPoints();
				int num = (int)points.Length;
				for (int k = 0; k < num; k++)
				{
					// Each hull vertex is pushed 0.8 units outward along the sum of its two edge
					// directions, so corner sight tests fall just outside the walls.
					Vec2 vec21 = points[Utils.Mod(k - 1, num)];
					Vec2 vec22 = points[k];
					Vec2 vec23 = points[Utils.Mod(k + 1, num)];
					Vec2 vec24 = ((vec22 - vec21).normalized + (vec22 - vec23).normalized).normalized;
					this.cornerPoints.Add(vec22 + vec24 * 0.8f);
				}
			}
		}
	}

	internal override void CloneTransformIfNeeded(Transform tr, ref ServerTransform s)
	{
		// For buildings, the two digits after "gunner_" give the 1-based slot: "gunner_03" fills
		// index 2, and the list is padded with nulls.
		int num = tr.name.IndexOf("gunner_", StringComparison.OrdinalIgnoreCase);
		if (num >= 0)
		{
			if (this.prototype.type != UnitType.Trench)
			{
				if (int.TryParse(tr.name.Substring(num + "gunner_".Length, 2), out int num1))
				{
					int num2 = num1 - 1;
					for (int i = this.gunners.Count; i <= num2; i++)
					{
						this.gunners.Add(null);
					}
					this.gunners[num2] = new ServerModel.GunnerPos(this.CloneTransform(tr, ref s));
				}
				else
				{
					Debug.LogError(string.Concat(new string[] { "Invalid gunner point name: ", tr.name, " in ", this.unit.name }));
				}
			}
			else
			{
				// Trench gunners are numbered in the order they are found, and the transform is
				// renamed to match, for example the 4th becomes "gunner_04".
				this.gunners.Add(new ServerModel.GunnerPos(this.CloneTransform(tr, ref s)));
				int count = this.gunners.Count;
				tr.name = (count <= 9 ? string.Concat("gunner_0", count) : string.Concat("gunner_", count));
			}
		}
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
	/// A trench host is moved to the average position of its non-unit children, and the children
	/// are re-parented so they keep their world positions.
	/// </summary>
	internal override void InitCompositeServerModel(GameObject host)
	{
		if (this.prototype.type != UnitType.Trench)
		{
			return;
		}
		List<Transform> transforms = new List<Transform>();
		int childCount = host.transform.childCount;
		for (int i = childCount - 1; i >= 0; i--)
		{
			Transform child = host.transform.GetChild(i);
			transforms.Add(child);
			child.parent = null;
		}
		List<Transform> transforms1 = new List<Transform>(transforms);
		transforms1.RemoveAll((Transform c) => c.GetComponent<Unit>());
		Vector3 zero = Vector3.zero;
		foreach (Transform transforms2 in transforms1)
		{
			zero += transforms2.position;
		}
		if (transforms1.Count <= 0)
		{
			Debug.LogError(string.Concat("Empty trench: ", host.name));
		}
		else
		{
			zero /= (float)transforms1.Count;
			host.transform.position = zero;
			for (int j = childCount - 1; j >= 0; j--)
			{
				transforms[j].parent = host.transform;
			}
		}
		ServerTransform serverTransform = base.CloneTransformRecursive(host.transform);
		if (serverTransform != null)
		{
			this.serverSkeleton = serverTransform;
		}
	}
}
