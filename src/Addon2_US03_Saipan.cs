/*
 * Runs one scripted landing mission. OnStart sets up the players' teams and countries, garrisons
 * enemy groups inside named bunkers, trenches and buildings, and randomly fills hidden holes with
 * infantry. It hides the enemy groups for later objectives one second later, gives the friendly
 * groups to Player3 hidden, and then plays the intro cutscene, whose end creates the first
 * objective. After that the objectives chain through OnObjectiveCompleted and OnChatterEnded,
 * where the end of a specific chatter code creates the next objective, a defeat or the victory.
 * OnServerUpdate polls the registered Higgins boats and sends empty ones away, and completing the
 * second objective brings in Shermans by landing craft, an infantry group and paratroopers. The
 * handlers coordinate through the boolean flags and objective fields declared at the bottom of the
 * class.
 */
using Kite;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Addon2_US03_Saipan : Mission
{
	/// <summary>
	/// Returns the MissionTest singleton only when it is this mission's test subclass, otherwise
	/// null; callers check it together with GameLogic.autotestEnabled before forwarding landing
	/// events.
	/// </summary>
	internal Addon2_US03_Saipan_MissionTest missionTest
	{
		get
		{
			if (MonoBehaviourSingleton<MissionTest>.instance is Addon2_US03_Saipan_MissionTest)
			{
				return (Addon2_US03_Saipan_MissionTest)MonoBehaviourSingleton<MissionTest>.instance;
			}
			return null;
		}
	}

	internal override void OnStart()
	{
		this.year = 1944;
		this.month = 6;
		this.secondStarThreshold = 90000;
		this.thirdStarThreshold = 105000;
		// Player1 and Players 3 to 6 share Team1 as United States; Player2 is alone on Team2 and
		// owns every infantry unit created by FillJapaneseHiddenHoles.
		this.SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		this.SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		this.SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		this.SetPlayerTeam(PlayerId.Player4, TeamId.Team1);
		this.SetPlayerTeam(PlayerId.Player5, TeamId.Team1);
		this.SetPlayerTeam(PlayerId.Player6, TeamId.Team1);
		this.SetPlayerNation(PlayerId.Player1, Nation.Allied);
		this.SetPlayerNation(PlayerId.Player2, Nation.German);
		this.SetPlayerNation(PlayerId.Player3, Nation.Allied);
		this.SetPlayerNation(PlayerId.Player4, Nation.Allied);
		this.SetPlayerNation(PlayerId.Player5, Nation.Allied);
		this.SetPlayerNation(PlayerId.Player6, Nation.Allied);
		this.SetPlayerCountry(PlayerId.Player1, Country.UnitedStates);
		this.SetPlayerCountry(PlayerId.Player2, Country.Japan);
		this.SetPlayerCountry(PlayerId.Player3, Country.UnitedStates);
		this.SetPlayerCountry(PlayerId.Player4, Country.UnitedStates);
		this.SetPlayerCountry(PlayerId.Player5, Country.UnitedStates);
		this.SetPlayerCountry(PlayerId.Player6, Country.UnitedStates);
		MonoBehaviourSingleton<MissionHelper>.instance.ApplyChallangeModeOnEnemyUnits(true, 0.75f, true);
		// Created here before StartCutscene, at the end of this method, adds the core group's
		// boats; CheckLandingBoats reads its Count on every poll.
		this.landingBoats = new List<ServerUnit>();
		// Four interchangeable lines; AddArtilleryToPlayer plays one of them at random through
		// PlayRandomChatterFromDictionary.
		this.artilleryAvailableChatters.Add("a2_us03_cmdr24", Portrait.USMC_Commander);
		this.artilleryAvailableChatters.Add("a2_us03_cmdr25", Portrait.USMC_Commander);
		this.artilleryAvailableChatters.Add("a2_us03_cmdr26", Portrait.USMC_Commander);
		this.artilleryAvailableChatters.Add("a2_us03_cmdr27", Portrait.USMC_Commander);
		// Each named group is placed inside the named structure unit, so both names must exist in
		// the scene.
		this.TeleportGroupInUnit("G_obj1_Beach_b_1", this.GetUnitByName("Bunker2_obj1_Beach_1"), false);
		this.TeleportGroupInUnit("G_obj1_Beach_b_3", this.GetUnitByName("Bunker2_obj1_Beach_3"), false);
		this.TeleportGroupInUnit("G_obj1_Beach_b_4", this.GetUnitByName("Bunker2_obj1_Beach_4"), false);
		this.TeleportGroupInUnit("G_obj1_Beach_b_5", this.GetUnitByName("Bunker2_obj1_Beach_5"), false);
		this.TeleportGroupInUnit("G_obj1_Beach_b_6", this.GetUnitByName("Bunker2_obj1_Beach_6"), false);
		this.TeleportGroupInUnit("G_obj1_Beach_b_7", this.GetUnitByName("Bunker3_obj1_Beach_7"), false);
		this.TeleportGroupInUnit("G_obj1_Beach_t_1", this.GetUnitByName("Trench_Obj1_Beach_1"), false);
		this.TeleportGroupInUnit("G_obj1_Beach_t_2", this.GetUnitByName("Trench_Obj1_Beach_2"), false);
		this.TeleportGroupInUnit("G_obj3_storehouse_1", this.GetUnitByName("Obj3_StoreHouse_1"), false);
		this.TeleportGroupInUnit("G_obj3_storehouse_2", this.GetUnitByName("Obj3_StoreHouse_2"), false);
		this.TeleportGroupInUnit("G_obj3_radiostation_1", this.GetUnitByName("Obj3_RadioTowerHouse"), false);
		this.TeleportGroupInUnit("G_obj3_hq_1", this.GetUnitByName("Obj3_CommandHQ"), false);
		// The percentages are shares of each group's empty hidden holes, rounded down; for example
		// 10 empty holes at 70 gives 7 filled holes.
		this.FillJapaneseHiddenHoles(this.GetUnitGroup("G_obj1_HiddenHoles"), 50);
		this.FillJapaneseHiddenHoles(this.GetUnitGroup("G_obj2_HiddenHoles"), 70);
		this.FillJapaneseHiddenHoles(this.GetUnitGroup("G_obj3_HiddenHoles"), 60);
		// Any enemy group with active units whose name contains G_obj3_bunker_ is placed in the
		// bunker carrying the same suffix, for example G_obj3_bunker_4 goes into Obj3_Bunker_4.
		foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
		{
			if (unitGroup.GetActiveUnitCount(true, false) <= 0)
			{
				continue;
			}
			if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
			{
				continue;
			}
			if (unitGroup.name.Contains("G_obj3_bunker_"))
			{
				string prefix = "G_obj3_bunker_";
				int suffixStart = unitGroup.name.IndexOf(prefix);
				if (suffixStart != -1)
				{
					string bunkerSuffix = unitGroup.name.Substring(suffixStart + prefix.Length);
					this.TeleportGroupInUnit(unitGroup.name, this.GetUnitByName("Obj3_Bunker_" + bunkerSuffix), false);
				}
			}
		}
		// One second later, hides the active enemy groups belonging to later stages: names with
		// obj2, names with obj3 except the bunker garrisons, and names with obj4. Groups for the
		// first objective stay visible.
		this.StartTimer("DelayCall_HidingEnemyGroups", 1f, delegate
		{
			foreach (UnitGroup unitGroup2 in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
			{
				if (unitGroup2.GetActiveUnitCount(true, false) <= 0)
				{
					continue;
				}
				if (unitGroup2.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
				{
					continue;
				}
				if (unitGroup2.name.Contains("obj2"))
				{
					unitGroup2.ShowUnitGroup(false);
				}
				else if (unitGroup2.name.Contains("obj3") && !unitGroup2.name.Contains("bunker"))
				{
					unitGroup2.ShowUnitGroup(false);
				}
				else if (unitGroup2.name.Contains("obj4"))
				{
					unitGroup2.ShowUnitGroup(false);
				}
			}
			// These two groups are hidden explicitly, whatever the loop's active-unit and
			// alignment filters decided for them.
			this.GetUnitGroup("G_obj2_HiddenHoles").ShowUnitGroup(false);
			this.GetUnitGroup("G_obj3_HiddenHoles").ShowUnitGroup(false);
		});
		MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();
		// Every active group friendly to Player1 is handed to Player3 and hidden. StartCutscene
		// shows G_player1_Core again, and G_player1_Reinforcement_2 returns to Player1 in
		// OnUnitEnteredLocation.
		foreach (UnitGroup unitGroup3 in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
		{
			if (unitGroup3.GetActiveUnitCount(true, false) <= 0)
			{
				continue;
			}
			if (unitGroup3.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Own)
			{
				continue;
			}
			this.SetPlayerForUnitGroup(unitGroup3, PlayerId.Player3);
			unitGroup3.ShowUnitGroup(false);
		}
		// With the helper's automatic defeat turned off, this class defeats the player itself when
		// the fourth objective's failure chatter ends.
		MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
		// One slot per objective, indexed 0 to 3, holding a completed objective until its 30
		// second hide timer fires.
		this.objectiveToHide = new Objective[]
		{
			null,
			null,
			null,
			null
		};
		this.ConfigureArtillerySupport(PlayerId.Player1, 50, 1, this.navalTurrets);
		// Called last so that all the garrisons, hidden groups and ownership changes above exist
		// before the camera starts.
		this.StartCutscene();
	}

	protected override void OnServerUpdate()
	{
		// The counter is reset to zero on each multiple of 20, so CheckLandingBoats runs once
		// every 20 server updates.
		this.serverFrameCount += 1UL;
		if (this.serverFrameCount % 20UL == 0UL)
		{
			this.serverFrameCount = 0UL;
			this.CheckLandingBoats();
		}
	}

	private void CheckLandingBoats()
	{
		if (this.landingBoats.Count <= 0)
		{
			return;
		}
		// Walks backwards so that removing the current boat does not shift the entries still to be
		// visited. A boat counts as empty only when it has neither crew passengers nor cargo
		// units.
		for (int i = this.landingBoats.Count - 1; i >= 0; i--)
		{
			ServerUnit unit = this.landingBoats[i];
			if (!unit.crewManager.HasPassengers() && unit.cargoManager.units.Count <= 0)
			{
				this.SendOutLandingBoat(unit);
				this.landingBoats.Remove(unit);
			}
		}
	}

	/// <summary>
	/// Gives the boat to Player3 and picks its exit point: an 800 long segment centred on
	/// LandingCraftExit along the location's rotated right axis, clamped to the boat's current
	/// position. For example, with the exit at (0,0) and no rotation, a boat at (100,-50) heads for
	/// (100,0).
	/// </summary>
	private void SendOutLandingBoat(ServerUnit unit)
	{
		unit.SetPlayer(PlayerId.Player3);
		Location location = this.GetLocation("LandingCraftExit");
		Vec2 a = location.position;
		Vec2 b = location.rotation * Vector3.right * 400f;
		Segment segment = new Segment(a - b, a + b);
		Vec2 exitPos = segment.ClosestPointOnSegment(unit.ServerPosition);
		// exitPos is computed now, so the boat heads for the point nearest to where it was when it
		// emptied, not where it is five seconds later.
		this.DelayCall(5f, delegate
		{
			UnitCommand unitCommand = new UnitCommand(UnitCommandType.MoveToPoint);
			unitCommand.targetPoint = exitPos;
			// Adds DeepWater to the block override so the move can cross water cells.
			unitCommand.blockOverride |= BlockMap.EBlockFlag.DeepWater;
			unit.ExecuteCommand(unitCommand, true);
			// Queued after the move, so the boat erases itself once it reaches the exit point.
			unit.QueueCommand(new UnitCommand(UnitCommandType.EraseSelf));
		});
	}

	/// <summary>
	/// Only rifle and officer units get banzai charge and one extra grenade; the whole group then
	/// attack-moves to the location.
	/// </summary>
	internal void AttackMoveWithBanzaiCharge(string unitGroupName, string locationName, MoveMode moveMode)
	{
		UnitGroup unitGroup = this.GetUnitGroup(unitGroupName);
		foreach (ServerUnit unit in unitGroup.units)
		{
			if (this.CanBanzaiCharge(unit))
			{
				unit.state.banzaiChargeEnabled = true;
				unit.state.resources.grenade += 1;
			}
		}
		this.AttackMoveToLocation(unitGroupName, locationName, moveMode, null);
	}

	/// <summary>
	/// Callbacks for the aircraft itself are ignored. Landed paratroopers, dropped under Players 3
	/// to 5, become Player1 units with their skills initialised.
	/// </summary>
	internal void OnParatrooperLanded(ServerUnit landingUnit, UnitCommand command)
	{
		if (landingUnit.IsAircraft())
		{
			return;
		}
		landingUnit.SetPlayer(PlayerId.Player1);
		MonoBehaviourSingleton<SkillSystem>.instance.InitSkill(landingUnit);
		if (MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled && this.missionTest)
		{
			this.missionTest.OnParatrooperLanded(landingUnit);
		}
		Debug.Log(string.Format(">>> Paratrooper landed: {0} <<<", landingUnit.name));
	}

	private void LandingCraftArrived(ServerUnit executor, UnitCommand ucmd)
	{
		// The running arrival count picks the tank path: the first craft uses P_tankPath_1, the
		// second P_tankPath_2, and so on.
		this.obj3LandingCraftArrived++;
		string pathName = "P_tankPath_" + this.obj3LandingCraftArrived;
		// The cargo is copied into a new list so the delayed callback works on the units that
		// arrived, not on the craft's cargo list at that later time.
		List<ServerUnit> cargoUnits = new List<ServerUnit>(executor.cargoManager.units);
		ServerUnit watercraft = executor;
		this.DelayCall(5f, delegate
		{
			foreach (ServerUnit unit in cargoUnits)
			{
				unit.SetPlayer(PlayerId.Player1);
				if (MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled && this.missionTest)
				{
					this.missionTest.OnShermanLanded(unit);
				}
			}
			MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAISplineMovement(cargoUnits, UnitCommandType.MoveOnPath, MonoBehaviourSingleton<GameLogic>.instance.GetPath(pathName), MoveMode.Normal, null, null));
		});
		// Plays the reinforcement chatter once, on the first arrival, and flags the minimap ten
		// seconds later.
		if (!this.obj3ReinforcementArrived)
		{
			this.MissionChatter(Portrait.USMC_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
			this.obj3ReinforcementArrived = true;
			this.DelayCall(10f, delegate
			{
				this.SendMinimapWarning(MinimapWarningType.Reinforcement, executor.ServerPosition);
			});
		}
		// Departure delay is (n-1)*10 + n*30 seconds for arrival number n: 30 for the first, 70
		// for the second, 110 for the third. The craft reverses along its _turn path, follows its
		// _out path, then erases itself; both paths are looked up by the name that CallInShermann
		// gave the craft.
		this.DelayCall((float)(this.obj3LandingCraftArrived - 1) * 10f + (float)this.obj3LandingCraftArrived * 30f, delegate
		{
			SplineData path = MonoBehaviourSingleton<GameLogic>.instance.GetPath(watercraft.name + "_turn");
			SplineData path2 = MonoBehaviourSingleton<GameLogic>.instance.GetPath(watercraft.name + "_out");
			UnitCommand cmd = new UnitCommand(UnitCommandType.EraseSelf);
			UnitCommand unitCommand = new UnitCommand(UnitCommandType.FollowSpline);
			unitCommand.spline = path2;
			UnitCommand cmd2 = new UnitCommand(UnitCommandType.FollowSpline);
			cmd2.spline = path;
			cmd2.reverseMode = ReverseMode.ForceReverse;
			watercraft.ExecuteCommand(cmd2, true);
			watercraft.QueueCommand(unitCommand);
			watercraft.QueueCommand(cmd);
		});
	}

	private void CallInShermann(string pathIn)
	{
		// The Sherman is created for Player1 with its skills initialised. On the next frame it
		// moves to Player3 and is loaded into a large Higgins boat running along pathIn, with
		// LandingCraftArrived as the arrival callback.
		ServerUnit createdUnit = this.CreateUnit(this.us_shermann, "L_obj3_ShermanCreate_Loc", PlayerId.Player1);
		MonoBehaviourSingleton<SkillSystem>.instance.InitSkill(createdUnit);
		this.DelayCallNextFrame(delegate
		{
			createdUnit.SetPlayer(PlayerId.Player3);
			ServerUnit landingCraft = this.CallLandingCraft(this.LargeHigginsBoat, pathIn, string.Empty, string.Empty, PlayerId.Player3, new List<ServerUnit>
			{
				createdUnit
			}, Player.DeliveryFlags.None, new UnitCommand.UnitCommandDelegate(this.LandingCraftArrived), null);
			// Naming the craft after its path is what lets LandingCraftArrived find the matching
			// _turn and _out paths.
			landingCraft.name = pathIn;
		});
	}

	internal void AddArtilleryToPlayer(int amount)
	{
		this.PlayRandomChatterFromDictionary(this.artilleryAvailableChatters);
		// The artillery is added two seconds after the chatter starts.
		this.DelayCall(2f, delegate
		{
			this.AddArtillerySupport(PlayerId.Player1, amount);
		});
	}

	/// <summary>
	/// Runs ten seconds after the second objective is completed. The infantry group advances while
	/// still owned by Player3 and only passes to Player1 when it reaches
	/// L_obj3_ReinforcementArriveLoc.
	/// </summary>
	private void CallInReinforcement()
	{
		this.CallInShermann("P_player1_Reinforcement_2_Sherman_1");
		this.CallInShermann("P_player1_Reinforcement_2_Sherman_2");
		this.CallInShermann("P_player1_Reinforcement_2_Sherman_3");
		this.GetLocation("L_SmallHiggins_Exit").activeLocation = true;
		this.GetUnitGroup("G_player1_Reinforcement_2").ShowUnitGroup(true);
		this.AttackMoveOnPath("G_player1_Reinforcement_2", "P_reinforcementPath_1", MoveMode.EdgeWalk, null);
		// The three paratrooper drops, one plane each for Players 3, 4 and 5, are called 10, 15
		// and 22 seconds after this method starts.
		this.DelayCall(10f, delegate
		{
			this.AddAirSupport(PlayerId.Player3, AircraftType.ParatrooperPlane, 1, 1);
			this.AddAirSupport(PlayerId.Player4, AircraftType.ParatrooperPlane, 1, 1);
			this.AddAirSupport(PlayerId.Player5, AircraftType.ParatrooperPlane, 1, 1);
			this.CallAirStrike(AircraftType.ParatrooperPlane, "L_obj3_paratrooperLoc_1", PlayerId.Player3, null, new UnitCommand.UnitCommandDelegate(this.OnParatrooperLanded), null, null);
			this.DelayCall(5f, delegate
			{
				this.CallAirStrike(AircraftType.ParatrooperPlane, "L_obj3_paratrooperLoc_3", PlayerId.Player4, null, new UnitCommand.UnitCommandDelegate(this.OnParatrooperLanded), null, null);
				this.DelayCall(7f, delegate
				{
					this.CallAirStrike(AircraftType.ParatrooperPlane, "L_obj3_paratrooperLoc_2", PlayerId.Player5, null, new UnitCommand.UnitCommandDelegate(this.OnParatrooperLanded), null, null);
				});
			});
		});
	}

	/// <summary>
	/// Expects a non-empty dictionary; the random index selects a key by its position in the key
	/// enumeration.
	/// </summary>
	internal void PlayRandomChatterFromDictionary(Dictionary<string, Portrait> chatterList)
	{
		int index = Kite.ServerRandom.Range(0, chatterList.Count);
		string text = chatterList.Keys.ElementAt(index);
		Portrait portrait = chatterList[text];
		this.MissionChatter(portrait, text, 0f, 1f, MissionVoiceMode.Normal);
	}

	internal bool CanBanzaiCharge(ServerUnit unit)
	{
		return unit.prototype == this.JPrifle || unit.prototype == this.JPofficer;
	}

	private UnitPrototype GetRandomJapaneseInfantry()
	{
		// A roll of 0 to 32 gives a rifleman and 33 to 65 a machine gunner; any other roll gives
		// an SMG unit.
		int roll = Kite.ServerRandom.Range(0, 100);
		if (roll >= 0 && roll < 33)
		{
			return this.JPrifle;
		}
		if (roll >= 33 && roll < 66)
		{
			return this.JPmg;
		}
		return this.JPsmg;
	}

	private void FillJapaneseHiddenHoles(UnitGroup unitGroup, int percentOfHolesToFill)
	{
		List<ServerUnit> list = new List<ServerUnit>(unitGroup.units);
		// The candidates are only hidden-hole units that have no crew yet.
		list.RemoveAll((ServerUnit u) => u.prototype != this.JPHiddenHole || u.crewManager.units.Count > 0);
		// The count is truncated: for example 7 holes at 50 percent gives 3.5, so 3 holes are
		// filled. For percentages up to 100 the count never exceeds the list size, so the list
		// cannot run empty inside the loop.
		int holesToFill = (int)((float)list.Count * (float)percentOfHolesToFill / 100f);
		for (int i = 0; i < holesToFill; i++)
		{
			int index = Kite.ServerRandom.Range(0, list.Count);
			ServerUnit unit = list[index];
			// Each chosen hole gets four random infantry units for Player2. Riflemen get banzai
			// charge and a grenade, SMG units an anti-tank grenade, and machine gunners nothing
			// extra.
			for (int j = 0; j < 4; j++)
			{
				ServerUnit unit2 = this.CreateUnit(this.GetRandomJapaneseInfantry(), unit.ServerPosition, PlayerId.Player2);
				switch (unit2.prototype.subtype)
				{
				case Subtype.Rifle:
					unit2.state.banzaiChargeEnabled = true;
					unit2.state.resources.grenade += 1;
					break;
				case Subtype.SMG:
					unit2.state.resources.grenadeAT += 1;
					break;
				}
				this.TeleportUnitInUnit(unit2, unit, true);
			}
			// Removing the filled hole stops it from being picked again.
			list.Remove(unit);
		}
	}

	private void SkipCutscene()
	{
	}

	/// <summary>
	/// Invoked by the last camera teleport in StartCutscene; the first objective appears 1.5
	/// seconds after the camera leaves cutscene mode.
	/// </summary>
	private void EndCutscene()
	{
		this.DisableCameraCutsceneMode();
		this.DelayCall(1.5f, delegate
		{
			this.CreateObjective<Addon2_US03_Saipan_Obj1>("a2_us03_obj1");
		});
	}

	private void StartCutscene()
	{
		this.EnableCameraCutsceneMode();
		this.cutsceneCamera.isAllEnemyUnitVisible = true;
		this.cutsceneCamera.ZoomTo(0f, 0f, null);
		this.cutsceneCamera.TurnTo(90f, 0f, null);
		UnitGroup unitGroup = this.GetUnitGroup("G_player1_Core");
		unitGroup.ShowUnitGroup(true);
		// The core group's boats are registered so that CheckLandingBoats sends each one away once
		// it has unloaded.
		this.MoveToLocation("G_player1_Core", "L_obj1_StartMoveTo", MoveMode.EdgeWalk, null, -1);
		foreach (ServerUnit unit in unitGroup.units)
		{
			if (unit.prototype == this.SmallHigginsBoat || unit.prototype == this.LargeHigginsBoat)
			{
				this.landingBoats.Add(unit);
			}
		}
		// The camera shots are chained through completion callbacks: L_Cutscene_1, then
		// L_Cutscene_2, L_Cutscene_3 and L_Cutscene_4 four seconds apart, the last one ending in
		// EndCutscene. The timers at 2 and 5 seconds below run in parallel, counted from the
		// start.
		this.cutsceneCamera.MoveOnPath("P_Cutscene_1", 0f, 17f, null, delegate
		{
			this.cutsceneCamera.TeleportTo(this.GetLocation("L_Cutscene_1").position, new float?(-45f), new float?(0f), delegate
			{
				this.cutsceneCamera.TurnTo(45f, 15f, null);
				this.DelayCall(1f, delegate
				{
					this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr06", 0f, 2f, MissionVoiceMode.Normal);
				});
				this.DelayCall(4f, delegate
				{
					this.cutsceneCamera.TeleportTo(this.GetLocation("L_Cutscene_2").position, null, null, delegate
					{
						this.DelayCall(4f, delegate
						{
							this.cutsceneCamera.TeleportTo(this.GetLocation("L_Cutscene_3").position, null, null, delegate
							{
								this.DelayCall(4f, delegate
								{
									this.cutsceneCamera.TeleportTo(this.GetLocation("L_Cutscene_4").position, new float?(0f), new float?(1f), new ServerCamera.ServerCameraDelegate(this.EndCutscene));
								});
							});
						});
					});
				});
			});
		});
		this.DelayCall(2f, delegate
		{
			this.cutsceneCamera.ZoomTo(1f, 15f, null);
			this.cutsceneCamera.TurnTo(0f, 15f, null);
		});
		this.DelayCall(5f, delegate
		{
			this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr01", 0f, 2f, MissionVoiceMode.Normal);
		});
	}

	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// The first Player1 unit to enter any obj3AssignTrigger location assigns objective three.
		// The cmdr20 chatter creates it in OnChatterEnded, and all such triggers are disabled so
		// this branch cannot fire again.
		if (!this.obj3Assigned && unit.state.player == PlayerId.Player1 && locationName.Contains("obj3AssignTrigger"))
		{
			this.obj3Assigned = true;
			this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr20", 0f, 2f, MissionVoiceMode.Normal);
			foreach (string text in MonoBehaviourSingleton<GameLogic>.instance.locations.Keys)
			{
				if (text.Contains("obj3AssignTrigger"))
				{
					this.DisableLocation(text);
				}
			}
			return;
		}
		// When a Player3 unit from the reinforcement group reaches the arrival location, the whole
		// group passes to Player1. Disabling the location makes this happen only once.
		if (unit.state.player == PlayerId.Player3 && unit.unitGroup && unit.unitGroup.name == "G_player1_Reinforcement_2" && locationName == "L_obj3_ReinforcementArriveLoc")
		{
			this.SetPlayerForUnitGroup("G_player1_Reinforcement_2", PlayerId.Player1);
			this.DisableLocation(locationName);
			this.SendMinimapWarning(MinimapWarningType.Reinforcement, this.GetLocation(locationName).position);
		}
	}

	private void HandleFarTankSounds()
	{
		List<int> range = new List<int>
		{
			1,
			2,
			3
		};
		// Removing the previous index keeps the same sound from playing twice in a row. On the
		// first call previousSoundIndex is -1, so all three variants stay eligible.
		range.Remove(this.previousSoundIndex);
		int index = Kite.ServerRandom.Range(0, range.Count);
		string str = "far_tank_noise_v" + range[index];
		this.previousSoundIndex = range[index];
		this.Play3DMissionSound(str);
		if (!this.obj4_attackersArrived)
		{
			// Reschedules itself every 13 seconds until obj4_attackersArrived is set.
			this.DelayCall(13f, new Mission.TimeEvent.EndDelegate(this.HandleFarTankSounds));
		}
	}

	internal void OnObjectiveCompleted(Objective objective)
	{
		this.SetObjectiveSuccess(objective);
		this.DestroyObjective(objective);
		int objectiveToHideIdx = -1;
		// More than 70 percent of the starting core units still active earns cmdr04. For example 8
		// of 10 gives 0.8; 7 of 10 gives exactly 0.7, which is not greater, so cmdr05 plays. The
		// end of cmdr09 creates objective two.
		if (objective == this.firstObjective)
		{
			int activeUnitCount = this.GetUnitGroup("G_player1_Core").GetActiveUnitCount(true, false);
			if ((float)activeUnitCount / (float)this.playerStarterUnitCount > 0.7)
			{
				this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr04", 0f, 2f, MissionVoiceMode.Normal);
			}
			else
			{
				this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr05", 0f, 2f, MissionVoiceMode.Normal);
			}
			this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr09", 0f, 2f, MissionVoiceMode.Normal);
			this.firstObjective = null;
			objectiveToHideIdx = 0;
		}
		else if (objective == this.secondObjective)
		{
			// Objectives two and three can finish in either order; whichever finishes second
			// starts the tank sounds and plays cmdr16, whose end creates objective four.
			this.obj2Completed = true;
			this.DelayCall(10f, new Mission.TimeEvent.EndDelegate(this.CallInReinforcement));
			if (this.obj3Completed)
			{
				this.HandleFarTankSounds();
				this.MissionChatter(Portrait.USMC_Sergeant, "a2_us03_srgnt01", 0f, 2f, MissionVoiceMode.Normal);
				this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr16", 0f, 2f, MissionVoiceMode.Normal);
			}
			else if (this.obj3Assigned)
			{
				this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr21", 0f, 2f, MissionVoiceMode.Normal);
			}
			else
			{
				// If objective three was never assigned by a trigger, it is assigned here through
				// cmdr11 and the triggers are switched off.
				this.obj3Assigned = true;
				this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr28", 0f, 5f, MissionVoiceMode.Normal);
				this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr11", 0f, 2f, MissionVoiceMode.Normal);
				foreach (string text in MonoBehaviourSingleton<GameLogic>.instance.locations.Keys)
				{
					if (text.Contains("obj3AssignTrigger"))
					{
						this.DisableLocation(text);
					}
				}
			}
			this.secondObjective = null;
			objectiveToHideIdx = 1;
		}
		else if (objective == this.thirdObjective)
		{
			this.obj3Completed = true;
			if (!this.obj2Completed)
			{
				this.MissionChatter(Portrait.JP_Commander, "cmd_generic02", 0f, 0.5f, MissionVoiceMode.Normal);
				this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr19", 0f, 2f, MissionVoiceMode.Normal);
			}
			else
			{
				this.HandleFarTankSounds();
				this.MissionChatter(Portrait.USMC_Sergeant, "a2_us03_srgnt01", 0f, 2f, MissionVoiceMode.Normal);
				this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr16", 0f, 2f, MissionVoiceMode.Normal);
			}
			this.thirdObjective = null;
			objectiveToHideIdx = 2;
		}
		else if (objective == this.fourthObjective)
		{
			this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr13", 0f, 2f, MissionVoiceMode.Normal);
			this.fourthObjective = null;
			objectiveToHideIdx = 3;
		}
		// The index stays at -1 when the objective is not one of the four tracked ones, and then
		// nothing is scheduled for hiding.
		if (objectiveToHideIdx >= 0)
		{
			this.objectiveToHide[objectiveToHideIdx] = objective;
			// Each call captures its own objectiveToHideIdx, so the timer hides and clears the
			// slot belonging to this objective 30 seconds later.
			this.StartTimer("t_DelayCall_HideObjective", 30f, delegate
			{
				this.HideObjective(this.objectiveToHide[objectiveToHideIdx]);
				Debug.Log(string.Format(">>> HIDING OBJECTIVE: {0} <<<", this.objectiveToHide[objectiveToHideIdx].objectiveLogic.GetType()));
				this.objectiveToHide[objectiveToHideIdx] = null;
			});
		}
	}

	internal void OnObjectiveFailed(Objective objective)
	{
		this.SetObjectiveFailed(objective);
		this.DestroyObjective(objective);
		// Only the fourth objective's failure is followed up; the end of its chatter leads to
		// Defeat.
		if (objective == this.fourthObjective)
		{
			this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr18_fail", 0f, 2f, MissionVoiceMode.Normal);
			this.fourthObjective = null;
		}
	}

	internal override void OnChatterEnded()
	{
		// Dispatches on the code of the chatter that just ended. cmdr11 and cmdr20 both create
		// objective three, and the obj3Assigned flag lets only one of them play.
		switch (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode)
		{
		case "a2_us03_cmdr09":
			this.CreateObjective<Addon2_US03_Saipan_Obj2>("a2_us03_obj2");
			break;
		case "a2_us03_cmdr11":
		case "a2_us03_cmdr20":
			this.CreateObjective<Addon2_US03_Saipan_Obj3>("a2_us03_obj3");
			break;
		case "a2_us03_cmdr16":
			this.CreateObjective<Addon2_US03_Saipan_Obj4>("a2_us03_obj4_final");
			break;
		case "a2_us03_cmdr18_fail":
			this.DelayCall(3f, new Mission.TimeEvent.EndDelegate(this.Defeat));
			break;
		case "a2_us03_cmdr13":
			this.DelayCall(3f, new Mission.TimeEvent.EndDelegate(MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory));
			break;
		}
	}

	internal override void OnTimerEnded(string timer)
	{
	}

	/// <summary>
	/// Frame counter used by OnServerUpdate, kept below 20.
	/// </summary>
	internal ulong serverFrameCount;

	/// <summary>
	/// The naval turrets that supply Player1's artillery support.
	/// </summary>
	public Unit[] navalTurrets;

	public UnitPrototype SmallHigginsBoat;

	public UnitPrototype LargeHigginsBoat;

	public UnitPrototype us_shermann;

	/// <summary>
	/// The prototype fields are compared by reference to classify units and are used to create
	/// units.
	/// </summary>
	public UnitPrototype JPrifle;

	public UnitPrototype JPmg;

	public UnitPrototype JPHiddenHole;

	public UnitPrototype JPsmg;

	public UnitPrototype JPofficer;

	/// <summary>
	/// Set by whichever of the location trigger or the second objective's completion assigns
	/// objective three first.
	/// </summary>
	private bool obj3Assigned;

	/// <summary>
	/// Together with obj3Completed, decides which of objectives two and three finished last.
	/// </summary>
	private bool obj2Completed;

	private bool obj3Completed;

	/// <summary>
	/// Compared by reference in OnObjectiveCompleted and OnObjectiveFailed, then set to null after
	/// handling.
	/// </summary>
	internal Objective firstObjective;

	internal Objective secondObjective;

	internal Objective thirdObjective;

	internal Objective fourthObjective;

	/// <summary>
	/// The divisor for the surviving-units ratio in the first objective's completion.
	/// </summary>
	internal int playerStarterUnitCount;

	/// <summary>
	/// Stops HandleFarTankSounds from rescheduling itself.
	/// </summary>
	internal bool obj4_attackersArrived;

	internal List<ServerUnit> landingBoats;

	/// <summary>
	/// -1 means no far tank sound has played yet.
	/// </summary>
	private int previousSoundIndex = -1;

	/// <summary>
	/// Arrival counter that both numbers the tank paths and scales the departure delay.
	/// </summary>
	private int obj3LandingCraftArrived;

	/// <summary>
	/// Ensures the reinforcement chatter and minimap warning happen once.
	/// </summary>
	private bool obj3ReinforcementArrived;

	private Objective[] objectiveToHide;

	internal Dictionary<string, Portrait> artilleryAvailableChatters = new Dictionary<string, Portrait>();
}
