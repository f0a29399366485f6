// The skirmish maps' scenes (MP01…): Unity scenes the repository does not hold. Each is built as a mission scene whose
// script is the game's MP, with the plainest placeholder content the game's code looks up there: a start point
// (L_p1_Starter…) for each of the eight slots, the capture flags of domination and the zeppelins of the classic
// game, and the MultiplayerPrototype asset whose generals hold each player's starting and purchasable units.
// Every unit is one blank placeholder prototype (a rifleman, a flag, a zeppelin; the station's truck and the train, with
// the rails, are SkirmishRailway's): models, weapons and stats are content that is not here. The generals are the menu's too (MultiplayerGeneralUI), so the skirmish page offers them.
using System.Linq;
using UnityEngine;
using Engine = UnityEngine.StandIn.Player;
using Object = UnityEngine.Object;

static class SkirmishMapScene
{
	static MultiplayerPrototype prototype;
	static MultiplayerGeneralUI generalsUI;
	static UnitPrototype rifleman, flag, zeppelin, station, truck;
	static Transform content;

	public static MultiplayerGeneralUI GeneralsUI { get { Content(); return generalsUI; } }

	public static void Register()
	{
		foreach (var m in GameParams.skirmishMissions)
		{
			var name = m.ToString();
			var build = Kit.Scene(() => Build(name));
			Engine.RegisterScene(name, () => { build(); NoOtherUnitContent(); Ground(); });
		}
	}

	static void Build(string name)
	{
		Scenes.MissionScene(name, "MP");
		Content();
		Object.FindObjectOfType<GameLogic>().multiplayerPrototype = prototype;
		PlayerPanel();
		TeamResults(Object.FindObjectOfType<ResultsMenuUI>());
		var design = Object.FindObjectOfType<Mission>().transform;
		// The start points: the even slots (team 1 as the lobby seats them) on the west, the odd ones on the east, facing the
		// middle; each player's aircraft come in over the map's edge behind it.
		for (int i = 0; i < 8; i++)
		{
			float side = i % 2 == 0 ? -1f : 1f;
			Location("L_p" + (i + 1) + "_Starter", new Vector3(100f * side, 0f, -90f + 60f * (i / 2)), side < 0 ? 90f : 270f, design);
			Location("P" + (i + 1) + "_AirStartLocation", new Vector3(240f * side, 0f, -90f + 60f * (i / 2)), side < 0 ? 90f : 270f, design);
		}
		// The flags of domination and the zeppelins of the classic game, neutral at the start; the game keeps the kind its game type uses.
		var store = GameObject.Find("UnitStore").transform;
		var flags = new[] { new Vector3(0f, 0f, -60f), new Vector3(-60f, 0f, 30f), new Vector3(60f, 0f, 30f), new Vector3(0f, 0f, 90f), new Vector3(0f, 0f, -150f) };
		// A railway station behind each side's start, where domination's purchases arrive by train.
		foreach (var (stationName, at) in new[] { ("Station_West", new Vector3(-150f, 0f, -50f)), ("Station_East", new Vector3(150f, 0f, -50f)) })
		{
			Placed(stationName, station, at, store);
			SkirmishRailway.Rails(stationName, at, design);
		}
		PurchasePanelScreens.Stations(store);
		for (int i = 0; i < flags.Length; i++)
		{
			Placed("Flag_" + (char)('A' + i), flag, flags[i], store);
			// Each zeppelin is a reinforcement group of its own: whoever takes it gets the reinforcements of its kind
			// (easy, medium or hard: two, three or four riflemen).
			var group = Kit.Obj("ZeppelinGroup_" + (char)('A' + i), store).AddComponent<UnitGroup>();
			group.reinforcement = i < 2 ? ReinforcementType.ClassicEasy : i < 3 ? ReinforcementType.ClassicMedium : ReinforcementType.ClassicHard;
			group.reinforcementCategory = GeneralType.Infantry;
			group.reinforcementGroupIndex = i;
			group.capturePriorityPerTeam = new[] { 10 * (int)group.reinforcement, 10 * (int)group.reinforcement, 0, 0 };
			group.defensePriorityPerTeam = new[] { 10 * (int)group.reinforcement, 10 * (int)group.reinforcement, 0, 0 };
			Placed("Zeppelin_" + (char)('A' + i), zeppelin, flags[i] + new Vector3(0f, 0f, 10f), group.transform);
		}
	}

	// A location takes its place as it wakes.
	static void Location(string name, Vector3 at, float yaw, Transform design)
	{
		var go = Kit.Obj(name, design);
		go.transform.position = at;
		go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
		go.AddComponent<Location>();
	}

	// The in-game UI's views (in the MetaGame scene) that a multiplayer game shows: a box per slot with its icon and name.
	static void PlayerPanel()
	{
		var ui = MetaGameSingleton<InGameUI>.instance;
		if (!ui.multiPanel) ui.multiPanel = Kit.Obj("MultiPanel", ui.transform);
		// The box it shows while a multiplayer game waits for a peer's data, hidden in the scene.
		if (!ui.waitingForDataMessageBox) { ui.waitingForDataMessageBox = Kit.Obj("WaitingForDataMessageBox", ui.transform); ui.waitingForDataMessageBox.SetActive(false); }
		for (int i = 1; i <= 8; i++)
			if (!ui.multiPanel.transform.Find("Player" + i))
			{
				var box = Kit.Obj("Player" + i, ui.multiPanel.transform, typeof(UnityEngine.UI.Image));
				Kit.Obj("Image", box.transform, typeof(UnityEngine.UI.Image));
				Kit.Obj("Text", box.transform, typeof(UnityEngine.UI.Text));
			}
		if (ui.fourColorModeStarters == null || ui.fourColorModeStarters.Length < 3) ui.fourColorModeStarters = Kit.BlankSprites(3);
		if (ui.nineColorModeStarters == null || ui.nineColorModeStarters.Length < 8) ui.nineColorModeStarters = Kit.BlankSprites(8);
	}

	// The results screen's team tab, which a multiplayer game shows: a slot per player with the parts ResultsMenuUI.Show fills.
	static void TeamResults(ResultsMenuUI results)
	{
		results.team = Kit.Child(results.gameObject, "Team");
		results.slots = Enumerable.Range(1, 8).Select(i =>
		{
			var slot = Kit.Obj("Slot" + i, results.team.transform);
			Kit.Obj("Icon", slot.transform, typeof(UnityEngine.UI.Image));
			foreach (var n in new[] { "Name", "Doctrine", "DestroyedUnits", "LostUnits", "Score" }) Kit.Obj(n, slot.transform, typeof(UnityEngine.UI.Text));
			return slot;
		}).ToArray();
	}

	static void Placed(string name, UnitPrototype proto, Vector3 at, Transform store)
	{
		var go = Kit.Obj(name, store);
		go.transform.position = at;
		var unit = go.AddComponent<Unit>();
		unit.prototype = proto;
		unit.state = new UnitState { player = PlayerId.Neutral };
		go.AddComponent<DummyFeedback>();
	}

	// The ground as a level's baked surface map holds it: sized to the terrain, every prop cell there (and empty).
	static void Ground()
	{
		var ground = MonoBehaviourSingletonEditMode<TerrainManager>.Instance;
		Kit.Call(ground, "PrepareTerrain");
		ground.PrepareSurfaceMap();
		var cells = ground.surfaceMapAsset.propMap.propMap;
		for (int i = 0; i < cells.Length; i++) cells[i] = (PropGrid)System.Activator.CreateInstance(typeof(PropGrid), true);
	}

	// The map's blank content made by the inspector fill (a prototype field of a scene component) is no content: removed,
	// as the mission scenes do, so that the game registers only the placeholders.
	static void NoOtherUnitContent()
	{
		var train = prototype.trainSetup;
		foreach (var p in Resources.FindObjectsOfTypeAll<UnitPrototype>())
			if (p != rifleman && p != flag && p != zeppelin && p != station && p != truck && p != train.locomotive && p != train.coalCar && p != train.conflat) Object.DestroyImmediate(p);
		foreach (var p in Resources.FindObjectsOfTypeAll<WeaponPrototype>()) if (!rifleman.gunners.Any(g => g.weapon == p)) Object.DestroyImmediate(p);
	}

	// The assets, made once as the engine loads them once: kept under an inactive holder that outlives the scenes.
	static void Content()
	{
		if (prototype != null) return;
		content = Kit.Prefab("(skirmish content)").transform;
		// The rifleman is the mission scenes' working placeholder (MissionContent), as an asset of its own name.
		rifleman = MissionContent.Prototype().GetComponent<Unit>().prototype;
		rifleman.name = "Rifleman";
		flag = Unit("Flag", UnitType.Dummy, Subtype.Captureable);
		flag.prestigeAmount = 5;
		zeppelin = Unit("Zeppelin", UnitType.ClassicZeppelin, Subtype.None);
		station = Unit("Station", UnitType.Dummy, Subtype.Captureable);
		station.factoryType = FactoryType.CTFArmor;
		truck = SkirmishRailway.Truck(rifleman, content);

		var ai = Kit.Filled(ScriptableObject.CreateInstance<SkirmishAIPrototype>(), content);
		ai.mainUnitGroupPrefab = Group("MainGroup", UnitGroup.UnitGroupType.Freelancer);
		ai.supportUnitGroupPrefab = Group("SupportGroup", UnitGroup.UnitGroupType.Support);
		ai.scoutUnitGroupPrefab = Group("ScoutGroup", UnitGroup.UnitGroupType.Scout);
		ai.defenderUnitGroupPrefab = Group("DefenderGroup", UnitGroup.UnitGroupType.Defender);
		// One behaviour per difficulty: in domination each tier buys infantry for the main group.
		foreach (Player.AIStrength strength in new[] { Player.AIStrength.Easy, Player.AIStrength.Normal, Player.AIStrength.Hard })
		{
			var domination = Kit.Filled(new DominationAIBehaviour(), content);
			domination.purchaseTiers = new System.Collections.Generic.List<DominationAIBehaviour.PurchaseTierAIDescriptor>
			{
				new DominationAIBehaviour.PurchaseTierAIDescriptor { mainGroupPreferences = { new DominationUnitPreference { type = SkirmishOrderPrototype.SkirmishUnitType.Infantry } } }
			};
			ai.aiBehaviourContainers.Add(new SkirmishAIPrototype.SkirmishAIBehaviourContainer { aiStrength = strength, domination = domination, classic = Kit.Filled(new ClassicAIBehaviour(), content) });
		}

		prototype = Kit.Filled(ScriptableObject.CreateInstance<MultiplayerPrototype>(), content);
		prototype.name = "(skirmish) MultiplayerPrototype";
		prototype.secondsInStartTime = 5;
		prototype.captureTheFlag.prestigeTime = 1f;
		prototype.captureTheFlag.maxPrestige = 1000;
		prototype.startLocationPrefab = Kit.Prefab("StartLocation", typeof(Location));
		prototype.capturerUnitGroupPrefab = Group("CapturerGroup", UnitGroup.UnitGroupType.Freelancer);
		prototype.supplyUnitGroupPrefab = Group("SupplyGroup", UnitGroup.UnitGroupType.Support);
		prototype.helpRequest.helperUnitGroupPrefab = Group("HelperGroup", UnitGroup.UnitGroupType.Freelancer);
		prototype.trainSetup = SkirmishRailway.Train(content);
		prototype.trainCooldownTime = 30f;
		// A general per nation, each starting with four riflemen, buying more at ten prestige each in domination and
		// reinforced by two, three or four of them as a zeppelin is taken in the classic game.
		var nations = new[] { (Nation.German, Country.Germany), (Nation.Allied, Country.UnitedStates), (Nation.Russian, Country.SovietUnion) };
		prototype.generals = nations.Select((n, i) =>
		{
			var g = Kit.Filled(ScriptableObject.CreateInstance<MultiplayerGeneral>(), content);
			g.name = n.Item1 + "General";
			g.GID = i + 1;
			g.nation = n.Item1;
			g.country = n.Item2;
			g.uiInfo.nameBase = n.Item1.ToString();
			g.uiInfo.shortRoleName = "Infantry";
			g.skirmishAI = ai;
			g.startingUnits = List(new MultiplayerUnitList.UnitListMember { prototype = rifleman, count = 4 });
			g.startingSpecialUnits = List();
			g.factoryBase = List(new MultiplayerUnitList.UnitListMember { prototype = truck, count = 1, price = 10, crew = new[] { new MultiplayerUnitList.UnitData { prototype = rifleman, count = 3 } } });
			g.factorySpecial = List();
			g.paratrooperSquad = List();
			g.zeppelinReinforcementsInfantry = new[] { 2, 3, 4 }.Select(n => List(new MultiplayerUnitList.UnitListMember { prototype = rifleman, count = n })).ToArray();
			return g;
		}).ToArray();
		generalsUI = ScriptableObject.CreateInstance<MultiplayerGeneralUI>();
		generalsUI.generals = prototype.generals.Select(g => new MultiplayerGeneralUI.GeneralData { GID = g.GID, uiInfo = g.uiInfo, units = new MultiplayerGeneralUI.UnitData[0], skills = new SkillType[0] }).ToArray();
	}

	static UnitPrototype Unit(string name, UnitType type, Subtype subtype)
	{
		var p = ScriptableObject.CreateInstance<UnitPrototype>();
		p.name = name;
		p.type = type;
		p.subtype = subtype;
		p.unitSkeleton = Kit.Obj(name, content, typeof(Unit), typeof(DummyFeedback));
		p.drivers = new DriverInfo[0];
		return Kit.Filled(p, content);
	}

	static GameObject Group(string name, UnitGroup.UnitGroupType type)
	{
		var go = Kit.Obj(name, content, typeof(UnitGroup));
		go.GetComponent<UnitGroup>().type = type;
		return go;
	}

	static MultiplayerUnitList List(params MultiplayerUnitList.UnitListMember[] units)
	{
		foreach (var u in units) u.crew = u.crew ?? new MultiplayerUnitList.UnitData[0];
		var list = ScriptableObject.CreateInstance<MultiplayerUnitList>();
		list.units = units;
		return list;
	}
}
