/*
 * Drives the in-game and editor look of a bridge or pontoon segment. It picks a damage step from
 * hit points and structure state, shows restored models, moves colliders between layers, attaches
 * a foam effect to standing pontoons, ghost-fades repair and deploy candidates and tilts ramp
 * children. ClientStart caches layer ids, collects children whose names contain "restored", sets
 * up the fader and syncs with the server model before the first damage update. ClientUpdate then
 * runs the fading each frame, and EditorUpdate reapplies the ramp angle. CollectBridgeChainInfo
 * links sibling segments, which HasDeployableSegment walks.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Manages bridge appearance in editor and in game.
/// </summary>
public class BridgeFeedback : BuildingFeedback
{
	/// <summary>
	/// Neighbouring segments under the same parent, as filled by CollectBridgeChainInfo, plus the
	/// portal shared with the server model.
	/// </summary>
	internal class BridgeChainInfo
	{
		internal BridgeFeedback previousSegment;
		internal BridgeFeedback nextSegment;
		internal ServerPortal portal;
	}

	public enum EffectSpeed
	{
		Slow,
		Normal
	}

	private int buildingLayer;
	private int bridgeLayer;
	private int ghostLayer;
	public bool nonChained;
	public EffectSpeed foamEffectSpeed = EffectSpeed.Normal;
	public GameObject pontoonBridgeFoamEffectPrefab;
	public GameObject pontoonBridgeFoamEffectSlowPrefab;
	public bool flipFoamEffect;
	private Effect pontoonBridgeFoamEffect;
	[Range(-90, 90)]
	public float rampAngle;
	[HideInInspector]
	public ModelFader fader = new ModelFader();
	private List<GameObject> restoreModels = new List<GameObject>();
	private const float maxAlpha = 0.5f;
	private const float fadeDuration = 0.5f;
	/// <summary>
	/// Starts true so the first fade-out after creation still calls UnFade.
	/// </summary>
	private bool lastFadeIn = true;
	private bool lastFade;
	internal BridgeChainInfo chainInfo = new BridgeChainInfo();
	/// <summary>
	/// Zero means "use this segment's own position" as the damage origin.
	/// </summary>
	internal Kite.Vec2 demolishSource = Kite.Vec2.zero;

	internal override void InitModel()
	{
		base.InitModel();
	}

	internal override void ClientStart()
	{
		buildingLayer = LayerMask.NameToLayer("Buildings");
		bridgeLayer = LayerMask.NameToLayer("Bridges");
		ghostLayer = LayerMask.NameToLayer("Ghosts");

		BaseClientStart();

		InitColliders();
		InitAABB();
		InitDamageModels();

		foreach (var child in transform.GetComponentsInChildren<Transform>())
			if (child.name.IndexOf("restored", System.StringComparison.OrdinalIgnoreCase) >= 0)
				restoreModels.Add(child.gameObject);

		// Fades the restored models when any exist, otherwise the first damage model set.
		fader.Initialize(restoreModels.Count > 0 ? restoreModels : damageModel.damageModels[0], 0f, maxAlpha, true, 0f, fadeDuration);

		ConnectDynamics();
		UpdateDamageModel(PropDamageModel.DamageFlags.SkipEffects);
		UpdateRamp();
	}

	void ConnectDynamics()
	{
		// Does nothing unless the server model is a BridgeServerModel.
		var server = unit.serverUnit.serverModel as BridgeServerModel;

		if (server != null)
		{
			// When loading a save, the server copy is authoritative and is pulled into this
			// component; otherwise this component's settings are pushed to the server.
			if (MetaGameSingleton<MetaGame>.instance.IsLoadingSaveGame)
			{
				propDynamics = server.propDynamics;
				chainInfo.portal = server.portal;
				rampAngle = server.rampAngle;
				flipFoamEffect = server.flipped;
			}
			else
			{
				server.propDynamics = propDynamics;
				server.portal = chainInfo.portal;
				server.rampAngle = rampAngle;
				server.flipped = flipFoamEffect;
			}

			TerrainManager.Instance.surfaceMap.propMap.ResolveStructure(gameObject, server.unit);

			UpdateRamp();
		}
	}

	internal override void ClientUpdate()
	{
		base.ClientUpdate();
		UpdateFade();
	}

	internal bool IsRepairableBridge()
	{
		// A pontoon whose structure state is negative is treated as deployable, never as
		// repairable.
		if (unit.prototype.auxType.HasFlag(AuxiliaryType.PontoonBridge) && unit.state.structureState < 0) return false;
		// Only a segment at the last, ruined step with a restored hit point value above zero
		// qualifies.
		return (unit.prototype.restoredHp > 0) && (buildingState == buildingStateCount - 1);
	}

	internal bool IsDeployablePontoon()
	{
		if (!unit.prototype.auxType.HasFlag(AuxiliaryType.PontoonBridge) || unit.state.structureState >= 0) return false;
		return (unit.prototype.restoredHp > 0) && (buildingState == buildingStateCount - 1);
	}

	internal override void UpdateDamageModel(PropDamageModel.DamageFlags flags = PropDamageModel.DamageFlags.None)
	{
		var n = buildingStateCount - 1;
		var hp = unit.state.hp;
		var structureState = unit.state.structureState;
		// state 0 for the bridge is intact and the last state is ruined
		var state = n - Mathf.Clamp(Mathf.CeilToInt(n * hp), 0, n);
		if (structureState < 0 || structureState == UnitState.StructureState.Destroyed)
			state = n; // force the last step when the structure is gone

		// Returns before any model, effect or collider work when the step has not changed.
		if (buildingState == state)
			return;

		buildingState = state;
		if (unit.prototype.auxType.HasFlag(AuxiliaryType.PontoonBridge))
		{
			if (unit.state.structureState >= 0)
			{
				modelInstance.SetActive(true);
				// The foam effect is created once and then kept, placed at the water surface.
				if (!pontoonBridgeFoamEffect)
				{
					GameObject prefab = null;
					switch (foamEffectSpeed)
					{
						case EffectSpeed.Slow: prefab = pontoonBridgeFoamEffectSlowPrefab; break;
						case EffectSpeed.Normal: prefab = pontoonBridgeFoamEffectPrefab; break;
					}

					pontoonBridgeFoamEffect = EffectSystem.instance.CreateAttachedEffect(prefab, transform, true, false, flipFoamEffect);
					if (pontoonBridgeFoamEffect)
						pontoonBridgeFoamEffect.transform.position = TerrainManager.AlignToWater(transform.position);
				}
			}
			else
			{
				// An undeployed pontoon is sent to step 0 and hidden, skipping the restore and
				// collider handling below.
				damageModel.OnClientDamage(demolishSource == Kite.Vec2.zero ? transform.position : demolishSource, 0, flags);
				modelInstance.SetActive(false);
				return;
			}
		}

		var restored = unit.state.structureState == UnitState.StructureState.Restored;
		var hasRestore = restored && restoreModels.Count > 0;
		// A restored segment with restore models keeps the ruin step underneath and shows the
		// restore models instead, without damage effects.
		if (hasRestore)
			flags |= PropDamageModel.DamageFlags.SkipEffects;

		var updateDamageModel = damageModel.OnClientDamage(demolishSource == Kite.Vec2.zero ? transform.position : demolishSource, hasRestore ? buildingStateCount - 1 : buildingState, flags);
		// The result is only stored when effects were not skipped.
		if (!((PropDamageModel.DamageFlags.SkipEffects) == (flags & PropDamageModel.DamageFlags.SkipEffects)))
			this.updateDamageModel = updateDamageModel;

		UpdateRestored(restored && buildingState < buildingStateCount - 1);
		UpdateColliders(buildingState == buildingStateCount - 1);
	}

	void UpdateRestored(bool restored)
	{
		for (int i = 0, n = restoreModels.Count; i < n; ++i)
			restoreModels[i].SetActive(restored);
	}

	void UpdateColliders(bool ruin)
	{
		// Ruins go to the ghost layer and enable their ruin colliders; intact pieces use the
		// bridge or building layer.
		var layer = ruin ? ghostLayer : unit.IsBridge() ? bridgeLayer : buildingLayer;

		for (var i = 0; i < colliders.Count; i++)
			colliders[i].gameObject.layer = layer;

		for (int i = 0; i < ruinColliders.Count; i++)
			ruinColliders[i].enabled = ruin;
	}

	void UpdateFade()
	{
		// lastFade lets UnFade(1) run once when the segment stops being a repair or deploy
		// candidate.
		if (IsRepairableBridge() || IsDeployablePontoon())
		{
			var showModel = (IsRepairableBridge() && GameInput.instance.selectedCommand == UnitCommandType.Repair) || (IsDeployablePontoon() && GameInput.instance.selectedCommand == UnitCommandType.DeployBridge);
			// Fades in while dragging a matching command, while a repairable bridge is
			// highlighted, or during repairs.
			bool fadeIn = (GameInput.instance.dragMode == GameInput.DragMode.Command && showModel) || (unit.isHighlighted && IsRepairableBridge()) || unit.IsUnderRepairs();

			if (unit.prototype.auxType.HasFlag(AuxiliaryType.PontoonBridge) && unit.state.structureState < 0)
				modelInstance.SetActive(fadeIn);
			if (restoreModels.Count > 0)
				FadeModels(restoreModels, fadeIn);
			else
				FadeModels(damageModel.damageModels[0], fadeIn);

			lastFade = true;
			lastFadeIn = fadeIn;
		}
		else if (lastFade)
		{
			fader.UnFade(1);
			lastFade = false;
		}
	}

	void FadeModels(List<GameObject> models, bool fadeIn)
	{
		for (int i = 0, n = models.Count; i < n; ++i)
			models[i].SetActive(fadeIn);

		if (fadeIn)
			fader.UpdateFading();
		else if (lastFadeIn)
			fader.UnFade();
	}

	internal override void EditorUpdate()
	{
		base.EditorUpdate();
		UpdateRamp();
	}

	void UpdateRamp()
	{
		// Pontoons, and components without a unit, always reapply the angle; other bridges skip a
		// zero angle.
		if (unit && !unit.prototype.auxType.HasFlag(AuxiliaryType.PontoonBridge) && rampAngle == 0) return;
		var localRotation = Quaternion.AngleAxis(rampAngle, Vector3.right);
		var transform = this.transform;
		foreach (var t in GetComponentsInChildren<Transform>(true))
		{
			// Children named with the p_, r_ or v_ prefixes are left untouched, and only names
			// containing "ramp" are rotated about local X.
			if (t == transform || t.name.StartsWith("p_") || t.name.StartsWith("r_") || t.name.StartsWith("v_")) continue; // skip root and physics
			if (t.name.IndexOf("ramp", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
			t.localRotation = localRotation;
		}
	}

	internal void CollectBridgeChainInfo()
	{
		var parent = transform.parent;

		chainInfo.previousSegment = null;
		chainInfo.nextSegment = null;

		// Non-chained segments keep both links null.
		if (nonChained) return;

		if (parent)
		{
			BridgeFeedback previousSegment = null;
			for (int i = 0, n = parent.childCount; i < n; ++i)
			{
				var child = parent.GetChild(i);
				var go = child.gameObject;

				var segment = go ? go.GetComponent<BridgeFeedback>() : null;
				if (segment == null) continue;

				// The local previousSegment only marks that this segment was found, so the first
				// later segment becomes next and the last earlier one becomes previous.
				if (previousSegment != null)
				{
					chainInfo.nextSegment = segment;
					break;
				}
				else if (go == gameObject)
				{
					previousSegment = segment;
				}
				else
				{
					chainInfo.previousSegment = segment;
				}
			}
		}
	}

	internal bool HasDeployableSegment()
	{
		var segment = this;
		// Rewinds to the head of the chain, then checks every segment forward.
		while (segment.chainInfo.previousSegment != null)
			segment = segment.chainInfo.previousSegment;

		while (segment != null)
		{
			if (segment.IsDeployablePontoon()) return true;
			segment = segment.chainInfo.nextSegment;
		}

		return false;
	}

	internal void SetDemolishSource(Kite.Vec2 demolishSource)
	{
		this.demolishSource = demolishSource;
	}

	internal override void OnDie(OnDieEvent ev)
	{
		base.OnDie(ev);
		// Obstacles also trample terrain around their server position when they die.
		if (unit.GetUnitType() == UnitType.Obstacle)
			TerrainManager.Instance.Trample(unit.ServerPosition, unit.prototype.trampleRadius);
	}
}
