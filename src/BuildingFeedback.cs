/*
 * Drives the client-side look of a building or other static prop from its unit's state.
 * ClientStart runs once: it sorts child colliders into intact and ruin sets, builds a bounding
 * box, sets up a PropDamageModel whose integrity levels come from the model hierarchy, collects
 * gunner points and their window shutters by child name, attaches capture flags and snaps to the
 * current damage state without effects. Each ClientUpdate then maps last-seen hit points to an
 * integrity level, advances the damage model, fades in ruin details, swings windows for visible
 * crew, and updates snow, the capture flag and, in multiplayer, a capture-range decal. The base
 * class's regular material-block hook is overridden to do nothing, so the block is pushed from
 * ClientUpdate or the paused hook.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Kite;

using RuinMode = PropDamageModel.RuinMode;
using DamageEffectPair = PropDamageModel.DamageEffectPair;
using EffectOrientation = PropDamageModel.EffectOrientation;

// Manages prop model on client.
public class BuildingFeedback : UnitFeedbackBase
{
	static Profiler.Section profileClientUpdate = new Profiler.Section("BuildingFeedback.ClientUpdate", Profiler.Frame.Client);

	internal Bounds aabb;
	GameObject ruinDetails;
	MeshRenderer[] ruinDetailRenderers;
	const float fadeDuration = 1f;
	MaterialPropertyBlock ruinDetailPropertyBlock;
    Material trenchDecalMaterialClone;
	/// <summary>
	/// Start of the ruin-detail fade in level-load seconds; float.MaxValue means no fade has
	/// started, so UpdateRuinDetailFade does nothing.
	/// </summary>
	float fadeStartTime = float.MaxValue;

	/// <summary>
	/// At 60 frames per second a shutter turns about 8.7 degrees a frame and needs roughly 0.31 s
	/// to reach the 160 degree open angle.
	/// </summary>
	const float windowOpenSpeed = 520f;
	const float windowOpenAngle = 160f;

	internal PropDamageModel damageModel;

	/// <summary>
	/// One instantiated flag model; flag is its flag_01 child, which UpdateFlag raises and lowers.
	/// With no prototype model both fields stay null, but the slot still holds its place in the
	/// list so indices line up.
	/// </summary>
	private class TeamFlag
	{
		internal GameObject gameObject;
		internal GameObject flag;

		internal TeamFlag(GameObject gameObject)
		{
			if (gameObject)
			{
				this.gameObject = GameObject.Instantiate(gameObject);
				this.flag = this.gameObject.transform.Find("flag_01").gameObject;
			}
		}
	}

	/// <summary>
	/// A hinged shutter that swings about its local Y axis, measured from the rotation it had when
	/// found.
	/// </summary>
	internal class Window
	{
		[Flags]
		internal enum Props
		{
			None = 0,
			Inner = 1,
			Outer = 2,
			Left = 4,
			Right = 8
		}

		internal Transform transform;
		/// <summary>
		/// +1 or -1, picked from the child's name in ClientStart; sets which way the shutter
		/// swings.
		/// </summary>
		float direction;
		float defaultRotation;
		Props props;

		internal Window(Transform t, float dir, Props props)
		{
			transform = t;
			defaultRotation = transform.localRotation.eulerAngles.y;
			direction = dir;
			this.props = props;
		}

		internal Props PropFlags { get { return props; } }

		/// <summary>
		/// Steps the shutter toward open (direction times windowOpenAngle) or closed (offset 0), at
		/// most Time.deltaTime * windowOpenSpeed degrees per call, and returns true while it has
		/// not arrived.
		/// </summary>
		internal bool Update(bool open)
		{
			Angle current = Angle.FromDegrees(transform.localRotation.eulerAngles.y - defaultRotation);
			Angle target = Angle.FromDegrees(open ? direction * windowOpenAngle : 0);

			Angle orientation = Angle.MoveTowards(current, target, Time.deltaTime * windowOpenSpeed);
			transform.localRotation = Quaternion.Euler(0, orientation.degrees + defaultRotation, 0);

			return target.degrees != orientation.degrees;
		}
	}

	/// <summary>
	/// A numbered firing point with its assigned crew and the shutters that open while that crew is
	/// visible; leftWings and rightWings collect the inner/outer flags of the windows on each side.
	/// </summary>
	internal class GunnerPos
	{
	  internal Window.Props leftWings, rightWings;
		internal Transform transform;
		internal Unit crew = null;
		bool lastOpen = false;
		internal List<Window> windows = new List<Window>();

		internal GunnerPos(Transform tr)
		{
			transform = tr;
		}

		/// <summary>
		/// lastOpen flips only once every window reports arrival, so windows keep being stepped on
		/// later frames until the swing ends; with no windows it flips at once.
		/// </summary>
		internal void Update()
		{
			bool open = crew && crew.IsVisibleByLocalPlayer();
			if (open != lastOpen)
			{
				bool notDone = false;
				for (int i = 0, count = windows.Count; i < count; ++i)
				{
					if (windows[i].Update(open)) notDone = true;
				}
				if (!notDone) lastOpen = open;
			}
		}
	}

	/// <summary>
	/// Added to the decal render queue for trench decal materials; a higher value renders later
	/// within the decal queue.
	/// </summary>
	[Header("Trench decal")]
	[Range(0, 39)]
	public int trenchDecalLayer = 39;

	internal override void InitModel()
	{
		base.InitModel();
	}

    /// <summary>
    /// Gives every child renderer using the Kite Standard Decal shader one shared copy of the first
    /// such renderer's material, with its render queue set to Decal.DECAL_RENDER_QUEUE plus
    /// trenchDecalLayer (layer 39 gives base + 39). Other renderers are untouched; nothing happens
    /// if none match.
    /// </summary>
    void ApplyTrenchDecalLayer()
    {
        List<MeshRenderer> meshRenderers = new List<MeshRenderer>(GetComponentsInChildren<MeshRenderer>());
        meshRenderers.RemoveAll(r => r.sharedMaterial.shader.name != "Kite Standard Decal");
        if (meshRenderers.Count == 0)
            return;

        trenchDecalMaterialClone = new Material(meshRenderers[0].sharedMaterial);
        trenchDecalMaterialClone.name += " (Clone)";
        trenchDecalMaterialClone.renderQueue = Decal.DECAL_RENDER_QUEUE + trenchDecalLayer;
        foreach (MeshRenderer meshRenderer in meshRenderers)
            meshRenderer.sharedMaterial = trenchDecalMaterialClone;
    }

	/// <summary>
	/// Reports renderers as enabled whatever the base holds; writes still reach the base.
	/// </summary>
	protected override bool renderersEnabled
	{
		get
		{
			return true;
		}
		set
		{
			base.renderersEnabled = value;
		}
	}

    /// <summary>
    /// Order matters: colliders and the damage model must exist before UpdateDamageModel below
    /// toggles colliders, and gunners are collected before windows because each window is matched
    /// to a gunner by number.
    /// </summary>
    internal override void ClientStart()
	{
        BaseClientStart();
        InitColliders();
        InitAABB();
		InitDamageModels();

		// Gunner points come from children named like gunner_03: the two characters after gunner_
		// give a 1-based number, so 03 lands at index 2, with nulls padding numbers not seen.
		// Children whose name contains ruin are skipped; a repeated number replaces the earlier
		// point.
		foreach (Transform child in transform.GetComponentsInChildren<Transform>())
		{
			string name = child.name;
			if (name.IndexOf("ruin", StringComparison.OrdinalIgnoreCase) >= 0)
				continue;

			int index = name.IndexOf("gunner_", StringComparison.OrdinalIgnoreCase);
			if (index >= 0)
			{
				int number;
				if (int.TryParse(name.Substring(index + "gunner_".Length, 2), out number))
				{
					int arrayIndex = number - 1;

					for (int i = gunners.Count; i <= arrayIndex; ++i)
						gunners.Add(null);

					gunners[arrayIndex] = new GunnerPos(child);
				}
				else
				{
					Debug.LogError("Invalid gunner point name: " + name + " in " + unit.name);
				}
			}
		}

		// Windows need two digits after a seven-character window_ prefix, e.g. window_01_l_out for
		// gunner index 0; numbers with no gunner are ignored. _out flips direction and marks
		// Outer, _in marks Inner, _l_ flips again, so window_01_l_out swings at +1 and
		// window_01_r_out at -1.
		foreach (Transform child in transform.GetComponentsInChildren<Transform>())
		{
			string name = child.name;
			int windowNameIndex = name.IndexOf("window", StringComparison.OrdinalIgnoreCase);
            int number;
            if (windowNameIndex >= 0 && name.Length >= windowNameIndex + "window_".Length + 2 && int.TryParse(name.Substring(windowNameIndex + "window_".Length, 2), out number))
			{
				int arrayIndex = number - 1;
				Window.Props props = Window.Props.None;
				if (arrayIndex < gunners.Count && gunners[arrayIndex] != null)
				{
					float direction = 1.0f;
					if (name.IndexOf("_out", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						direction *= -1;
						props |= Window.Props.Outer;
					}
					else if (name.IndexOf("_in", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						props |= Window.Props.Inner;
					}

					if (name.IndexOf("_l_", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						direction *= -1;
						// The side's wing flags get only the inner/outer bits, taken before Left
						// or Right is added.
						gunners[arrayIndex].leftWings |= props;
						props |= Window.Props.Left;
					}
					else if (name.IndexOf("_r_", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						gunners[arrayIndex].rightWings |= props;
						props |= Window.Props.Right;
					}

					gunners[arrayIndex].windows.Add(new Window(child, direction, props));
				}
			}
		}

		// Applies the current hit points without transition effects, so a building that starts
		// damaged just appears that way.
		UpdateDamageModel(PropDamageModel.DamageFlags.SkipEffects);
		ConnectDynamics();

		// Slot order is fixed: 0 is neutral; in multiplayer 1 and 2 are green and red; otherwise
		// slot 1 + n serves the country with enum value n, so this order has to match the Country
		// enum that UpdateFlag indexes by.
		if (unit.IsCaptureableInCurrentGameMode() && !unit.IsInfantrySupplyDepot())
		{
			flags.Add(new TeamFlag(unit.prototype.feedback.flags.neutralFlag));
			if (Multiplayer.instance.IsMultiplayerGame == true)
			{
				flags.Add(new TeamFlag(unit.prototype.feedback.flags.greenFlag));
				flags.Add(new TeamFlag(unit.prototype.feedback.flags.redFlag));
			}
			else
			{
				flags.Add(new TeamFlag(unit.prototype.feedback.flags.germanFlag));
				flags.Add(new TeamFlag(unit.prototype.feedback.flags.usFlag));
				flags.Add(new TeamFlag(unit.prototype.feedback.flags.britishFlag));
				flags.Add(new TeamFlag(unit.prototype.feedback.flags.frenchFlag));
				flags.Add(new TeamFlag(unit.prototype.feedback.flags.sovietFlag));
				flags.Add(new TeamFlag(unit.prototype.feedback.flags.polishFlag));
				flags.Add(new TeamFlag(unit.prototype.feedback.flags.hungarianFlag));
				flags.Add(new TeamFlag(unit.prototype.feedback.flags.redFlag));
				flags.Add(new TeamFlag(unit.prototype.feedback.flags.japanFlag));
				flags.Add(new TeamFlag(unit.prototype.feedback.flags.finnishFlag));
				flags.Add(new TeamFlag(unit.prototype.feedback.flags.italianFlag));
			}

			for (int i = 0, count = flags.Count; i < count; ++i)
			{
				if (flags[i].gameObject)
					AttachModelToNode(flags[i].gameObject, "flag");
			}
		}

        if (unit.prototype.type == UnitType.Trench)
            ApplyTrenchDecalLayer();
	}

	/// <summary>
	/// In a loading save game the server model's existing PropDynamics is adopted; otherwise this
	/// feedback's own instance is handed to the server model.
	/// </summary>
	private void ConnectDynamics()
	{
		var serverModel = unit.serverUnit.serverModel as BuildingServerModel;
		if (serverModel != null)
		{
			// we don't want to keep a pointer to the same object, because it's randomly deleled in multiplayer for some reason
			// however we need it to stay the same on save game
			if (MetaGame.instance.IsLoadingSaveGame)
				propDynamics = serverModel.propDynamics;
			else
				serverModel.propDynamics = propDynamics;

			TerrainManager.Instance.surfaceMap.propMap.ResolveStructure(gameObject, serverModel.unit);
		}
	}

	/// <summary>
	/// Uses the first node, in GetComponentsInChildren order, whose name equals nodeName exactly,
	/// copying its world pose and parenting to it; with no match the model is parented to this
	/// building at its pivot.
	/// </summary>
	private void AttachModelToNode(GameObject model, string nodeName)
	{
		foreach (Transform child in modelInstance.transform.GetComponentsInChildren<Transform>())
		{
			if (child.name == nodeName)
			{
				model.transform.position = child.position;
				model.transform.rotation = child.rotation;
				model.transform.parent = child;
				return;
			}
		}

		model.transform.position = base.transform.position;
		model.gameObject.transform.rotation = base.transform.rotation;
		model.gameObject.transform.parent = base.transform;
	}

	protected void BaseClientStart()
	{
		base.ClientStart();
	}

	/// <summary>
	/// Children named p_… under a parent whose name contains Ruin or ruin feed ruinColliders; all
	/// others, including a root with no parent, feed colliders.
	/// </summary>
	protected void InitColliders()
	{
		foreach (Transform child in transform.GetComponentsInChildren<Transform>())
		{
			if (child.name.StartsWith("p_"))
			{
				Collider c = child.GetComponent<Collider>();
				if (child.parent == null || (!child.parent.name.Contains("Ruin") && !child.parent.name.Contains("ruin")))
				{
					colliders.Add(c);
				}
				else
				{
					ruinColliders.Add(c);
				}
			}
		}
	}

	protected void InitAABB()
	{
		// Starting at the pivot with zero size means the box always contains the pivot, and is
		// just that point if there are no renderers.
		aabb = new Bounds(transform.position, Vector3.zero);
		foreach (Renderer r in renderers)
		{
			aabb.Encapsulate(r.bounds);
		}
	}

	protected int buildingStateCount;
	/// <summary>
	/// One integrity level per state found on the model, index 0 intact and the last the ruin.
	/// Large structures and bridges or obstacles use RuinMode.Model, the rest RuinMode.Renderer;
	/// every level but the last anchors effects at vfx_damage, the last at vfx_ruin.
	/// </summary>
	protected void InitDamageModels()
	{
		buildingStateCount = PropDestructionData.DetectIntegrityCount(gameObject);
		damageModel = new PropDamageModel();

		PropDestructionData propDestructData = new PropDestructionData();
		propDestructData.includesDamage = true;

		propDestructData.ruinMode = unit.prototype.largeStructure || unit.prototype.IsBridgeOrObstacle() ? RuinMode.Model : RuinMode.Renderer;

		propDestructData.integrityLevels = new PropDestructionLevelData[buildingStateCount];

		// Obstacles are pretty low standing, plus they don't have vfx_damage anchor points
		EffectOrientation orientation = unit.IsObstacle() ? EffectOrientation.AlignWithTerrain : EffectOrientation.Default;
		for (int i = 0; i < buildingStateCount - 1; i++)
		{
			propDestructData.integrityLevels[i].continuousEffect.orientation = orientation;
			propDestructData.integrityLevels[i].transitionEffect.orientation = orientation;
			propDestructData.integrityLevels[i].continuousEffect.attachPoint = "vfx_damage";
			propDestructData.integrityLevels[i].transitionEffect.attachPoint = "vfx_damage";
		}

		propDestructData.integrityLevels[buildingStateCount - 1].continuousEffect.orientation = orientation;
		propDestructData.integrityLevels[buildingStateCount - 1].transitionEffect.orientation = orientation;
		propDestructData.integrityLevels[buildingStateCount - 1].continuousEffect.attachPoint = "vfx_ruin";
		propDestructData.integrityLevels[buildingStateCount - 1].transitionEffect.attachPoint = "vfx_ruin";

		UnitPrototype.Feedback feedback = unit.prototype.feedback;
		// Effects are counted back from the ruin level and each guard keeps the index at 1 or
		// more. With 5 levels building01 to building04 land on levels 1 to 4 and the smoke effects
		// on 2 and 3; with 3 levels only building03, building04 and smoke02 fit, on levels 1, 2
		// and 1.
		if (feedback.building01Effect && buildingStateCount >= 5)
			propDestructData.integrityLevels[buildingStateCount - 4].transitionEffect.effect = feedback.building01Effect;
		if (feedback.building02Effect && buildingStateCount >= 4)
			propDestructData.integrityLevels[buildingStateCount - 3].transitionEffect.effect = feedback.building02Effect;
		if (feedback.building03Effect && buildingStateCount >= 3)
			propDestructData.integrityLevels[buildingStateCount - 2].transitionEffect.effect = feedback.building03Effect;
		if (feedback.building04Effect && buildingStateCount >= 2)
			propDestructData.integrityLevels[buildingStateCount - 1].transitionEffect.effect = feedback.building04Effect;
		if (feedback.buildingSmoke01Effect && buildingStateCount >= 4)
			propDestructData.integrityLevels[buildingStateCount - 3].continuousEffect.effect = feedback.buildingSmoke01Effect;
		if (feedback.buildingSmoke02Effect && buildingStateCount >= 3)
			propDestructData.integrityLevels[buildingStateCount - 2].continuousEffect.effect = feedback.buildingSmoke02Effect;

		damageModel.Init(gameObject, propDestructData);

		// A Details/Ruin child becomes the ruin-detail object that UpdateDamageModel shows on
		// ruin; its mesh renderers fade through one shared property block.
		Transform detailsTransform = transform.Find("Details");
		if (detailsTransform)
		{
			Transform ruinTransform = detailsTransform.Find("Ruin");
			if (ruinTransform)
			{
				ruinDetails = ruinTransform.gameObject;
				ruinDetailRenderers = ruinDetails.GetComponentsInChildren<MeshRenderer>();
				ruinDetailPropertyBlock = new MaterialPropertyBlock();
			}
		}
	}

	internal override void ClientUpdate()
	{
		profileClientUpdate.Begin();

		base.ClientUpdate();

		// A building that has just come back into view takes whatever changed while hidden without
		// effects, so no collapse plays late; IsJustDiscovered is only evaluated while playing.
		if (Application.isPlaying && IsJustDiscovered())
		{
			UpdateDamageModel(PropDamageModel.DamageFlags.SkipEffects);
		}
		else
		{
			UpdateDamageModel(PropDamageModel.DamageFlags.None);
		}

		// Keeps ticking the damage model while it reports more work, which only an effect-playing
		// state change can start.
		if (updateDamageModel)
			updateDamageModel = damageModel.ClientUpdate();

		if (ruinDetailRenderers != null && ruinDetailRenderers.Length > 0)
			UpdateRuinDetailFade();

		UpdateWindows();

		if (MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow)
			UpdateSnow();

		UpdateFlag();

		UpdateDecal();

		if (needsToUpdateMaterialProperties)
			UpdateMaterialPropertyBlockBuilding();

		profileClientUpdate.End();
	}

	protected void UpdateMaterialPropertyBlockBuilding()
	{
		// Double check that at River Bank, an unseen House_03 has its material block updated
		// because it becomes visible, but it does not get updates for some time
		foreach (Renderer r in renderers)
		{
			if (r)
				r.SetPropertyBlock(properties);
		}
	}

	protected override void UpdateMaterialPropertyBlock()
	{
		// Do not allow it to execute its stuff early, do the same thing but
		// only when we have seen it before. Otherwise we might call
		// UpdateMaterialPropertyBlockBuilding by accident, we only ever want
		// to call that in sync with the damage model

		// We want this because we don't want to call this during paused
	}

	/// <summary>
	/// While paused the block is still pushed, through this hook instead of the regular one.
	/// </summary>
	protected override void UpdateMaterialPropertyBlockPaused()
	{
		UpdateMaterialPropertyBlockBuilding();
	}

	float lastSnowLayerStrength;

	/// <summary>
	/// Edit-mode preview: creates the damage model on first use and shows the state for
	/// unit.state.hp without effects.
	/// </summary>
	internal override void EditorUpdate()
	{
		base.EditorUpdate();

		if (Application.isPlaying)
			return;

		if (damageModel == null)
			InitDamageModels();

		UpdateDamageModel(PropDamageModel.DamageFlags.SkipEffects | PropDamageModel.DamageFlags.Editor);
	}

	bool lastIsVisible = true;

	/// <summary>
	/// True only on the call where visibility goes from false to true. lastIsVisible starts true,
	/// so a building visible from the start never counts; since it records the current value, it
	/// must run every frame to catch each change.
	/// </summary>
	bool IsJustDiscovered()
	{
		bool isJustDiscovered = false;
		if (!lastIsVisible && isVisibleByVisibilitySystem)
			isJustDiscovered = true;

		lastIsVisible = isVisibleByVisibilitySystem;

		return isJustDiscovered;
	}

	internal override void BeforeDestroy()
	{
		base.BeforeDestroy();
	}

	protected bool updateDamageModel;

	// 0 is the state of a flawless building
	protected int buildingState = -1;
	/// <summary>
	/// Maps a 0..1 hit-point fraction to an index counted from intact. With 5 levels the top index
	/// is 4: 0.6 gives ceil(2.4) = 3 and index 1, 1.0 gives index 0, and any fraction above zero
	/// gives at most index 3, so only 0 reaches the ruin. buildingState starting at -1 makes the
	/// first call always apply.
	/// </summary>
	internal virtual void UpdateDamageModel(PropDamageModel.DamageFlags flags)
	{
		int propIntegrityIndex = buildingStateCount - 1;
		int newPropIntegrityIndex;
		if (Application.isPlaying)
		{
			int lastSeenHPInt = Mathf.CeilToInt(propIntegrityIndex * unit.serverUnit.serverModel.lastSeenHP);
			newPropIntegrityIndex = propIntegrityIndex - Mathf.Clamp(lastSeenHPInt, 0, propIntegrityIndex);
		}
		else
		{
			int hpInt = Mathf.CeilToInt(propIntegrityIndex * unit.state.hp);
			newPropIntegrityIndex = propIntegrityIndex - Mathf.Clamp(hpInt, 0, propIntegrityIndex);
		}

		if (buildingState == newPropIntegrityIndex)
			return;
		buildingState = newPropIntegrityIndex;

		bool needsContinuedUpdate = damageModel.OnClientDamage((Vec2)transform.position, buildingState, flags);
		bool skipEffects = (flags & PropDamageModel.DamageFlags.SkipEffects) != 0;

		// If we skip effects the update will not be valid as nothing is really happening
		if (!skipEffects)
			updateDamageModel = needsContinuedUpdate;

		// On ruin, intact colliders go off, ruin details are shown, and they only fade in when
		// effects are played.
		bool ruined = buildingState == propIntegrityIndex;

		DisableColliders(ruined);

		if (ruinDetails)
		{
			ruinDetails.SetActive(ruined);
			if (ruined && !skipEffects)
				FadeInRuinDetails();
		}
	}

	void FadeInRuinDetails()
	{
		fadeStartTime = Time.timeSinceLevelLoad;
	}

	/// <summary>
	/// Within fadeDuration after fadeStartTime, sets each renderer's _Color alpha to the elapsed
	/// fraction, keeping the material's RGB: 0.25 s in gives alpha 0.25. Afterwards the last block
	/// set stays.
	/// </summary>
	private void UpdateRuinDetailFade()
	{
		float t = Time.timeSinceLevelLoad;
		if (fadeStartTime <= t && t <= (fadeStartTime + fadeDuration))
		{
			float fade = (t - fadeStartTime) / fadeDuration;
			foreach (MeshRenderer mr in ruinDetailRenderers)
			{
				Color col = mr.sharedMaterial.GetColor("_Color");
				col.a = fade;
				ruinDetailPropertyBlock.SetColor("_Color", col);
				mr.SetPropertyBlock(ruinDetailPropertyBlock);
			}
		}
	}

	/// <summary>
	/// Ruin colliders come on only when ruined and the prototype is a large structure.
	/// </summary>
	protected void DisableColliders(bool ruin)
	{
		for (int i = 0; i < colliders.Count; ++i)
			colliders[i].enabled = !ruin;

		for (int i = 0; i < ruinColliders.Count; ++i)
			ruinColliders[i].enabled = unit.prototype.largeStructure && ruin;
	}

	/// <summary>
	/// position is the 0-based index, one less than the number in the gunner_ name; out-of-range
	/// positions are ignored.
	/// </summary>
	internal override void OnBuildingCrewSetup(int position, Unit crew)
	{
		if (position >= 0 && position < gunners.Count)
		{
			SetupCrew(crew, position);
		}
	}

	void SetupCrew(Unit crew, int gunnerIndex)
	{
	  gunners[gunnerIndex].crew = crew;
	}

	void UpdateWindows()
	{
		for (int i = 0, count = gunners.Count; i < count; ++i)
		{
			if (gunners[i] == null) continue;
			gunners[i].Update();
		}
	}

  internal int GetCrewGunnerIndex(Unit crew)
  {
    for (int i = 0, count = gunners.Count; i < count; ++i)
    {
      // Null gaps left by the gunner numbering are skipped.
      if (gunners[i] != null && gunners[i].crew == crew) return i;
    }
    return -1;
  }

	/// <summary>
	/// Writes snow strength only when it changes and marks the block dirty so ClientUpdate pushes
	/// it.
	/// </summary>
	protected void UpdateSnow()
	{
		if (lastSnowLayerStrength != unit.state.snowLayerStrength)
		{
			properties.SetFloat("_SnowFade", unit.state.snowLayerStrength);
			lastSnowLayerStrength = unit.state.snowLayerStrength;
			needsToUpdateMaterialProperties = true;
		}
	}


	internal List<GunnerPos> gunners = new List<GunnerPos>(); // all transforms under gunner_n

	internal PropDynamics propDynamics = new PropDynamics();

	List<TeamFlag> flags = new List<TeamFlag>();
	protected List<Collider> colliders = new List<Collider>();
	protected List<Collider> ruinColliders = new List<Collider>();

	/// <summary>
	/// Activates the selected flag slot and hides every other. captureState 0 or below picks
	/// neutral; above 0 it picks green for the local team or red in multiplayer, else the owner's
	/// country slot. Cloth height is -5 + |captureState| * 5, so 0.5 gives -2.5 and 1 gives 0.
	/// </summary>
	private void UpdateFlag()
	{
		if (!unit.IsCaptureableInCurrentGameMode() || unit.IsInfantrySupplyDepot())
			return;
		if (unit.isDead)
			return;
		TeamFlag selectedFlag = null;

		if (unit.state.captureState <= 0)
		{
			selectedFlag = flags[0];
		}
		else
		{
			if (Multiplayer.instance.IsMultiplayerGame == true)
			{
				TeamId localTeam = GameLogic.instance.GetLocalPlayer().team;
				if (unit.team == localTeam)
				{
					selectedFlag = flags[1];
				}
				else
				{
					selectedFlag = flags[2];
				}
			}
			else
			{
				Country unitCountry = GameLogic.instance.GetPlayer(unit.state.player).country;
				selectedFlag = flags[1 + (int)(unitCountry)];
			}
		}

		for (int i = 0, count = flags.Count; i < count; ++i)
		{
			if (selectedFlag != flags[i])
			{
				if (flags[i].gameObject)
					flags[i].gameObject.SetActive(false);
			}
			else if (flags[i].gameObject)
			{
				flags[i].gameObject.SetActive(true);
				flags[i].flag.transform.localPosition = new Vector3(0, -5.0f + Mathf.Abs(unit.state.captureState) * 5.0f, 0);
			}
		}
	}

	private void OnDestroy()
	{
		if (buildingDecal != null && DecalManager.Instance)
			DecalManager.Instance.RemoveDecal(buildingDecal);
	}

	Decal2 buildingDecal;
	float oldCaptureState = 0;

	/// <summary>
	/// The first call only creates the decal, neutral and sized at 0.175 of the capture range;
	/// later calls recolour it on captureState changes and blink it until captureState is exactly
	/// 1.
	/// </summary>
	private void UpdateDecal()
	{
		//Indicates the building is capturable by the player and we are in a multiplayer game
		//Indicates we should show the capture range indicator
		//Should become responsibility of minimap not feedback in the future
		if (!Multiplayer.instance.IsMultiplayerGame)
			return;
		if (!unit.IsCaptureableInCurrentGameMode())
			return;
		if (unit.isDead)
			return;

		if (buildingDecal == null)
		{
			float captureRange = DamageSystemPrototype.instance.captureRange * 0.175f; // Re-use Singapore decal size as constant
			buildingDecal = DecalManager.Instance.CreateDecal(MetaGameSingleton<InGameUI>.instance.captureFlagMaterial, captureRange, false, 120.0f);
			buildingDecal.position = (Vec2)unit.ServerPosition;
			buildingDecal.color = UIColorPalettes.NeutralUnitColorFourCMP;
			buildingDecal.FadeTo(DamageSystemPrototype.instance.captureDecalAlpha, 0.1f);
		}
		else
		{
			// oldCaptureState starts at 0, so a building that stays at 0 keeps its creation
			// colour.
			if (oldCaptureState != unit.state.captureState)
			{
				oldCaptureState = unit.state.captureState;
				if (unit.state.captureState >= 0)
				{
					if (GameLogic.instance.IsAlly(GameLogic.instance.localPlayer, unit.state.player))
						buildingDecal.color = UIColorPalettes.OwnUnitColorFourCMP;
					else
						buildingDecal.color = UIColorPalettes.EnemyUnitColorFourCMP;
				}
				else
					buildingDecal.color = UIColorPalettes.NeutralUnitColorFourCMP;
			}

			if (unit.state.captureState != 1)
			{
				// Alpha is (sin(t·π/f) + 1) / 2 times the configured alpha on unscaled time, so it
				// blinks while paused; with f = 1 and alpha 0.5 it cycles 0 to 0.5 every 2
				// seconds.
				float alphaSin = (Mathf.Sin(Time.unscaledTime * 3.1415926f / DamageSystemPrototype.instance.captureDecalBlinkFrequency) + 1.0f) * 0.5f * DamageSystemPrototype.instance.captureDecalAlpha;
				buildingDecal.FadeTo(alphaSin, 0.1f);
			}
			else
			{
				buildingDecal.FadeTo(DamageSystemPrototype.instance.captureDecalAlpha, 0.1f);
			}
		}
	}

	internal void ToggleDetails()
	{
		Transform detailsparent = transform.Find("Details");
		if (!detailsparent)
			return;
		detailsparent.gameObject.SetActive(!detailsparent.gameObject.activeSelf);
	}
}
