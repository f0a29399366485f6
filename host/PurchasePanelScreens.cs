// The in-game purchase panel and the stations it buys at, as the scenes hold them. The panel is the HUD's command panel
// (MetaGame scene): a selected station of the player's team turns its toggles into the factory's buttons
// (InGameUI.UpdateUnitButtons: one per unit of the general's factory with its price, then Cancel and Confirm), each
// with the label ShowButton writes the unit's name in; a toggle's click goes to InGameUI.CommandButtonEvent, as the
// scene's event trigger sends it. A station (skirmish map scene) is a captureable building, which is the only kind of
// captureable a click picks (GameInput.GetTargetUnit: a structure hit on the buildings layer): here a blank one, a
// box model on that layer with blank flags.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

static class PurchasePanelScreens
{
	public static void InGame(InGameUI inGame)
	{
		// The info panel's icon for a building (a selected station shows it): a blank sprite in its atlas.
		var icon = Kit.BlankSprites(1)[0];
		icon.name = "def_building_001";
		UnityEngine.StandIn.Player.RegisterResource("UI/InGameUI/Units/infopanel_misc/" + icon.name, icon);
		// The cooldown clock's frames a button shows while the station waits for its next train: blank ones.
		inGame.cooldowns = Kit.BlankSprites(11);
		foreach (var toggle in inGame.commandPanel.GetComponentsInChildren<Toggle>(true))
		{
			var button = toggle;
			Kit.Obj("Text", button.transform, typeof(Text)).transform.SetSiblingIndex(0);
			var entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
			entry.callback.AddListener(_ => inGame.CommandButtonEvent(button));
			button.gameObject.AddComponent<EventTrigger>().triggers.Add(entry);
		}
	}

	public static void Stations(Transform store)
	{
		foreach (var unit in store.GetComponentsInChildren<Unit>())
		{
			if (unit.prototype.factoryType == FactoryType.None) continue;
			unit.prototype.type = UnitType.Building;
			// Its team flags (a blank model each, with the cloth BuildingFeedback raises).
			foreach (var f in typeof(FlagSystemPrototype).GetFields())
				if (f.GetValue(unit.prototype.feedback.flags) is GameObject flag && flag) Kit.Child(flag, "flag_01");
			// Its model: a blank box whose collision part ("p_") the building's hit proxy and colliders are made of.
			var model = unit.prototype.feedback.model.transform;
			if (!model.Find("p_station")) Kit.Obj("p_station", model, typeof(MeshCollider)).GetComponent<MeshCollider>().sharedMesh = Box(new Vector3(20f, 8f, 10f));
			foreach (var go in new[] { unit.gameObject, unit.prototype.unitSkeleton })
			{
				if (go.GetComponent<BuildingFeedback>()) continue;
				Object.DestroyImmediate(go.GetComponent<DummyFeedback>());
				Kit.Add<BuildingFeedback>(go);
				go.layer = LayerMask.NameToLayer("Buildings");
			}
		}
		// The factory's units are named by their prototypes (the localization data is not here).
		foreach (var general in Object.FindObjectOfType<GameLogic>().multiplayerPrototype.generals)
			foreach (var u in general.factoryBase.units)
				if (u.prototype.feedback.localizedName == "") u.prototype.feedback.localizedName = u.prototype.name;
	}

	// A box standing on the ground, its faces wound outward.
	static Mesh Box(Vector3 size)
	{
		var v = new Vector3[8];
		for (int i = 0; i < 8; i++) v[i] = new Vector3(((i & 1) - 0.5f) * size.x, (i & 2) == 0 ? 0f : size.y, ((i & 4) / 4 - 0.5f) * size.z);
		int[] faces = { 0, 1, 3, 2, 4, 5, 7, 6, 0, 1, 5, 4, 2, 3, 7, 6, 0, 2, 6, 4, 1, 3, 7, 5 };
		var tris = new System.Collections.Generic.List<int>();
		var centre = new Vector3(0f, size.y / 2f, 0f);
		for (int f = 0; f < faces.Length; f += 4)
		{
			int a = faces[f], b = faces[f + 1], c = faces[f + 2], d = faces[f + 3];
			bool outward = Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), v[a] - centre) > 0f;
			tris.AddRange(outward ? new[] { a, b, c, a, c, d } : new[] { a, c, b, a, d, c });
		}
		return new Mesh { vertices = v, triangles = tris.ToArray() };
	}
}
