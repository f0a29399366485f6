/*
 * Holds the serialized settings for placed props and the runtime state that applies damage to
 * them. PropData and PropDestructionData describe a prop type: how each unit class interacts with
 * it, its HP and armor, and one entry per destruction level. PropObject is one placed instance.
 * Startup links it to a prototype and a model, and damage then flows through AreaInteract or
 * DirectInteract, then ExecuteInteraction, then OnDamage. OnDamage lowers integrity and, when the
 * damage level changes, swaps the collision proxy, rewrites terrain heights and raises an event.
 * Full destruction also clears block flags and vis-map cells on the shared SurfaceMap.
 */
using System;
using UnityEngine;
using EffectOrientation = PropDamageModel.EffectOrientation;
using RuinMode = PropDamageModel.RuinMode;

[Serializable]
public class PropDestructionData
{
	[HideInInspector]
	public bool includesDamage;

	/// <summary>
	/// Class 0 leaves maxHP and armor as typed in; any other class overwrites them from the shared
	/// integrity table in SetIntegrityClass.
	/// </summary>
	public DamageSystemPrototype.ObjectIntegrityClass integrityClass;

	public float maxHP;

	public float riseHeight;

	public float armor;

	public bool indestructible;

	public bool manualCollision;

	public RuinObstruction ruinObstruction;

	/// <summary>
	/// Bits cleared from the affected block-map cells and from an attached portal once the prop is
	/// destroyed.
	/// </summary>
	public BlockMap.EBlockFlag ruinBlockNegation;

	public RuinMode ruinMode;

	/// <summary>
	/// Indexed by destruction level, so entry 0 is the intact state and the last entry is the ruin.
	/// </summary>
	public PropDestructionLevelData[] integrityLevels;

	public void SetIntegrityClass(DamageSystemPrototype.ObjectIntegrityClass integrityClass)
	{
		this.integrityClass = integrityClass;
		// Outside play mode the info stays default, so a non-zero class sets maxHP and armor to
		// zero there.
		if (integrityClass != 0)
		{
			DamageSystemPrototype.ObjectIntegrityInfo objectIntegrityInfo = default(DamageSystemPrototype.ObjectIntegrityInfo);
			if (Application.isPlaying)
			{
				// Class values start at 1 for table entries, so class 1 reads
				// objectIntegrities[0].
				objectIntegrityInfo = DamageSystemPrototype.instance.objectIntegrities[(int)(integrityClass - 1)];
			}
			maxHP = objectIntegrityInfo.hp;
			armor = objectIntegrityInfo.armor;
		}
	}

	public static int DetectIntegrityCount(GameObject gameObject)
	{
		// Two levels (intact plus ruin) are the minimum; each DamageNN renderer name raises the
		// count to NN + 2.
		int result = 2;
		MeshRenderer[] meshRenderers = gameObject.GetComponentsInChildren<MeshRenderer>(true);
		foreach (MeshRenderer meshRenderer in meshRenderers)
		{
			// The checks are exclusive in this order, so a name containing both "Damage01" and
			// "Damage03" counts only as level 3. Renderers "Wall_Damage01" and "Wall_Damage03"
			// together give 5.
			if (meshRenderer.name.IndexOf("Damage01", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				result = Mathf.Max(result, 3);
			}
			else if (meshRenderer.name.IndexOf("Damage02", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				result = Mathf.Max(result, 4);
			}
			else if (meshRenderer.name.IndexOf("Damage03", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				result = Mathf.Max(result, 5);
			}
		}
		return result;
	}

	internal void ResolveVariableProperties()
	{
		// Re-applies the stored class so HP and armor come from the integrity table that is live
		// at run time.
		SetIntegrityClass(integrityClass);
	}
}
[Serializable]
public class PropData
{
	internal string assetPath;

	public VisualObstructionMode obstructionMode;

	public PlatformMode platformMode;

	public SurfaceTypes.TerrainType platformSurface;

	public bool projectorRoof;

	public PropDestructionData destruction = new PropDestructionData();

	public PropInteractionData interactions;

	public PropData()
	{
		obstructionMode = VisualObstructionMode.None;
		platformMode = PlatformMode.None;
		platformSurface = SurfaceTypes.TerrainType.Field;
		projectorRoof = false;
		// Default interactions: impacts damage the prop, infantry walks around it, and both
		// vehicle classes crush it outright.
		interactions.impact = PropInteraction.Damage;
		interactions.infantry = PropInteraction.Evade;
		interactions.lightVehicle = PropInteraction.Destroy;
		interactions.heavyVehicle = PropInteraction.Destroy;
		interactions.land = PropInteraction.None;
		interactions.deepWater = PropInteraction.None;
		destruction = new PropDestructionData();
		destruction.maxHP = 1f;
		destruction.ruinObstruction = RuinObstruction.Clear;
		destruction.ruinBlockNegation = BlockMap.EBlockFlag.RestrictAll;
		// Two levels mean GetMaxDamageLevels returns 1 for a destructible prop: level 0 is intact
		// and level 1 is the ruin.
		destruction.integrityLevels = new PropDestructionLevelData[2];
		destruction.integrityLevels[0].continuousEffect.orientation = EffectOrientation.Random;
		destruction.integrityLevels[0].transitionEffect.orientation = EffectOrientation.Directed;
		destruction.integrityLevels[0].decal.orientation = EffectOrientation.Random;
		destruction.integrityLevels[0].decal.scale = 1f;
		destruction.integrityLevels[0].decal.scaleFactor = 1f;
		destruction.integrityLevels[1].continuousEffect.orientation = EffectOrientation.Random;
		destruction.integrityLevels[1].transitionEffect.orientation = EffectOrientation.Directed;
		destruction.integrityLevels[1].decal.orientation = EffectOrientation.Random;
		destruction.integrityLevels[1].decal.scale = 1f;
		destruction.integrityLevels[1].decal.scaleFactor = 1f;
	}

	/// <summary>
	/// Each Evade interaction becomes a restriction bit for that movement class, so units of that
	/// class path around the prop. For example, only infantry set to Evade gives RestrictInfantry.
	/// </summary>
	internal BlockMap.EBlockFlag GetBlockFlags()
	{
		BlockMap.EBlockFlag blockFlags = BlockMap.EBlockFlag.None;
		if (interactions.lightVehicle == PropInteraction.Evade)
		{
			blockFlags |= BlockMap.EBlockFlag.RestrictLightVehicle;
		}
		if (interactions.heavyVehicle == PropInteraction.Evade)
		{
			blockFlags |= BlockMap.EBlockFlag.RestrictHeavyVehicle;
		}
		if (interactions.infantry == PropInteraction.Evade)
		{
			blockFlags |= BlockMap.EBlockFlag.RestrictInfantry;
		}
		if (interactions.land == PropInteraction.Evade)
		{
			blockFlags |= BlockMap.EBlockFlag.Land;
		}
		return blockFlags;
	}

	/// <summary>
	/// Same mapping as GetBlockFlags but for Override, and deep water is checked here instead of
	/// land.
	/// </summary>
	internal BlockMap.EBlockFlag GetOverrideBlockFlags()
	{
		BlockMap.EBlockFlag blockFlags = BlockMap.EBlockFlag.None;
		if (interactions.lightVehicle == PropInteraction.Override)
		{
			blockFlags |= BlockMap.EBlockFlag.RestrictLightVehicle;
		}
		if (interactions.heavyVehicle == PropInteraction.Override)
		{
			blockFlags |= BlockMap.EBlockFlag.RestrictHeavyVehicle;
		}
		if (interactions.infantry == PropInteraction.Override)
		{
			blockFlags |= BlockMap.EBlockFlag.RestrictInfantry;
		}
		if (interactions.deepWater == PropInteraction.Override)
		{
			blockFlags |= BlockMap.EBlockFlag.DeepWater;
		}
		return blockFlags;
	}

	internal void ResolveVariableProperties()
	{
		destruction.ResolveVariableProperties();
	}
}
[Serializable]
public class PropHitBox
{
	public Bounds[] bounds;
}
[Serializable]
public class PropObject
{
	internal enum VisMapDestructionMode
	{
		Ruin = 0,
		DenseRuin = 1,
		Intact = 2
	}

	/// <summary>
	/// Index of this prop's prototype, kept because the copy constructor and the serialized state
	/// carry only this index and not the prototype reference.
	/// </summary>
	public int protoIndex;

	/// <summary>
	/// Fraction of HP left, from 1 (intact) to 0 (destroyed). OnDamage clamps it to that range.
	/// </summary>
	public float integrity = 1f;

	public Vector3 position;

	public Vector3 localScale;

	public Quaternion rotation;

	/// <summary>
	/// Cached so that world-to-hitbox conversions need no quaternion inverse per call.
	/// </summary>
	public Quaternion inverseRotation;

	public int scanLayer;

	public bool disableBlockOverride;

	public bool portal;

	public BlockMap.EBlockFlag blockOverride;

	public PropDynamics dynamics = new PropDynamics();

	internal PropData prototype;

	internal GameObject modelObject;

	[KiteSerializer.Transient]
	internal ServerUnit unit;

	internal PropHitBox currentCollision;

	internal PropDamageModel damageModel = new PropDamageModel();

	internal ServerPortal serverPortal;

	/// <summary>
	/// Id of the last area or line query that touched this prop. AreaInteract and IntersectLine
	/// share it, so one query id is handled at most once.
	/// </summary>
	private int lastInteractionID = -1;

	/// <summary>
	/// Copies placement and damage state only. prototype, modelObject and damageModel stay unset
	/// until Startup runs.
	/// </summary>
	public PropObject(PropObject src)
	{
		position = src.position;
		localScale = src.localScale;
		rotation = src.rotation;
		inverseRotation = src.inverseRotation;
		scanLayer = src.scanLayer;
		disableBlockOverride = src.disableBlockOverride;
		integrity = src.integrity;
		portal = src.portal;
		blockOverride = src.blockOverride;
		dynamics = src.dynamics;
		protoIndex = src.protoIndex;
	}

	public PropObject(GameObject modelObject)
	{
		position = modelObject.transform.position;
		localScale = modelObject.transform.localScale;
		rotation = modelObject.transform.rotation;
		inverseRotation = Quaternion.Inverse(rotation);
		this.modelObject = modelObject;
		scanLayer = 0;
		integrity = 1f;
		portal = false;
		blockOverride = BlockMap.EBlockFlag.None;
	}

	/// <summary>
	/// Must run before any damage or collision call, because those read prototype. Without a model
	/// the damage model is left uninitialized, and collision and visuals are not synced.
	/// </summary>
	internal void Startup(PropData prototype, GameObject modelObject)
	{
		prototype.ResolveVariableProperties();
		this.prototype = prototype;
		this.modelObject = modelObject;
		damageModel = new PropDamageModel();
		if (modelObject)
		{
			damageModel.Init(modelObject, prototype.destruction);
			// Brings visuals in line with the stored integrity, for example a prop that was saved
			// half-destroyed, without playing effects.
			UpdateDamageFeedback();
			UpdateCollision();
		}
	}

	internal void OnClientDamage(Kite.Vec2 source, int destructionLevel, PropDamageModel.DamageFlags flags = PropDamageModel.DamageFlags.None)
	{
		if (damageModel.OnClientDamage(source, destructionLevel, flags))
		{
			MonoBehaviourSingletonEditMode<TerrainManager>.Instance.RequestPropUpdate(this);
		}
	}

	public void UpdateDamageFeedback()
	{
		int maxDamageLevels = GetMaxDamageLevels();
		// Passes the destruction level, not the integrity level. With 3 integrity levels (max 2)
		// and integrity 0.4, GetDamageLevel gives ceil(0.8) = 1, so destruction level 2 - 1 = 1 is
		// shown.
		damageModel.OnClientDamage(Kite.Vec2.zero, maxDamageLevels - GetDamageLevel(integrity, maxDamageLevels), PropDamageModel.DamageFlags.SkipEffects);
	}

	internal void ClientUpdate(bool debug, bool editor = false)
	{
		bool needsUpdate = damageModel != null && damageModel.ClientUpdate();
		if (needsUpdate)
		{
			MonoBehaviourSingletonEditMode<TerrainManager>.Instance.RequestPropUpdate(this);
		}
	}

	internal void SetServerPortal(ServerPortal sp)
	{
		serverPortal = sp;
		// A portal attached after the prop is already destroyed gets the same ruin bits cleared
		// that WriteDestructionToSurface would have cleared.
		if (prototype != null && integrity <= 0f && !prototype.destruction.indestructible)
		{
			// Flags are masked within a single byte, so only the low eight bits of the negation
			// are inverted and applied.
			serverPortal.movementRestriction = (BlockMap.EBlockFlag)(byte)((uint)serverPortal.movementRestriction & (uint)(byte)(~(uint)prototype.destruction.ruinBlockNegation));
		}
	}

	internal bool IsCurrentCollisionValid()
	{
		return currentCollision != null && currentCollision.bounds != null && currentCollision.bounds.Length > 0;
	}

	public void AreaInteract(int id, PropInteractionClass ic, Vector3 source, float radius, float effect)
	{
		// Props that are already destroyed, props already hit by this same query id, and props
		// without a model are skipped.
		if (!(integrity <= 0f) && id != lastInteractionID && modelObject)
		{
			lastInteractionID = id;
			PropInteraction pi = SelectInteraction(ic);
			if (pi == PropInteraction.Damage || pi == PropInteraction.Destroy)
			{
				// The distance is measured in hitbox space against the squared radius, and a
				// negative result means no proxy box lies within reach.
				float distance = IntersectSphere(source, Utils.Sqr(radius));
				if (distance < 0f)
				{
					return;
				}
				// Linear falloff: radius 4, distance 1 and effect 100 give 100 * (1 - 1/4) = 75.
				// The clamp keeps the result between 0 and the full effect.
				effect = Mathf.Clamp(effect * (1f - distance / radius), 0f, effect);
			}
			ExecuteInteraction(pi, source, effect);
		}
	}

	/// <summary>
	/// Unlike AreaInteract there is no id check and no distance falloff; OnDamage still ignores
	/// props with no integrity left.
	/// </summary>
	public void DirectInteract(PropInteractionClass ic, Kite.Vec2 source, float effect)
	{
		if (modelObject)
		{
			ExecuteInteraction(SelectInteraction(ic), (Vector3)source, effect);
		}
	}

	private PropInteraction SelectInteraction(PropInteractionClass ic)
	{
		// Interaction classes other than these four map to None, which ExecuteInteraction ignores.
		PropInteraction result = PropInteraction.None;
		switch (ic)
		{
		case PropInteractionClass.Impact:
			result = prototype.interactions.impact;
			break;
		case PropInteractionClass.Infantry:
			result = prototype.interactions.infantry;
			break;
		case PropInteractionClass.LightVehicle:
			result = prototype.interactions.lightVehicle;
			break;
		case PropInteractionClass.HeavyVehicle:
			result = prototype.interactions.heavyVehicle;
			break;
		}
		return result;
	}

	internal void ExecuteInteraction(PropInteraction pi, Vector3 source, float effect = 0f)
	{
		switch (pi)
		{
		case PropInteraction.Damage:
			OnDamage(source, effect);
			break;
		case PropInteraction.Destroy:
			// Adding armor cancels the armor subtraction in OnDamage, leaving exactly maxHP, which
			// drops integrity to 0 from any starting value.
			OnDamage(source, prototype.destruction.maxHP + prototype.destruction.armor);
			break;
		}
	}

	private int GetMaxDamageLevels()
	{
		// Indestructible props never reach the last (ruin) entry, so one level fewer is counted
		// and the ruin stays unused.
		return prototype.destruction.indestructible ? (prototype.destruction.integrityLevels.Length - 2) : (prototype.destruction.integrityLevels.Length - 1);
	}

	private int GetDamageLevel(float integrityValue, int damageLevels)
	{
		// Rounds up, so any integrity above zero yields at least level 1 and only 0 yields level
		// 0. With 3 levels, 0.34 gives ceil(1.02) = 2.
		return Mathf.Clamp(Mathf.CeilToInt(damageLevels * integrityValue), 0, damageLevels);
	}

	private void OnDamage(Vector3 source, float damage)
	{
		if (!(integrity <= 0f))
		{
			bool wasDestroyed = integrity <= 0f;
			// Armor is a flat reduction per hit, so a hit no stronger than armor does nothing.
			damage -= prototype.destruction.armor;
			if (!(damage <= 0f))
			{
				int maxDamageLevels = GetMaxDamageLevels();
				int damageLevel = GetDamageLevel(integrity, maxDamageLevels);
				// With maxHP 200 and armor 20, a 70-point hit removes 50 / 200 = 0.25 integrity.
				integrity = Mathf.Clamp(integrity - damage / prototype.destruction.maxHP, 0f, 1f);
				int newDamageLevel = GetDamageLevel(integrity, maxDamageLevels);
				// Collision, terrain and the event update only when crossing a level boundary, not
				// on every hit.
				if (newDamageLevel != damageLevel)
				{
					SetupCollision(newDamageLevel, maxDamageLevels);
					ProcessDamageEffect(maxDamageLevels - newDamageLevel);
					MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnDamagePropEvent(this, (Kite.Vec2)source, maxDamageLevels - newDamageLevel));
				}
				if (!wasDestroyed && integrity <= 0f && !prototype.destruction.indestructible)
				{
					ExecuteDestruction();
				}
			}
		}
	}

	internal void UpdateCollision()
	{
		int maxDamageLevels = GetMaxDamageLevels();
		int integrityLevel = GetDamageLevel(integrity, maxDamageLevels);
		SetupCollision(integrityLevel, maxDamageLevels);
	}

	private void SetupCollision(int integrityLevel, int maxDestructionLevel)
	{
		int destructionLevel = maxDestructionLevel - integrityLevel;
		// A destroyed, destructible prop uses the ruin proxy even if it is empty, so a cleared
		// ruin has no collision.
		if (destructionLevel == maxDestructionLevel && !prototype.destruction.indestructible)
		{
			currentCollision = prototype.destruction.integrityLevels[destructionLevel].collisionProxy;
			return;
		}
		// Otherwise the search walks back toward the intact level until it finds a proxy with
		// boxes. If none has boxes, level 0's proxy is left in place.
		for (int level = destructionLevel; level >= 0; level--)
		{
			currentCollision = prototype.destruction.integrityLevels[level].collisionProxy;
			if (IsCurrentCollisionValid())
			{
				break;
			}
		}
	}

	private void ProcessDamageEffect(int destructionLevel)
	{
		if (dynamics.heightMaps != null)
		{
			WriteDamageToSurface(dynamics, destructionLevel, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap);
		}
	}

	internal static void WriteDamageToSurface(PropDynamics dynamics, int destructionLevel, SurfaceMap target)
	{
		// Levels with no stored heights leave the terrain untouched.
		if (destructionLevel >= dynamics.heightMaps.Length || dynamics.heightMaps[destructionLevel] == null || dynamics.heightMaps[destructionLevel].heightMap == null || dynamics.heightMaps[destructionLevel].heightMap.Length <= 0)
		{
			return;
		}
		// The stored map is the prop's terrain rectangle, with min and max inclusive, laid out row
		// by row along Z.
		int sizeX = dynamics.heightMapMaxX - dynamics.heightMapMinX + 1;
		int sizeZ = dynamics.heightMapMaxZ - dynamics.heightMapMinZ + 1;
		int heightMapWidth = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.heightMapWidth;
		for (int i = 0; i < sizeX; i++)
		{
			for (int j = 0; j < sizeZ; j++)
			{
				float height = dynamics.heightMaps[destructionLevel].heightMap[j * sizeX + i];
				// With minX 10, minZ 5, sizeX 3 and a terrain width of 512, cell i = 1, j = 2
				// reads source index 7 and writes terrain index 7 * 512 + 11 = 3595.
				int terrainIndex = (j + dynamics.heightMapMinZ) * heightMapWidth + (i + dynamics.heightMapMinX);
				// Heights of 10000 or more are skipped, so those cells keep their current terrain
				// height.
				if (height < 10000f)
				{
					target.terrainHeightMap[terrainIndex] = height;
				}
			}
		}
	}

	private void ExecuteDestruction()
	{
		WriteDestructionToSurface(MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap);
	}

	private void WriteDestructionToSurface(SurfaceMap target)
	{
		if (prototype.destruction.ruinBlockNegation != BlockMap.EBlockFlag.None && dynamics.affectedBlocks != null)
		{
			int i = 0;
			for (int count = dynamics.affectedBlocks.Length; i < count; i++)
			{
				BlockMap.EBlockFlag[] map = target.blockMap.map;
				int blockIndex = dynamics.affectedBlocks[i];
				BlockMap.EBlockFlag blockFlags = map[blockIndex];
				// Only the ruin negation bits are removed from each affected cell, and any other
				// restriction on the cell is kept.
				map[blockIndex] = (BlockMap.EBlockFlag)(byte)((uint)blockFlags & (uint)(byte)(~(uint)prototype.destruction.ruinBlockNegation));
			}
			if (serverPortal != null)
			{
				serverPortal.movementRestriction = (BlockMap.EBlockFlag)(byte)((uint)serverPortal.movementRestriction & (byte)(~(uint)prototype.destruction.ruinBlockNegation));
			}
		}
		// Preserve keeps the vis map as it is. ClearToDense writes ruin heights plus density, and
		// any other mode writes ruin heights only.
		if (prototype.destruction.ruinObstruction != RuinObstruction.Preserve && dynamics.affectedHeightmap != null)
		{
			WriteDestructionToVisMap(dynamics, target, (prototype.destruction.ruinObstruction != RuinObstruction.ClearToDense) ? VisMapDestructionMode.Ruin : VisMapDestructionMode.DenseRuin);
		}
	}

	internal static void WriteDestructionToVisMap(PropDynamics dynamics, SurfaceMap target, VisMapDestructionMode mode)
	{
		int i = 0;
		for (int count = dynamics.affectedHeightmap.Length; i < count; i++)
		{
			// Intact writes the stored intact values back, which lets a caller undo a ruin in the
			// vis map.
			target.visHeightMap[dynamics.affectedHeightmap[i].index] = ((mode == VisMapDestructionMode.Intact) ? dynamics.affectedHeightmap[i].intactValue : dynamics.affectedHeightmap[i].ruinValue);
			if (mode == VisMapDestructionMode.DenseRuin)
			{
				// Dense ruins also overwrite the cell's density with a fixed value.
				target.visDensityMap[dynamics.affectedHeightmap[i].index] = 1.8181819f;
			}
		}
	}

	internal Vector3 ConvertPointFromWorldToHitBoxSpace(Vector3 worldSpacePoint)
	{
		// Undoes the placement in reverse order: subtract the position, unrotate, then divide by
		// scale. This puts points in the proxy boxes' own space.
		Vector3 hitBoxSpacePoint = inverseRotation * (worldSpacePoint - position);
		hitBoxSpacePoint.x /= localScale.x;
		hitBoxSpacePoint.y /= localScale.y;
		hitBoxSpacePoint.z /= localScale.z;
		return hitBoxSpacePoint;
	}

	internal Vector3 ConvertDirectionFromWorldToHitBoxSpace(Vector3 worldSpaceDir)
	{
		// Directions skip scale and translation; only rotation is undone.
		return inverseRotation * worldSpaceDir;
	}

	internal Vector3 ConvertPointFromHitBoxToWorldSpace(Vector3 hitBoxSpacePoint)
	{
		Vector3 scaledPoint = hitBoxSpacePoint;
		scaledPoint.x *= localScale.x;
		scaledPoint.y *= localScale.y;
		scaledPoint.z *= localScale.z;
		return rotation * scaledPoint + position;
	}

	/// <summary>
	/// Returns the axis-aligned box that encloses the scaled and rotated hitbox, built from its
	/// eight transformed corners.
	/// </summary>
	internal Bounds ConvertBoundsToWorldSpace(Bounds hitBox)
	{
		Bounds result = default(Bounds);
		Vector3 center = hitBox.center;
		Vector3 size = hitBox.size;
		center.x *= localScale.x;
		center.y *= localScale.y;
		center.z *= localScale.z;
		size.x *= localScale.x;
		size.y *= localScale.y;
		size.z *= localScale.z;
		hitBox.center = center;
		hitBox.size = size;
		// The result starts as a zero-size box at one corner, so the default zero-centered bounds
		// do not leak into the union.
		result.center = rotation * new Vector3(hitBox.min.x, hitBox.min.y, hitBox.min.z) + position;
		result.Encapsulate(rotation * new Vector3(hitBox.min.x, hitBox.min.y, hitBox.max.z) + position);
		result.Encapsulate(rotation * new Vector3(hitBox.max.x, hitBox.min.y, hitBox.min.z) + position);
		result.Encapsulate(rotation * new Vector3(hitBox.max.x, hitBox.min.y, hitBox.max.z) + position);
		result.Encapsulate(rotation * new Vector3(hitBox.min.x, hitBox.max.y, hitBox.min.z) + position);
		result.Encapsulate(rotation * new Vector3(hitBox.min.x, hitBox.max.y, hitBox.max.z) + position);
		result.Encapsulate(rotation * new Vector3(hitBox.max.x, hitBox.max.y, hitBox.min.z) + position);
		result.Encapsulate(rotation * new Vector3(hitBox.max.x, hitBox.max.y, hitBox.max.z) + position);
		return result;
	}

	internal bool IntersectLine(int id, Vector3 p1, Vector3 p2, out Vector3 hitPoint)
	{
		hitPoint = p1;
		// The query id is recorded only after the ruin check, so a destroyed prop that lets lines
		// pass can still be tested again by the same id.
		if (id == lastInteractionID || !modelObject)
		{
			return false;
		}
		// A destroyed prop whose ruin is not Preserve no longer blocks lines.
		if (integrity == 0f && prototype.destruction.ruinObstruction != RuinObstruction.Preserve)
		{
			return false;
		}
		lastInteractionID = id;
		if (prototype.interactions.impact == PropInteraction.None || !IsCurrentCollisionValid())
		{
			return false;
		}
		Vector3 start = ConvertPointFromWorldToHitBoxSpace(p1);
		Vector3 end = ConvertPointFromWorldToHitBoxSpace(p2);
		Vector3 segment = end - start;
		Ray ray = new Ray(start, segment);
		float distance = -1f;
		// Starting at the segment length rejects hits beyond p2. Ray normalizes its direction, so
		// distances are measured in hitbox-space units along the segment.
		float nearestDistance = segment.magnitude;
		bool result = false;
		int i = 0;
		for (int count = currentCollision.bounds.Length; i < count; i++)
		{
			// Keeps the nearest hit across all boxes and skips hits at distance zero.
			if (currentCollision.bounds[i].IntersectRay(ray, out distance) && distance > 0f && distance < nearestDistance)
			{
				hitPoint = ConvertPointFromHitBoxToWorldSpace(start + segment.normalized * distance);
				nearestDistance = distance;
				result = true;
			}
		}
		return result;
	}

	/// <summary>
	/// Returns 0 when the point is inside a box, the hitbox-space distance to the nearest box
	/// within the radius, or -1 when no box is that close.
	/// </summary>
	private float IntersectSphere(Vector3 c, float rSqr)
	{
		if (!IsCurrentCollisionValid())
		{
			return -1f;
		}
		Vector3 point = ConvertPointFromWorldToHitBoxSpace(c);
		float nearestSqrDistance = rSqr;
		bool result = false;
		int i = 0;
		for (int count = currentCollision.bounds.Length; i < count; i++)
		{
			if (currentCollision.bounds[i].Contains(point))
			{
				return 0f;
			}
			Vector3 closestPoint = currentCollision.bounds[i].ClosestPoint(point);
			float sqrMagnitude = (closestPoint - point).sqrMagnitude;
			if (sqrMagnitude <= nearestSqrDistance)
			{
				nearestSqrDistance = sqrMagnitude;
				result = true;
			}
		}
		return result ? Mathf.Sqrt(nearestSqrDistance) : (-1f);
	}

	/// <summary>
	/// Reapplies the stored damage state to a given surface map without events or effects.
	/// Destroyed, destructible props also get their block and vis-map ruin writes.
	/// </summary>
	internal void WriteDamageToLevel(SurfaceMap target)
	{
		int maxDamageLevels = GetMaxDamageLevels();
		int damageLevel = GetDamageLevel(integrity, maxDamageLevels);
		if (dynamics.heightMaps != null)
		{
			WriteDamageToSurface(dynamics, maxDamageLevels - damageLevel, target);
		}
		if (integrity <= 0f && !prototype.destruction.indestructible)
		{
			WriteDestructionToSurface(target);
		}
	}
}
