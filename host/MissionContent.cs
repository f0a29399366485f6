// The mission scene's unit content, which lives only in each mission's Unity scene and is not in the repository: the named
// locations, unit groups and units its scripts look up, as plainest working placeholders made from the game's own types.
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

static class MissionContent
{
	const string Placeholder = "(placeholder)";

	// The scene's named objects the mission's scripts (its class, its NAME_* classes and its test script) look up, found in their string
	// literals: "L_…" locations and "P_…" paths (under the mission object, where GameLogic finds them), "G_…" unit groups (and any
	// name given to GetUnitGroup) and the units
	// named to GetUnitByName (Mission's or an objective's; in the UnitStore). A group holds one placeholder unit, which belongs to the player the
	// group's name gives ("G_p2_…": Player2), else to Player1, as a named unit does; it is placed with a full load of
	// bullets. The player's units stand in rows 8 m apart around the camera's start (the origin), the others' in rows of five
	// 90 m apart, from 70 m out, each row 65 m behind the one before and shifted half a space: each at its own point, out of a
	// rifleman's sight from beside the next (the scene's groups stand apart and are fought one by one), all in the camera's view.
	public static void Placeholders(GameObject design, string mission, Type[] all)
	{
		var store = Kit.Obj("UnitStore");
		// One asset, loaded once for all scenes (GameLogic registers prototypes by name, once each).
		var skeleton = Resources.FindObjectsOfTypeAll<UnitPrototype>().FirstOrDefault(p => p.name == Placeholder)?.unitSkeleton ?? Prototype();
		int mine = 0, theirs = 0;
		void Place(string name, Transform parent, PlayerId player)
		{
			var unit = Object.Instantiate(skeleton, parent).GetComponent<Unit>();
			unit.name = name;
			unit.state = new UnitState { player = player };
			unit.state.resources.ammoBullet = 1f;
			unit.transform.position = player == PlayerId.Player1 ? Point(mine++, 15, 8f, 0f, -8f, 0f) : Point(theirs++, 5, 90f, 70f, 65f, 45f);
		}
		void Named(string text, string call = null)
		{
			if (text.StartsWith("L_") && !design.transform.Find(text)) Kit.Obj(text, design.transform).AddComponent<Location>();
			else if (text.StartsWith("P_") && !design.transform.Find(text))
			{
				// A path: a spline of two nodes, from the others' first row (70 m out) to the origin, where the locations are.
				var spline = Kit.Obj(text, design.transform).AddComponent<Spline>();
				Kit.Obj("Node0", spline.transform, typeof(SplineNode)).transform.position = new Vector3(0f, 0f, 70f);
				Kit.Obj("Node1", spline.transform, typeof(SplineNode));
			}
			else if ((text.StartsWith("G_") || call == "GetUnitGroup") && !store.transform.Find(text))
			{
				var group = Kit.Obj(text, store.transform).AddComponent<UnitGroup>();
				group.helperGroups = new System.Collections.Generic.List<UnitGroup>();   // its serialized list, empty as the scene loads it
				var p = System.Text.RegularExpressions.Regex.Match(text, "_p([1-8])(_|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
				Place(text + " " + Placeholder, group.transform, p.Success ? (PlayerId)(p.Groups[1].Value[0] - '1') : PlayerId.Player1);
			}
		}
		foreach (var (text, call) in Literals(all.Where(t => t.Name == mission || t.Name.StartsWith(mission + "_") || t == MissionTestScene.Of(mission))))
		{
			if (call == "GetUnitByName") { if (!store.transform.Find(text)) Place(text, store.transform, PlayerId.Player1); }
			// A name the script builds at run time from the literal and a number ("L_CamPos" + n): the names with 0 to 15.
			else if (call == Numbered) for (int n = 0; n <= 15; n++) Named(text + n);
			else Named(text, call);
		}
	}

	const string Numbered = "+ number";

	// The i-th point of rows of the given length, spaced apart, each row filled from its middle outwards: 0, +1, -1, +2 … spaces,
	// every second row shifted sideways by the given amount.
	static Vector3 Point(int i, int row, float space, float firstRow, float rowStep, float shift)
	{
		int k = i % row;
		return new Vector3(space * ((k + 1) / 2) * (k % 2 == 1 ? 1 : -1) + shift * (i / row % 2), 0f, firstRow + rowStep * (i / row));
	}

	// The placeholder prototype, an asset as the engine loads one (Kit.Asset), with the fewest values the game's code needs
	// to select, move, see, shoot and take damage: a rifleman on foot with one rifle. Its skeleton is the unit prefab (the
	// unit, the infantry feedback and its animator) and its art is blank: a model with one renderer and the gun point the
	// feedback attaches the weapon to and one body part (a bone's resting rigidbody, as models carry them), a rifle model
	// with the muzzle its shots start from, and a ragdoll of that one body part for its fall when it dies. GameLogic gives it its server model from the feedback, as for any prototype.
	internal static GameObject Prototype()
	{
		var proto = NoArt(Kit.Asset<UnitPrototype>());
		NoArt(proto.feedback);
		proto.name = Placeholder;
		proto.type = proto.feedback.unitType = UnitType.Infantry;
		proto.subtype = Subtype.Rifle;
		proto.hp = 100;
		proto.sight = 60f;
		proto.ammoBullet = 100;
		proto.unitSkeleton = Kit.Prefab(Placeholder, typeof(Unit), typeof(InfantryFeedback), typeof(Animator));
		proto.unitSkeleton.GetComponent<Unit>().prototype = proto;
		proto.feedback.model = Kit.Prefab(Placeholder + " model", typeof(MeshRenderer));
		Kit.Obj("gun_right", proto.feedback.model.transform);
		Kit.Obj("body_root", proto.feedback.model.transform, typeof(Rigidbody)).GetComponent<Rigidbody>().isKinematic = true;
		proto.ragdollPrefab = Kit.Prefab(Placeholder + " ragdoll");
		Kit.Obj("body_root", proto.ragdollPrefab.transform, typeof(Rigidbody));
		proto.feedback.weaponModel = Kit.Prefab(Placeholder + " rifle", typeof(MeshRenderer));
		Kit.Obj("gun_01_muzzle", proto.feedback.weaponModel.transform);
		proto.feedback.animatorController = new RuntimeAnimatorController();
		proto.feedback.avatar = new Avatar();
		proto.drivers = new[] { new DriverInfo { properties = new DriverProperties { type = DriverType.PathDriver, moveSpeed = 12f } } };
		var rifle = NoArt(Kit.Asset<WeaponPrototype>());
		rifle.name = Placeholder;
		rifle.gunnerType = GunnerType.DirectFire;
		rifle.minRange = 0f;
		rifle.maxRange = 50f;
		rifle.projectiles = new[] { new ProjectilePrototype { projectileType = ProjectileType.Bullet, ammo = AmmoType.Bullet, damage = 20, primaryTarget = UnitType.Infantry | UnitType.Vehicle } };
		proto.gunners = new[] { new GunnerInfo { weapon = rifle, properties = new GunnerProperties { turretSpeed = 360f } } };
		// Its footsteps: a blank sound for each step sound group the infantry feedback plays.
		var steps = MetaGame.instance.terrainEffectTable.records;
		foreach (var group in new[] { "infantry_step_sound", "infantry_step_sound_rain", "infantry_step_sound_winter" })
			if (!steps.Exists(r => r.effectGroupName == group))
				steps.Add(new TerrainEffectTable.EffectRecord { effectGroupName = group, defaultPrefab = Kit.Prefab(Placeholder + " " + group, typeof(AudioSource), typeof(SoundContainer)) });
		return proto.unitSkeleton;
	}

	// Each string a type's methods load (ldstr), with the name of a Mission or ObjectiveLogic method called right after it, if any; again with
	// Numbered when the first call after it turns a number into text (the number the code appends to it).
	static System.Collections.Generic.IEnumerable<(string, string)> Literals(System.Collections.Generic.IEnumerable<Type> types)
	{
		var codes = typeof(System.Reflection.Emit.OpCodes).GetFields().Select(f => (System.Reflection.Emit.OpCode)f.GetValue(null)).ToDictionary(o => (ushort)o.Value);
		foreach (var t in types)
			foreach (var m in t.GetMethods(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
			{
				var il = m.GetMethodBody()?.GetILAsByteArray();
				string text = null, joined = null;
				for (int i = 0; il != null && i < il.Length;)
				{
					ushort v = il[i] == 0xFE ? (ushort)(0xFE00 | il[i + 1]) : il[i];
					if (!codes.TryGetValue(v, out var op)) break;
					int at = i + op.Size;
					int token = at + 4 <= il.Length ? BitConverter.ToInt32(il, at) : 0;
					string call = null;
					if (op.OperandType == System.Reflection.Emit.OperandType.InlineMethod)
					{
						System.Reflection.MethodBase callee = null;
						try { callee = m.Module.ResolveMethod(token); if (typeof(Mission).IsAssignableFrom(callee.DeclaringType) || typeof(ObjectiveLogic).IsAssignableFrom(callee.DeclaringType)) call = callee.Name; } catch (ArgumentException) { }
						if (joined != null && callee != null && callee.Name == "ToString" && callee.DeclaringType.IsPrimitive) yield return (joined, Numbered);
						joined = null;
					}
					if (text != null) yield return (text, call);
					text = op == System.Reflection.Emit.OpCodes.Ldstr ? m.Module.ResolveString(token) : null;
					joined = text ?? joined;
					i = at + op.OperandType switch
					{
						System.Reflection.Emit.OperandType.InlineNone => 0,
						System.Reflection.Emit.OperandType.ShortInlineBrTarget or System.Reflection.Emit.OperandType.ShortInlineI or System.Reflection.Emit.OperandType.ShortInlineVar => 1,
						System.Reflection.Emit.OperandType.InlineVar => 2,
						System.Reflection.Emit.OperandType.InlineI8 or System.Reflection.Emit.OperandType.InlineR => 8,
						System.Reflection.Emit.OperandType.InlineSwitch => 4 + 4 * BitConverter.ToInt32(il, at),
						_ => 4
					};
				}
			}
	}

	// Art the placeholder has none of: its prefab references (models, effects, shells) are empty, as in an asset that sets none.
	internal static T NoArt<T>(T asset)
	{
		foreach (var f in asset.GetType().GetFields()) if (f.FieldType == typeof(GameObject)) f.SetValue(asset, null);
		return asset;
	}

	// The unit colours (scene data): one palette per colour-blind mode, as the palettes are indexed by it.
	public static void Palettes(UIColorPalettes palettes)
	{
		int modes = Enum.GetValues(typeof(MetaGame).Assembly.GetType("GameplaySettings+ColorBlindMode")).Length;
		palettes.fourCMPalettes = Enumerable.Range(0, modes).Select(_ => new UIColorPalettes.FourColorModePalette { name = "", ownUnitColor = Color.green, allyUnitColor = Color.blue, enemyUnitColor = Color.red, neutralUnitColor = Color.gray }).ToArray();
		palettes.nineCMPalettes = Enumerable.Range(0, modes).Select(_ => new UIColorPalettes.NineColorModePalette { name = "", playerColors = Enumerable.Repeat(Color.gray, UIColorPalettes.NineColorModePalette.colorCount).ToArray() }).ToArray();
	}

	// Unit and weapon prototypes are the missions' content (models, weapons, crews), which is not here: a blank one the
	// inspector fill made is no prototype, so it is removed and the script's references to it read as missing.
	public static void NoUnitContent()
	{
		foreach (var p in Resources.FindObjectsOfTypeAll<UnitPrototype>()) if (p.name != Placeholder) Object.DestroyImmediate(p);
		foreach (var p in Resources.FindObjectsOfTypeAll<WeaponPrototype>()) if (p.name != Placeholder) Object.DestroyImmediate(p);
		// The infantry's effects (blood, welding, loading) are art as well: none.
		NoArt(Object.FindObjectOfType<GameLogic>().feedbackPrototype.infantyEffects);
	}
}
