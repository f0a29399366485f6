/*
 * Draws every minimap unit icon as quads in one UI mesh that is rebuilt every frame. On enable in
 * play mode, the icon textures are packed into one atlas sprite, and the returned UV rects, in the
 * same order as the icons array, select each icon. GenerateMesh filters GameLogic's active client
 * units and picks an atlas rect, color, rotation and scale for each. It appends their quads
 * through AddIcon and AddQuad, then adds markers for the AI teammate's active team requests.
 * Outside play mode the image uses the base Image mesh with no sprite and a clear color.
 */
using UnityEngine;
using UnityEngine.UI;

public class MinimapUnitsImage : Image
{
	// All of the icons will be packed into 1 image and then this image
	// will be applied as a sprite to the units' icons.
	public Texture2D[] icons;
	/// <summary>
	/// Filled by PackTextures in OnEnable, where entry i is the UV rect of icons[i]. The hard-coded
	/// indices below therefore depend on the order in which the icons are assigned.
	/// </summary>
	Rect[] iconAtlasUVs;
	/// <summary>
	/// Base icon size in minimap pixels, before it is divided by minimapScale.
	/// </summary>
	readonly Vector2 iconSize = new Vector2(16f, 16f);

	private static Profiler.Section profileGenerateMesh = new Profiler.Section("MinimapUnitsImage.GenerateMesh", Profiler.Frame.Client);
	private static Profiler.Section profileVertexHelperClear = new Profiler.Section("MinimapUnitsImage.GenerateMesh/VertexHelperClear", Profiler.Frame.Client);

	protected override void OnEnable()
	{
		base.OnEnable();

		if (Application.isPlaying)
		{
			// PackTextures grows this 1x1 texture to hold every icon with 4 pixels of padding and
			// at most 2048 pixels per side, then makes it non-readable.
			Texture2D atlas = new Texture2D(1, 1);
			iconAtlasUVs = atlas.PackTextures(icons, 4, 2048, true);

			Sprite iconAtlas = Sprite.Create(atlas, new Rect(0, 0, atlas.width, atlas.height), new Vector2(0.5f, 0.5f));

			sprite = iconAtlas;
		}
		else
		{
			sprite = null;
			color = Color.clear;
		}
	}

	void Update()
	{
		// Marks the geometry dirty each frame, so Unity UI calls OnPopulateMesh again and the
		// icons follow moving units.
		SetVerticesDirty();
	}

	protected override void OnPopulateMesh(VertexHelper toFill)
	{
		// Builds unit geometry only while playing and once GameLogic exists; otherwise the default
		// Image quad is used.
		if (Application.isPlaying && MonoBehaviourSingleton<GameLogic>.instance)
		{
			profileGenerateMesh.Begin();
			GenerateMesh(toFill);
			profileGenerateMesh.End();
		}
		else
		{
			base.OnPopulateMesh(toFill);
		}
	}

	/**
	 * Adds quads for all units in the minimap.
	 */
	void GenerateMesh(VertexHelper vh)
	{
		profileVertexHelperClear.Begin();
		vh.Clear();
		profileVertexHelperClear.End();

		bool spyPlaneRevealsCaptureZones = false;

		// create quads for all zeppelins and units (skip units that are not visible)
		// zeppelins and highlighted units are only drawn in the last pass, so they end up on top
		for(int pass = 0; pass < 2; pass++)
		{
			for(int i = 0, count = MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits.Count; i < count; ++i)
			{
				Unit unit = MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits[i];

				// For example, a highlighted infantry unit is skipped in pass 0 and added in pass
				// 1, after every plain unit.
				if((pass == 1) != (unit.IsZeppelin() || unit.IsOutlineHighlighted))
				{
					// zeppelins and highlighted units wait for the last pass, other units only use the first
					continue;
				}

				// Dead units, bridges, obstacles, destroyable objects, dummies and smoke never get
				// an icon. Units hidden by the visibility system are skipped too, except
				// captureables.
				if(unit.isDead ||
					(!unit.feedback.isVisibleByVisibilitySystem 
					&& unit.prototype.subtype != Subtype.Captureable // in TC we need to show the captureables all the time
					&& !spyPlaneRevealsCaptureZones)
					|| unit.IsBridgeOrObstacle() 
					|| unit.IsDestroyableObject() 
					|| unit.prototype.type == UnitType.Dummy || unit.prototype.type == UnitType.Smoke)
				{
					continue;
				}

				// Units bound to another unit are drawn only when that owner is a trench.
				Unit boundUnit = unit.ownerUnit;
				if (boundUnit != null && boundUnit.prototype.type != UnitType.Trench)
					continue;

				// skip naval aircraft unless it's the squad leader
				if (unit.IsNavalAircraft() && !unit.IsNavalAircraftSquadLeader())
					continue;

				Unit.UnitAlignment unitAlignment = unit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);

				// Suffering enemy units and neutral buildings that are not captureable get no
				// icon.
				if ((unitAlignment == Unit.UnitAlignment.Enemy && unit.state.isSuffering) 
					|| (unitAlignment == Unit.UnitAlignment.Neutral && unit.IsBuilding() && unit.prototype.subtype != Subtype.Captureable))
				{
					continue;
				}

				if (unit.IsCaptureable())
				{
					if (!unit.IsOperationalInCurrentGameMode())
						continue;

					// custom color calculation as the captureables are of neutral alignment unless they have been captured
					if (unit.state.captureState == 1)
					{
						if (MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().team == unit.team)
							unitAlignment = Unit.UnitAlignment.Own;
						else
							unitAlignment = Unit.UnitAlignment.Enemy;
					}
					else
						unitAlignment = Unit.UnitAlignment.Neutral;
				}

				// Highlighted units keep the four-color alignment color, unless the Coop flag
				// makes them white. The four-color palette also applies in Four mode, to
				// captureables and to classic zeppelins. Otherwise the nine-color palette colors
				// by owning player, with a shared neutral color.
				Color32 iconColor = UIColorPalettes.GetUnitColorFourCMP(unitAlignment);
				if (unit.IsOutlineHighlighted)
				{
					if (unit.state.outlineHighlightState.HasFlag(UnitState.OutlineHighlightState.Coop))
						iconColor = Color.white;
				}
				else if (MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode == UIColorPalettes.ColorMode.Four
					|| unit.prototype.subtype == Subtype.Captureable || unit.prototype.type == UnitType.ClassicZeppelin)
				{
					iconColor = UIColorPalettes.GetUnitColorFourCMP(unitAlignment);
				}
				else
				{
					iconColor = unitAlignment == Unit.UnitAlignment.Neutral ? UIColorPalettes.GetNeutralColorNineCMP() : UIColorPalettes.GetUnitColorNineCMP(unit.state.player);
				}

				// if it's a zeppelin
				if (unit.IsZeppelin() && unit.state.unitGroup && unit.state.unitGroup.reinforcement != ReinforcementType.None)
				{
					ZeppelinFeedback feedback = unit.feedback as ZeppelinFeedback;

					// Pulses while the group's captureTimer is positive: always for enemy
					// zeppelins, and for others only when pulseOwnZeppelins is set.
					bool shouldPulse = ((unitAlignment == Unit.UnitAlignment.Enemy || FeedbackPrototype.instance.ui.pulseOwnZeppelins) && unit.state.unitGroup.captureTimer > 0);

					float mod = 1.0f;
					if (shouldPulse)
					{
						float freq = FeedbackPrototype.instance.ui.zeppelinPulseFrequency;
						float ampl = FeedbackPrototype.instance.ui.zeppelinPulseAmplitude;
						// The factor oscillates around 1. For example, amplitude 0.2 gives a range
						// of 0.8 to 1.2, driven by unscaled time, so time scaling does not affect
						// it.
						mod += Mathf.Sin(Time.unscaledTime * freq) * ampl;
					}

					// Reinforcement zeppelins get two stacked quads: entry 6 tinted with the
					// feedback color, then entry 7 tinted with the alignment color. Each pulses
					// only when its own flag is set.
					AddIcon(vh, unit, iconAtlasUVs[6], feedback.GetColor(), FeedbackPrototype.instance.ui.pulseZeppelinIcon ? mod : 1.0f);
					AddIcon(vh, unit, iconAtlasUVs[7], iconColor, FeedbackPrototype.instance.ui.pulseZeppelinBracket ? mod : 1.0f);
				}
				else
				{
					Rect iconRect = GetUnitIconUVRect(unit);
					AddIcon(vh, unit, iconRect, iconColor);
				}
			}
		}

		// Added after both unit passes, so these markers come last in the mesh. Only pending or
		// executing requests get one, in white at 1.2 times normal size.
		if(MonoBehaviourSingleton<GameLogic>.instance.PlayerSkirmishAI != null)
		{
			// add quads for team standard requests
			foreach(var teamRequest in MonoBehaviourSingleton<GameLogic>.instance.PlayerSkirmishAI.currentTeamRequests)
			{
				if(teamRequest.CurrentState == SkirmishTeamRequest.State.ExecutingCommand
					|| teamRequest.CurrentState == SkirmishTeamRequest.State.PendingNextCommandExecution)
				{
					switch(teamRequest.type)
					{
						case TeamRequestType.Minor:
							AddIcon(vh, MonoBehaviourSingleton<MiniMap>.instance.WorldToMiniMap(teamRequest.TargetPosition), iconAtlasUVs[8], Color.white, 1.2f);
							break;
						case TeamRequestType.Major:
							AddIcon(vh, MonoBehaviourSingleton<MiniMap>.instance.WorldToMiniMap(teamRequest.TargetPosition), iconAtlasUVs[9], Color.white, 1.2f);
							break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Size example: minimapScale 2 and scale 1.2 turn the 16x16 base into 16 * 0.5 * 1.2 = 9.6
	/// pixels per side. Naval aircraft are placed at their squad position rather than their server
	/// position.
	/// </summary>
	void AddIcon(VertexHelper vh, Unit unit, Rect uvRect, Color32 iconColor, float scale = 1)
	{
		// calculate our pixel size
		Vector2 pixelSize = iconSize * (1f / MonoBehaviourSingleton<MiniMap>.instance.minimapScale) * scale;

		// icon center in pixels in our minimap coordinate system
		Vector2 iconCenter = MonoBehaviourSingleton<MiniMap>.instance.WorldToMiniMap(unit.IsNavalAircraft() ? unit.GetNavalAircraftSquadPosition() : unit.ServerPosition);

		float rotationDegrees = GetIconRotationDegrees(unit);
		AddQuad(vh, iconCenter, pixelSize, rotationDegrees, iconColor, uvRect.min, uvRect.max);
	}

	/// <summary>
	/// Overload for markers that have no unit; the quad is counter-rotated by the current map
	/// angle.
	/// </summary>
	void AddIcon(VertexHelper vh, Vector2 iconCenter, Rect uvRect, Color32 iconColor, float scale = 1)
	{
		// calculate our pixel size
		Vector2 pixelSize = iconSize * (1f / MonoBehaviourSingleton<MiniMap>.instance.minimapScale) * scale;

		float rotationDegrees = -MonoBehaviourSingleton<MiniMap>.instance.currentMapAngle.degrees;
		AddQuad(vh, iconCenter, pixelSize, rotationDegrees, iconColor, uvRect.min, uvRect.max);
	}

	/// <summary>
	/// Aircraft pick their entry by aircraftType, and infantry switch entries while outline
	/// highlighted. The default case checks watercraft type first, then factories, then
	/// captureables, which share the destructible entry, and finally highlight.
	/// </summary>
	Rect GetUnitIconUVRect(Unit unit)
	{
		switch (unit.GetUnitType())
		{
			case UnitType.Aircraft:
				if (unit.serverUnit.aircraftType == AircraftType.EXTERNAL_AIR_SUPPORT_COUNT)
					return iconAtlasUVs[15];
				else if(unit.serverUnit.aircraftType == AircraftType.NavalBomber)
					return iconAtlasUVs[16];
				else if(unit.serverUnit.aircraftType == AircraftType.NavalTorpedoBomber)
					return iconAtlasUVs[17];
				else
					return iconAtlasUVs[0];
			case UnitType.Destructible:
				return iconAtlasUVs[1];
			case UnitType.Infantry:
				return !unit.IsOutlineHighlighted ? iconAtlasUVs[2] : iconAtlasUVs[10];
			case UnitType.Mine:
				return iconAtlasUVs[3];
			case UnitType.ClassicZeppelin:
				return iconAtlasUVs[7];
			default:
			{
				if (unit.prototype.watercraftType == WatercraftType.Destroyer)
					return iconAtlasUVs[12];
				else if(unit.prototype.watercraftType == WatercraftType.Cruiser)
					return iconAtlasUVs[13];
				else if(unit.prototype.watercraftType == WatercraftType.AircraftCarrier)
					return iconAtlasUVs[14];
				else if (unit.prototype.factoryType != FactoryType.Off)
					return iconAtlasUVs[4];
				else if (unit.prototype.subtype == Subtype.Captureable)
					return iconAtlasUVs[1];
				else
					return unit.IsOutlineHighlighted ? iconAtlasUVs[11] : iconAtlasUVs[5];
			}
		}
	}

	/// <summary>
	/// Aircraft and watercraft follow their negated world yaw, and destructibles and capture points
	/// counter the map angle. Every other icon returns 0, which sends AddQuad down its axis-aligned
	/// path.
	/// </summary>
	float GetIconRotationDegrees(Unit unit)
	{
		// only rotate some icons
		if (unit.prototype.type == UnitType.Aircraft || unit.prototype.watercraftType != WatercraftType.Off)
			return -unit.transform.rotation.eulerAngles.y;
		else if (unit.prototype.type == UnitType.Destructible || unit.IsCaptureable())
			return -MonoBehaviourSingleton<MiniMap>.instance.currentMapAngle.degrees; // explicit icon rotation for destructibles and cps
		else
			return 0;
	}

	/// <summary>
	/// Appends one quad rotated around center, with indices offset by the current vertex count so
	/// many quads share one VertexHelper. Zero degrees goes straight to the cheaper overload.
	/// </summary>
	internal static void AddQuad(VertexHelper vh, Vector2 center, Vector2 size, float degrees, Color32 color, Vector2 uvMin, Vector2 uvMax)
	{
		if (degrees == 0)
		{
			AddQuad(vh, center, size, color, uvMin, uvMax);
			return;
		}

		int startIndex = vh.currentVertCount;
		float rotationRadians = degrees * Mathf.Deg2Rad;
		float sine = Mathf.Sin(rotationRadians);
		float cosine = Mathf.Cos(rotationRadians);

		Vector2 halfSize = size * 0.5f;
		// At 0 degrees, rotVecX is (0, half height) and rotVecY is (half width, 0), so the corners
		// come out as min, (min.x, max.y), max and (max.x, min.y), matching the other overload.
		// The component-wise Scale stays a true rotation when width equals height, as with the
		// square icon size.
		Vector2 rotVecX = new Vector2(-sine, cosine);
		Vector2 rotVecY = new Vector2(cosine, sine);
		rotVecX.Scale(halfSize);
		rotVecY.Scale(halfSize);

		// vertex positions
		vh.AddVert(center - rotVecY - rotVecX, color, new Vector2(uvMin.x, uvMin.y));
		vh.AddVert(center - rotVecY + rotVecX, color, new Vector2(uvMin.x, uvMax.y));
		vh.AddVert(center + rotVecY + rotVecX, color, new Vector2(uvMax.x, uvMax.y));
		vh.AddVert(center + rotVecY - rotVecX, color, new Vector2(uvMax.x, uvMin.y));

		// triangle indices
		vh.AddTriangle(startIndex, startIndex + 1, startIndex + 2);
		vh.AddTriangle(startIndex + 2, startIndex + 3, startIndex);
	}

	/// <summary>
	/// Corners go bottom-left, top-left, top-right, bottom-right, each paired with the matching
	/// corner of the UV rect. For example, center (10,10) and size (8,8) give corners from (6,6) to
	/// (14,14).
	/// </summary>
	internal static void AddQuad(VertexHelper vh, Vector2 center, Vector2 size, Color32 color, Vector2 uvMin, Vector2 uvMax)
	{
		int startIndex = vh.currentVertCount;
		Vector2 halfSize = size * 0.5f;
		Vector2 min = center - halfSize;
		Vector2 max = center + halfSize;

		// vertex positions
		vh.AddVert(new Vector3(min.x, min.y, 0), color, new Vector2(uvMin.x, uvMin.y));
		vh.AddVert(new Vector3(min.x, max.y, 0), color, new Vector2(uvMin.x, uvMax.y));
		vh.AddVert(new Vector3(max.x, max.y, 0), color, new Vector2(uvMax.x, uvMax.y));
		vh.AddVert(new Vector3(max.x, min.y, 0), color, new Vector2(uvMax.x, uvMin.y));

		// triangle indices
		vh.AddTriangle(startIndex, startIndex + 1, startIndex + 2);
		vh.AddTriangle(startIndex + 2, startIndex + 3, startIndex);
	}
}
