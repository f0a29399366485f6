/*
 * Draws floating status overlays for visible units as one UI mesh: health, protection and busy
 * bars, warning icons, control group numbers and countdowns. When enabled, it packs every
 * component's icons into a single texture atlas, uses that atlas as this Image's sprite and
 * records offsets into the atlas UV array. Update marks the vertices dirty every frame, so
 * OnPopulateMesh runs GenerateMesh, which filters the game's active client units and calls
 * AddHealthBar for each one that passes. AddHealthBar decides for each component whether to draw
 * it, then sets position, size, colour and atlas UVs through GetUVRect and GetBarColor and emits a
 * quad. The components array must follow the order of HealthBarComponent.Type, because array
 * indices are cast to that enum and used for atlas lookups.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

public class HealthBarManagerImage : UnityEngine.UI.Image {
	/// <summary>
	/// One drawable layer of the overlay. Its icons go into the shared atlas in array order, offset
	/// moves it from the unit's anchor point, and size is its base quad size before any scaling.
	/// </summary>
	[Serializable]
	public class HealthBarComponent {
		public Texture2D[] icons;
		public Vector2 offset;
		public Vector2 size;

		/// <summary>
		/// Each value is the index of its entry in the components array. GetUVRect's atlas
		/// arithmetic also depends on these exact numbers.
		/// </summary>
		public enum Type {
			Malfunction = 0,
			Suffer = 1,
			Cover = 2,
			NoAmmo = 3,
			NoFuel = 4,
			NoCargo = 5,
			Sink = 6,
			BarBackground = 7,
			Bar = 8,
			ShieldBar = 9,
			ProtectionBarBackground = 10,
			ProtectionBar = 11,
			GroupNumberBackground = 12,
			GroupNumber = 13,
			CountdownBackground = 14,
			CountDown = 15,
			BusyBackground = 16,
			BusyBar = 17,
			NavalFighter = 18,
			NavalBomber = 19,
			NavalTorpedoBomber = 20,
		}
	}

	public Vector2 infantryHealthBarOffset;
	public Vector2 infantryHealthBarScale;
	public Vector2 infantryGroupNumberOffset;

	public Vector2 vehicleHealthBarOffset;
	public Vector2 vehicleHealthBarScale;

	/// <summary>
	/// Colour for the bar backgrounds. Its alpha is always overwritten by the fade value computed
	/// in AddHealthBar.
	/// </summary>
	public Color32 barBackgroundColor = Color.grey;

	public HealthBarComponent[] components;

	/// <summary>
	/// UV rectangles returned by PackTextures, in the same order the icons were added: component by
	/// component, then icon by icon.
	/// </summary>
	Rect[] iconAtlasUVs;
	/// <summary>
	/// Set to the GroupNumber icon count minus one. Components after GroupNumber add it to their
	/// index because GroupNumber uses more than one atlas slot.
	/// </summary>
	int offsetToCountDownIcon;
	/// <summary>
	/// Extra atlas slots taken by both GroupNumber and CountDown, which is added to the indices of
	/// the components that come after them.
	/// </summary>
	int offsetToBusy;

	protected override void OnEnable() {
		base.OnEnable();

		// In edit mode no atlas is built: the sprite is cleared and the colour made transparent,
		// so the base Image draws nothing visible.
		if (Application.isPlaying) {
			// Example: with 10 group-number icons, the offset is 9, so CountdownBackground (14)
			// looks up atlas slot 23, the first slot after GroupNumber's slots 13 to 22.
			var countDownIconCount = components[(int)HealthBarComponent.Type.GroupNumber].icons.Length - 1;
			offsetToCountDownIcon = countDownIconCount;
			var busyIconCount = components[(int)HealthBarComponent.Type.CountDown].icons.Length - 1;
			offsetToBusy = offsetToCountDownIcon + busyIconCount;

			var atlas = new Texture2D(1, 1);
			var icons = new List<Texture2D>();
			for (int i = 0; i < components.Length; i++) {
				icons.AddRange(components[i].icons);
			}
			// Padding 0 and a maximum atlas size of 2048. Passing true makes the packed texture no
			// longer readable from the CPU.
			iconAtlasUVs = atlas.PackTextures(icons.ToArray(), 0, 2048, true);
			// The sprite covers the whole atlas with a centred pivot. Each quad picks its own
			// region through the UV rectangles.
			var atlasSprite = Sprite.Create(atlas, new Rect(0, 0, atlas.width, atlas.height), 0.5f * Vector2.one);

			this.sprite = atlasSprite;
		}
		else {
			this.sprite = null;
			this.color = Color.clear;
		}
	}

	/// <summary>
	/// Forces a mesh rebuild every frame, because bar lengths, blinking and fades change with time
	/// even when nothing else changes.
	/// </summary>
	void Update() {
		SetVerticesDirty();
	}

	/// <summary>
	/// The custom mesh needs both play mode and a live GameLogic. Otherwise the standard Image mesh
	/// is used.
	/// </summary>
	protected override void OnPopulateMesh(VertexHelper toFill) {
		if (Application.isPlaying && MonoBehaviourSingleton<GameLogic>.instance) {
			profileGenerateMesh.Begin();
			GenerateMesh(toFill);
			profileGenerateMesh.End();
		}
		else {
			base.OnPopulateMesh(toFill);
		}
	}

	static Profiler.Section profileGenerateMesh = new Profiler.Section("HealthBarManagerImage.GenerateMesh", Profiler.Frame.Client);
	static Profiler.Section profileVertexHelperClear = new Profiler.Section("HealthBarManagerImage.GenerateMesh/VertexHelperClear", Profiler.Frame.Client);

	/// <summary>
	/// Rebuilds the whole overlay from scratch each call. Every bar and icon for every unit becomes
	/// quads in this one VertexHelper.
	/// </summary>
	void GenerateMesh(VertexHelper vh) {
		profileVertexHelperClear.Begin();
		vh.Clear();
		profileVertexHelperClear.End();

		// Because this is false, a unit must be seen by both the camera and the visibility system
		// to get a bar.
		bool ignoreVisibility = false;

		for (int i = 0, count = MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits.Count; i < count; i++) {
			var unit = MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits[i];
			if (!unit.feedback.isVisibleByCamera || !(unit.feedback.isVisibleByVisibilitySystem || ignoreVisibility))
				continue;
			if (unit.isDead)
				continue;
			if (unit.prototype.type == UnitType.Dummy)
				continue;
			// Despite the name, this is the inclusion test: only bridges under repair, targetable
			// units, satchel charges and warship modules reach AddHealthBar.
			bool isNeutralBuildingOrResource =
				(		(unit.IsBridge() && unit.IsUnderRepairs()) 
						|| unit.IsTargetable()
						|| unit.prototype.type == UnitType.SatchelCharge
						|| unit.IsWarshipModule()
				);

			if (!isNeutralBuildingOrResource)
				continue;

			AddHealthBar(vh, unit);
		}
	}

	void AddHealthBar(VertexHelper vh, Unit unit) {
		var time = Time.unscaledTime;
		var unitAlignment = unit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
		// True for 2.5 seconds after the unit was last damaged. It drives the fade-out of bars
		// that would otherwise be hidden.
		bool showProtectionBar = time < unit.lastDamagedTime + 2.5f;

		// Hovering a non-own unit, selecting it, or hovering or selecting its non-targetable owner
		// forces the bars on, and so does a bridge under repair.
		bool alwaysShowHealthBar = (unit.isHighlighted && unitAlignment != Unit.UnitAlignment.Own) || unit.isSelected ||
									unit.HasNonTargetableOwner() && (unit.ownerUnit.isHighlighted || unit.ownerUnit.isSelected) ||
									(unit.IsBridge() && unit.IsUnderRepairs());

		bool becameVisible = showProtectionBar && !unit.state.isSuffering && unit.feedback.isVisibleByVisibilitySystem;
		// A 3-second window after recievedTime. During it the bars show and blink even if the
		// other conditions hide them.
		bool wasRecentlyVisible = time < unit.recievedTime + 3f;

		// Owned units and warship modules lose their status icons and are treated differently in
		// the bar rules below.
		bool isNearEntrenchment = unit.HasOwner() || unit.IsWarshipModule();

		// Every path is gated by the health-bar setting. Allied units, naval aircraft and
		// destroyable objects qualify on their own, and the Alt key qualifies any unit that is not
		// a warship module.
		bool shouldShowHealthBar = (alwaysShowHealthBar ||
									(unitAlignment == Unit.UnitAlignment.Allied && !isNearEntrenchment) ||
									(unit.IsNavalAircraft() || MonoBehaviourSingleton<GameInput>.instance.altKeyPressed && !unit.IsWarshipModule() ||
									becameVisible || unit.IsDestroyableObject())) && GameplaySettings.healthBarsEnabled;

		bool shouldShowProtectionBar = (alwaysShowHealthBar ||
										(unitAlignment == Unit.UnitAlignment.Allied) && !isNearEntrenchment ||
										MonoBehaviourSingleton<GameInput>.instance.altKeyPressed ||
										unit.IsDestroyableObject()) && GameplaySettings.healthBarsEnabled;

		// Status icons, such as malfunction, ammo, fuel and group number, depend on this and on
		// the icon setting, not on the health-bar setting.
		bool shouldShowUnitIcon = !isNearEntrenchment && GameplaySettings.unitStatusIconsEnabled;

		Vector2 center = GetHealthBarPosition(unit);
		for (int i = 0, count = components.Length; i < count; i++) {
			var component = components[i];

			bool showIcon = false;
			// The loop index doubles as the component type, so this decides visibility per layer.
			// Any index beyond the enum leaves showIcon false.
			switch ((HealthBarComponent.Type)i) {
				case HealthBarComponent.Type.Malfunction: //HB_damage
					showIcon = shouldShowUnitIcon && (unit.state.engineDamaged || unit.state.trackDamaged || unit.state.gunDamaged);
					break;
				case HealthBarComponent.Type.Suffer: //HB_suffer
					showIcon = shouldShowUnitIcon && unit.state.isSuffering && unitAlignment != Unit.UnitAlignment.Enemy;
					break;
				case HealthBarComponent.Type.Cover: //HB_stealt
					showIcon = shouldShowUnitIcon && unit.IsInStealth() && unit.prototype.type != UnitType.Mine;
					break;
				case HealthBarComponent.Type.NoAmmo: //HB_lamo
					// Shown only when the unit carries no ammo supply and at least one weapon type
					// it has is at or below lowAmmoIndicator times its prototype capacity.
					showIcon = shouldShowUnitIcon &&
								(unit.state.resources.supply.ammo == 0 &&
								(unit.prototype.ammoAP > 0 && unit.state.resources.GetAmmoCount(AmmoType.AP) <= unit.prototype.ammoAP * GameParams.UnitParams.lowAmmoIndicator ||
								unit.prototype.ammoHE > 0 && unit.state.resources.GetAmmoCount(AmmoType.HE) <= unit.prototype.ammoHE * GameParams.UnitParams.lowAmmoIndicator ||
								unit.prototype.ammoFlame > 0 && unit.state.resources.GetAmmoCount(AmmoType.Flame) <= unit.prototype.ammoFlame * GameParams.UnitParams.lowAmmoIndicator ||
								unit.AmmoBullet > 0 && unit.state.resources.GetAmmoCount(AmmoType.Bullet) <= unit.AmmoBullet * GameParams.UnitParams.lowAmmoIndicator));
					break;
				case HealthBarComponent.Type.NoFuel: //HB_lfuel
					// Needs low fuel in both the tank and the carried supply, and only while the
					// unit is not sinking.
					showIcon = shouldShowUnitIcon &&
								unit.prototype.fuel > 0 &&
								unit.state.resources.fuel <= GameParams.UnitParams.lowFuelIndicator &&
								unit.state.resources.supply.fuel <= GameParams.UnitParams.lowFuelIndicator &&
								SinkStateHelper.IsNormal(unit.state.sinkState);
					break;
				case HealthBarComponent.Type.NoCargo: //HB_lsupplys
					// Only for repair, supply and medical trucks, when any cargo type they carry
					// is at or below lowCargoIndicator.
					showIcon = shouldShowUnitIcon && (
						unit.prototype.subtype == Subtype.Repair ||
						unit.prototype.subtype == Subtype.Supply ||
						unit.prototype.subtype == Subtype.MedicalTruck) &&
						(unit.prototype.supply.ammo > 0 && unit.state.resources.supply.ammo <= GameParams.UnitParams.lowCargoIndicator ||
						unit.prototype.supply.fuel > 0 && unit.state.resources.supply.fuel <= GameParams.UnitParams.lowCargoIndicator ||
						unit.prototype.supply.parts > 0 && unit.state.resources.supply.parts <= GameParams.UnitParams.lowCargoIndicator ||
						unit.prototype.supply.medicine > 0 && unit.state.resources.supply.medicine <= GameParams.UnitParams.lowCargoIndicator);
					break;
				case HealthBarComponent.Type.Sink: //HB_sink
					showIcon = shouldShowUnitIcon && !SinkStateHelper.IsNormal(unit.state.sinkState);
					break;
				case HealthBarComponent.Type.BarBackground: //HB_blackbar
				case HealthBarComponent.Type.Bar: //HB_blueprogress
					showIcon = shouldShowHealthBar || wasRecentlyVisible;
					break;
				case HealthBarComponent.Type.ShieldBar: // TEMP hp bar icon
					// Only units with hp above 1 have any shield to draw.
					showIcon = (shouldShowHealthBar || wasRecentlyVisible) && unit.state.hp > 1;
					break;
				case HealthBarComponent.Type.ProtectionBarBackground: //HB_blackbar2
				case HealthBarComponent.Type.ProtectionBar: //HB_greenprogress
					showIcon = (shouldShowHealthBar || wasRecentlyVisible) && unit.IsFortified();
					break;
				case HealthBarComponent.Type.GroupNumberBackground: //HB_numberbg
				case HealthBarComponent.Type.GroupNumber: //HB_blueinfo
					// A valid control group, and the unit or its group must be hovered, selected,
					// revealed with Alt, or share the target unit's group.
					showIcon = shouldShowUnitIcon
						&& unit.state.controlGroupID != ControlGroupID.None && unit.state.controlGroupID != ControlGroupID.Invalid && !unit.IsAbandoned()
						&& (unit.isHighlighted || unit.isSelected || MonoBehaviourSingleton<GameInput>.instance.altKeyPressed || (MonoBehaviourSingleton<GameInput>.instance.targetUnit && MonoBehaviourSingleton<GameInput>.instance.targetUnit.state.controlGroupID == unit.state.controlGroupID));
					break;
				case HealthBarComponent.Type.CountdownBackground:
				case HealthBarComponent.Type.CountDown: //HB_blueinfo
					// Both countdown layers appear only on live satchel charges.
					showIcon = unit.GetUnitType() == UnitType.SatchelCharge && !unit.state.isDead;
					break;
				case HealthBarComponent.Type.BusyBackground: //HB_blackbar
				case HealthBarComponent.Type.BusyBar: //HB_blueprogress
					// Busy bars on airborne aircraft need shouldShowHealthBar, and on naval
					// aircraft they need Alt.
					showIcon = unit.state.isBusy && ((shouldShowHealthBar || !unit.IsAirborneAircraft()) && (!unit.IsNavalAircraft() || MonoBehaviourSingleton<GameInput>.instance.altKeyPressed));
					break;
				case HealthBarComponent.Type.NavalFighter: // HB_NavalFighter
					showIcon = unit.prototype.type == UnitType.Aircraft && unit.serverUnit.aircraftType == AircraftType.EXTERNAL_AIR_SUPPORT_COUNT && MonoBehaviourSingleton<GameInput>.instance.altKeyPressed;
					break;

				case HealthBarComponent.Type.NavalBomber: // HB_NavalBomber
					showIcon = unit.prototype.type == UnitType.Aircraft && unit.serverUnit.aircraftType == AircraftType.NavalBomber && MonoBehaviourSingleton<GameInput>.instance.altKeyPressed;
					break;
				case HealthBarComponent.Type.NavalTorpedoBomber: // HB_NavalTorpedoBomber
					showIcon = unit.prototype.type == UnitType.Aircraft && unit.serverUnit.aircraftType == AircraftType.NavalTorpedoBomber && MonoBehaviourSingleton<GameInput>.instance.altKeyPressed;
					break;
			}
			if (!showIcon)
				continue;

			// Each layer is placed relative to the unit's screen anchor. Later cases may change
			// pos, size and colour before the quad is added.
			Vector2 pos = center + component.offset;
			Vector2 size = component.size;
			Color color = Color.white;
			// Resolved before the per-type tweaks. It returns an empty Rect only for a group
			// number without a valid group.
			Rect uv = GetUVRect(unit, i);

			float showProtectionBarTransparency = 1;
			// While recently received, alpha is 1 - ((cos(2πt)+1)/2)^2, which blinks once per
			// second: t = 0 gives 0, and t = 0.5 gives 1.
			if (wasRecentlyVisible && !shouldShowHealthBar) {
				float timeAfterRecieved = time - unit.recievedTime;
				showProtectionBarTransparency = 1 - Utils.Sqr((Mathf.Cos(timeAfterRecieved * 2 * Mathf.PI) + 1) * 0.5f);
			}
			else if (showProtectionBar && !shouldShowProtectionBar) {
				// After damage the bar stays fully opaque for 0.5 s and then fades linearly to 0
				// at 2.5 s. For example, 1.5 s after the hit, alpha is 0.5.
				float timeAfterDamaged = time - unit.lastDamagedTime - 0.5f;
				showProtectionBarTransparency = 1 - Mathf.Clamp01(timeAfterDamaged / 2f);
			}

			switch ((HealthBarComponent.Type)i) {
				case HealthBarComponent.Type.Malfunction:
					float alpha1 = 1;
					if (unit.state.isCriticalDamaged)
						color = Color.red;
					else
						color = Color.white;

					// While a repair kit is in use, alpha follows |cos(2π·elapsed)|, pulsing twice
					// per second.
					if (unit.state.repairKitUsingCountdown > 0) {
						float elapsed = SkillSystemPrototype.instance.skillParams.repairKitUseDuration - unit.state.repairKitUsingCountdown;
						alpha1 = Mathf.Abs(Mathf.Cos(Utils.Pi2 * elapsed));
					}
					color.a = alpha1;
					break;
				case HealthBarComponent.Type.Suffer:
					break;
				case HealthBarComponent.Type.Cover:
					break;
				case HealthBarComponent.Type.NoAmmo: //HB_lamo					
					// A low but non-empty type blinks with a period of 1 s, with alpha going from
					// 0 to 1. If any type is fully empty, the icon stays solid.
					if (!(unit.prototype.ammoAP > 0 && unit.state.resources.GetAmmoCount(AmmoType.AP) == 0 ||
						unit.prototype.ammoHE > 0 && unit.state.resources.GetAmmoCount(AmmoType.HE) == 0 ||
						unit.prototype.ammoFlame > 0 && unit.state.resources.GetAmmoCount(AmmoType.Flame) == 0 ||
						unit.AmmoBullet > 0 && unit.state.resources.GetAmmoCount(AmmoType.Bullet) == 0))
						color.a = (Mathf.Sin(Time.unscaledTime * Mathf.PI / 0.5f) + 1) * 0.5f;
					break;
				case HealthBarComponent.Type.NoFuel: //HB_lfuel
					// Only a fully empty tank and supply, within Mathf.Epsilon, leave the fuel
					// icon solid. Otherwise it blinks.
					if (!(unit.prototype.fuel > 0 && unit.state.resources.fuel <= Mathf.Epsilon && unit.state.resources.supply.fuel <= Mathf.Epsilon))
						color.a = (Mathf.Sin(Time.unscaledTime * Mathf.PI / 0.5f) + 1) * 0.5f;
					break;
				case HealthBarComponent.Type.NoCargo: //HB_lsupplys
					// Cargo counts as empty when the stored fraction times the prototype capacity
					// rounds to 0. For example, 0.004 × 100 rounds to 0 and gives a solid icon.
					if (!(unit.prototype.supply.ammo > 0 && Mathf.RoundToInt(unit.state.resources.supply.ammo * unit.prototype.supply.ammo) == 0 ||
						unit.prototype.supply.fuel > 0 && Mathf.RoundToInt(unit.state.resources.supply.fuel * unit.prototype.supply.fuel) == 0 ||
						unit.prototype.supply.parts > 0 && Mathf.RoundToInt(unit.state.resources.supply.parts * unit.prototype.supply.parts) == 0 ||
						unit.prototype.supply.medicine > 0 && Mathf.RoundToInt(unit.state.resources.supply.medicine * unit.prototype.supply.medicine) == 0))
						color.a = (Mathf.Sin(Time.unscaledTime * Mathf.PI / 0.5f) + 1) * 0.5f;
					break;
				case HealthBarComponent.Type.Sink: //HB_sink
					// A sink icon blinks while the sink state is Warning and stays solid in other
					// non-normal states.
					if (unit.state.sinkState == UnitState.SinkState.Warning)
						color.a = (Mathf.Sin(Time.unscaledTime * Mathf.PI / 0.5f) + 1) * 0.5f;
					break;

				case HealthBarComponent.Type.BarBackground: //HB_blackbar
					// Naval aircraft use the infantry scale here and in Bar, but ShieldBar uses it
					// only for infantry.
					if (unit.GetUnitType() == UnitType.Infantry || unit.IsNavalAircraft())
						size.Scale(infantryHealthBarScale);
					else
						size.Scale(vehicleHealthBarScale);
					color = barBackgroundColor;
					color.a = showProtectionBarTransparency;
					break;
				case HealthBarComponent.Type.Bar: //HB_blueprogress
					if (unit.GetUnitType() == UnitType.Infantry || unit.IsNavalAircraft())
						size.Scale(infantryHealthBarScale);
					else
						size.Scale(vehicleHealthBarScale);

					float hp;
					// Buildings use the last HP seen on the server model, and bridges show HP as a
					// fraction of their restoredHp.
					if (unit.IsBuilding())
						hp = unit.serverUnit.serverModel.lastSeenHP;
					else if (unit.IsBridge())
						hp = unit.state.hp / unit.prototype.restoredHp;
					else
						hp = unit.state.hp;
					// Clamping keeps the fill inside its background even when the HP value is
					// outside 0 to 1.
					hp = Mathf.Clamp01(hp);
					// The bar stays left-aligned: with width 40 and hp 0.25 it becomes 10 wide and
					// moves 15 left, so its left edge stays 20 left of centre.
					pos.x -= (1 - hp) * 0.5f * size.x;
					size.x *= hp;
					color = GetBarColor(unit, unitAlignment, showProtectionBarTransparency);
					break;
				case HealthBarComponent.Type.ShieldBar: // TEMP hp bar icon
					if (unit.GetUnitType() == UnitType.Infantry)
						size.Scale(infantryHealthBarScale);
					else
						size.Scale(vehicleHealthBarScale);

					float shield;
					if (unit.IsBuilding())
						shield = unit.serverUnit.serverModel.lastSeenHP;
					else if (unit.IsBridge())
						shield = unit.state.hp / unit.prototype.restoredHp;
					else
						shield = unit.state.hp;
					// Only the HP above 1 is drawn. With hp 1.5 the shield value is 0.5.
					shield -= 1f;
					// The shield is right-aligned: the centre moves right by (1-shield)/2 of the
					// width, so the right edge stays at the full bar's edge.
					pos.x += (1 - shield) * 0.5f * size.x;
					size.x *= shield;
					color = Color.blue;
					break;
				case HealthBarComponent.Type.ProtectionBarBackground: //HB_blackbar2
					color = barBackgroundColor;
					color.a = showProtectionBarTransparency;
					break;
				case HealthBarComponent.Type.ProtectionBar: //HB_greenprogress
					// Same left-aligned fill as the health bar, but protectionHp is not clamped
					// first.
					pos.x -= (1 - unit.state.protectionHp) * 0.5f * size.x;
					size.x *= unit.state.protectionHp;
					color = GetBarColor(unit, unitAlignment, showProtectionBarTransparency, true);
					break;
				case HealthBarComponent.Type.GroupNumberBackground:
					if (unit.GetUnitType() == UnitType.Infantry)
						pos += infantryGroupNumberOffset;
					break;
				case HealthBarComponent.Type.GroupNumber: //HB_numberbg
					if (unit.GetUnitType() == UnitType.Infantry)
						pos += infantryGroupNumberOffset;
					// Group numbers use the own or player colour when the unit is selected, and
					// the neutral colour otherwise, in either palette mode.
					color = MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode == UIColorPalettes.ColorMode.Four
							? (unit.isSelected ? UIColorPalettes.OwnUnitColorFourCMP : UIColorPalettes.NeutralUnitColorFourCMP)
							: (unit.isSelected ? UIColorPalettes.GetUnitColorNineCMP(unit.state.player) : UIColorPalettes.GetNeutralColorNineCMP());
					break;
				case HealthBarComponent.Type.CountDown:
					color = UIColorPalettes.EnemyUnitColorFourCMP;
					break;
				case HealthBarComponent.Type.BusyBackground:
					color = barBackgroundColor;
					color.a = showProtectionBarTransparency;
					break;
				case HealthBarComponent.Type.BusyBar: //HB_blueprogress
					var progress = unit.state.busyProgress;
					// Warships draw the inverted progress, so their busy bar shrinks instead of
					// growing.
					if (unit.IsWarship())
						progress = 1 - progress;
					pos.x -= (1 - progress) * 0.5f * size.x;
					size.x *= progress;
					break;
			}
			// Every shown layer becomes exactly one quad centred at pos.
			AddQuad(vh, pos, size, color, uv.min, uv.max);
		}
	}

	/// <summary>
	/// Projects the unit to screen space with the main camera and scales it to a 1080-pixel
	/// reference height. For example, y = 1000 on a 2160-pixel screen becomes 500. It then adds the
	/// infantry or vehicle offset.
	/// </summary>
	Vector2 GetHealthBarPosition(Unit unit) {
		Vector2 pos = RectTransformUtility.WorldToScreenPoint(CameraControl.main, unit.transform.position);
		pos *= 1080f / CameraControl.main.pixelHeight;
		if (unit.GetUnitType() == UnitType.Infantry)
			pos += infantryHealthBarOffset;
		else
			pos += vehicleHealthBarOffset;
		return pos;
	}

	/// <summary>
	/// Maps a component index to its atlas slot. This assumes each component except GroupNumber and
	/// CountDown has exactly one icon.
	/// </summary>
	Rect GetUVRect(Unit unit, int componentIndex) {

		int index = 0;
		// The first 13 components, from Malfunction to GroupNumberBackground, each hold one atlas
		// slot, so their index is their slot.
		if (componentIndex < 13) {
			index = componentIndex;
		}
		else if (componentIndex == 13) {
			// The group's numeric value selects among GroupNumber's icons, starting at slot 13.
			if (unit.state.controlGroupID != ControlGroupID.None && unit.state.controlGroupID != ControlGroupID.Invalid) {
				index = componentIndex + (int)unit.state.controlGroupID;
			}
			else {
				Debug.LogError("HealthBarManagerImage: Trying to get UV rect for control group feedbeck when unit control group ID is " + unit.state.controlGroupID);
				return new Rect();
			}
		}
		else if (componentIndex == 14) {
			index = componentIndex + offsetToCountDownIcon;
		}
		else if (componentIndex == 15) {
			// Chooses a countdown icon by whole units of busyProgress × totalBusyTime. For
			// example, 0.5 × 6 gives icon 3.
			int iconIndex = (int)(unit.state.busyProgress * unit.state.totalBusyTime);
			index = componentIndex + offsetToCountDownIcon + iconIndex;
		}
		else if (componentIndex == 16) {
			// Background, bar and aircraft icons come after both multi-icon components, so they
			// add the combined offset.
			index = componentIndex + offsetToBusy; // bg
		}
		else if (componentIndex == 17) {
			index = componentIndex + offsetToBusy; // bar
		}
		else if (componentIndex >= 18 && componentIndex <= 20) {
			index = componentIndex + offsetToBusy; // aircraft proper icons
		}
		return iconAtlasUVs[index];
	}
	/// <summary>
	/// Returns the palette colour for a bar with the given alpha. The protection bar uses the same
	/// colour with its saturation cut to 15%.
	/// </summary>
	Color32 GetBarColor(Unit unit, Unit.UnitAlignment alignment, float alpha, bool protection = false) {
		Color32 color = Color.clear;

		// Neutral units and hidden reserve caves always use the neutral colour, whatever the local
		// player's alignment to them.
		if (unit.IsNeutral())
			alignment = Unit.UnitAlignment.Neutral;

		if (unit.prototype.auxType == AuxiliaryType.HiddenReserveCave)
			alignment = Unit.UnitAlignment.Neutral;

		// If the colour mode is neither Four nor Nine, the colour stays clear apart from the alpha
		// set below.
		if (MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode == UIColorPalettes.ColorMode.Four)
			color = UIColorPalettes.GetUnitColorFourCMP(alignment);
		else if (MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode == UIColorPalettes.ColorMode.Nine) {
			color = alignment == Unit.UnitAlignment.Neutral ? UIColorPalettes.GetNeutralColorNineCMP() : UIColorPalettes.GetUnitColorNineCMP(unit.state.player);
		}
		if (protection) {
			float h, s, v;
			Color.RGBToHSV(color, out h, out s, out v);
			color = Color.HSVToRGB(h, s * 0.15f, v);
		}
		// Alpha is turned into a byte: 0.5 × 255 = 127.5 rounds to 128.
		color.a = (byte)Mathf.Round(alpha * 255);
		return color;
	}


	/// <summary>
	/// Shares the minimap's quad builder, so both overlays emit quads the same way.
	/// </summary>
	internal static void AddQuad(VertexHelper vh, Vector2 center, Vector2 size, Color32 color, Vector2 uvMin, Vector2 uvMax) {
		MinimapUnitsImage.AddQuad(vh, center, size, color, uvMin, uvMax);
	}
}
