/*
 * Runs a beach-landing mission against a Japanese force. OnStart sets the date, star thresholds,
 * teams and countries. It fills hidden holes and empty bunkers with Japanese soldiers, hides later
 * enemy groups, and moves every living own group to Player3 and hides it before the opening
 * cutscene. From there events drive the flow: four unload callbacks trigger chatter, and
 * OnChatterEnded maps each finished chatter code to the next step. StartSecondCutscene is a
 * four-stage sequence. Stage 0 comes from OnObjectiveCompleted, 1 from chatter, 2 from
 * OnServerUpdate's camera distance check, and 3 from OnUnitEnteredLocation counting arriving
 * vehicles.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using Kite;

public class Addon2_US05_IwoJima : Mission
{
	/// <summary>
	/// Incremented on every server update and reset to zero whenever it reaches a multiple of 20,
	/// so it cycles 1..19 then 0.
	/// </summary>
	ulong serverFrameCount = 0;

	//Units
	public UnitPrototype JP_105mm_artillery;
	public UnitPrototype JP_Rifleman;
	public UnitPrototype JP_Officer;
	public UnitPrototype JP_Hiddenhole;
	public UnitPrototype JP_tacbomber;
	public UnitPrototype US_LCVP;
	public UnitPrototype US_LCM3;
	public UnitPrototype TNT;
	public UnitPrototype US_Stuart;
	public UnitPrototype US_Sherman;

	/// <summary>
	/// First unit of G_player1_Elite, set only when Player1 has the WarVeterans skill; stays null
	/// otherwise, and StartCutscene checks for null before ordering it to move.
	/// </summary>
	ServerUnit eliteSquad = null;

	/// <summary>
	/// Prototypes that FillJapaneseBunkersWithNearbySoldiers treats as bunkers; a unit counts only
	/// if its prototype equals one of these entries.
	/// </summary>
	public UnitPrototype[] japaneseBunkerTypes;

	/// <summary>
	/// Serializable wrapper for one set of prototypes, so a list of sets can be stored as an array
	/// of this class; FillJapaneseHiddenHoles spawns a whole set into a single hole.
	/// </summary>
	[Serializable]
	public class UnitPrototypeList
	{
		public UnitPrototype[] unitPrototypes;
	}

	/// <summary>
	/// Needs at least three entries: FillJapaneseHiddenHoles picks index 2 for rolls 0-44, index 1
	/// for 45-89 and index 0 for 90 and up.
	/// </summary>
	public UnitPrototypeList[] reserveHoleFillerPrototypes;

	//Cutscene things
	List<ServerUnit> cutsceneUnloadedUnits;
	/// <summary>
	/// Counts unload callbacks from the four cutscene landing craft; only the value exactly 4
	/// triggers the regrouping.
	/// </summary>
	int cutsceneUnloadCount = 0;

	//Mission Callbacks
	internal override void OnStart()
	{
		year = 1945;
		month = 2;

		// Total is a little bit less than 4 minutes
		secondStarThreshold = 58000;
		thirdStarThreshold = 68000;

		//Set Player teams
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);

		//Set Nations
		SetPlayerNation(PlayerId.Player1, Nation.Allied);
		SetPlayerNation(PlayerId.Player2, Nation.German);
		SetPlayerNation(PlayerId.Player3, Nation.Allied);

		//Set Countries
		SetPlayerCountry(PlayerId.Player1, Country.UnitedStates);
		SetPlayerCountry(PlayerId.Player2, Country.Japan);
		SetPlayerCountry(PlayerId.Player3, Country.UnitedStates);

		//Add challenge mode buff for the enemy
		MissionHelper.instance.ApplyChallangeModeOnEnemyUnits(true, 0.75f, true);

		//Cutscene things
		cutsceneUnloadedUnits = new List<ServerUnit>();

		// The first spine point of this path is what OnServerUpdate measures the camera distance
		// against to start second-cutscene stage 2.
		secondCutsceneBigBoat = GetUnitByName("US_LSM201_Cutscene");
		secondCutsceneBigBoatInPath = GameLogic.instance.GetPath("P_SecondCutscene_LSM201_1_In");

		if (PlayerProfile.instance.IsSkillAvaliable(PlayerId.Player1, SkillType.WarVeterans))
		{
			eliteSquad = GetUnitGroup("G_player1_Elite").units[0];
		}

		SkillSystem.instance.InitSkills();

		// Each reserve cave group gets half of its still-empty hidden holes filled, picked at
		// random.
		FillJapaneseHiddenHoles(GetUnitGroup("G_obj1_HiddenReserveCaves"), 50);
		FillJapaneseHiddenHoles(GetUnitGroup("G_obj2_HiddenReserveCaves"), 50);
		FillJapaneseHiddenHoles(GetUnitGroup("G_obj3_HiddenReserveCaves"), 50);

		// Deferred one frame: fills empty bunkers, then hides every living enemy group whose name
		// contains obj2, obj3 or obj4.
		DelayCallNextFrame(delegate ()
		{
			FillJapaneseBunkersWithNearbySoldiers();

			//Hide Enemy Reinforcements
			foreach (UnitGroup realUnitGroup in GameLogic.instance.unitGroups.Values)
			{
				//group is not dead
				if (realUnitGroup.GetActiveUnitCount(true) > 0)
				{
					//is an enemy group
					if (realUnitGroup.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
					{
						//is obj2
						if (realUnitGroup.name.Contains("obj2"))
						{
							//hide group
							realUnitGroup.ShowUnitGroup(false);
						}
						//is obj3
						else if (realUnitGroup.name.Contains("obj3"))
						{
							//hide group
							realUnitGroup.ShowUnitGroup(false);
						}
						//is obj4
						else if (realUnitGroup.name.Contains("obj4"))
						{
							//hide group
							realUnitGroup.ShowUnitGroup(false);
						}
					}
				}
			}

			// Hidden explicitly as well, which also covers these two groups if the loop above
			// skipped them for having no active units or a different alignment.
			UnitGroup obj2ReserveCaveGroup = GetUnitGroup("G_obj2_HiddenReserveCaves");
			UnitGroup obj3ReserveCaveGroup = GetUnitGroup("G_obj3_HiddenReserveCaves");

			obj2ReserveCaveGroup.ShowUnitGroup(false);
			obj3ReserveCaveGroup.ShowUnitGroup(false);
		});

		//Hide Second Cutscene Big Boat
		secondCutsceneBigBoat.SetActive(false);

		// Hide third objective's big boat
		thirdObjectiveBigBoat = GetUnitByName("US_LSM201_Reinforcement_2");
		thirdObjectiveBigBoat.SetActive(false);

		// Swap out Stuart tank for Sherman tank if playing as tankers
		if(GetSelectedGeneral() == GeneralType.Tank)
		{
			foreach (UnitGroup unitGroup in GameLogic.instance.unitGroups.Values)
			{
				if (unitGroup.name.Contains("LandingBoat"))
				{
					SwapStuartsWithShermans(unitGroup);
				}
			}
		}

		// Only units already in G_boatsToMoveOut at this point are marked; the cutscene landing
		// craft are added to that group later, in StartCutscene.
		foreach (ServerUnit servUnit in GetUnitGroup("G_boatsToMoveOut").units)
		{
			servUnit.state.isDumb = true;
		}

		// Landing-boat units are recorded first because this same loop hides their group right
		// after.
		foreach (UnitGroup realUnitGroup in GameLogic.instance.unitGroups.Values)
		{
			//group is not dead
			if (realUnitGroup.GetActiveUnitCount(true) > 0)
			{
				//is an own group
				if (realUnitGroup.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Own)
				{
					//is a landing boat group
					if (realUnitGroup.name.Contains("LandingBoat"))
					{
						//add to cutscene thing
						cutsceneUnloadedUnits.AddRange(realUnitGroup.units);
					}

					//change player ownership of group so we can destroy the parent group
					SetPlayerForUnitGroup(realUnitGroup, PlayerId.Player3);
					//hide group
					realUnitGroup.ShowUnitGroup(false);
				}
			}
		}

		//Hide airstrikes
		SetAirSupport(PlayerId.Player2, AircraftType.TacBomber, 0, 0);
		SetAirSupport(PlayerId.Player2, AircraftType.HeavyBomber, 0, 0);

		//Start Cutscene
		StartCutscene();
	}
	/// <summary>
	/// Replaces each Stuart with a Sherman at the same position, rotation and group. Iterating from
	/// the end keeps the remaining indices valid if RemoveUnit shrinks the units list.
	/// </summary>
	private void SwapStuartsWithShermans(UnitGroup unitGroup)
	{
		for (int i = unitGroup.units.Count - 1; i >= 0; i--)
		{
			ServerUnit currUnit = unitGroup.units[i];
			if(currUnit.prototype == US_Stuart)
			{
				ServerUnit newUnit = CreateUnit(US_Sherman, currUnit.ServerPosition, currUnit.ServerRotation, PlayerId.Player1);
				SetUnitGroup(newUnit, currUnit.unitGroup);
				RemoveUnit(currUnit);
			}
		}
	}
	/// <summary>
	/// Camera placement, turn and zoom run with zero duration. The rest starts 2 s later: path 1
	/// over 15 s chained to path 2 over 10 s, a turn to 0° at 9 s from the start, and a zoom at 15
	/// s. The landing craft are launched and the core platoon moved at the same time.
	/// </summary>
	private void StartCutscene()
	{
		//======== Camera Things - START ========
		//Change camera mode to cutscene
		EnableCameraCutsceneMode();

		//Set camera defaults
		cutsceneCamera.ZoomTo(0f, 0f, delegate()
		{
			Debug.Log(">>> CUTSCENE : ZOOM IN TO: 0f <<<");
		});
		cutsceneCamera.TurnTo(163f, 0f, delegate()
		{
			Debug.Log(">>> CUTSCENE : ROTATING CAMERA TO 163 DEGREES <<<");
		});

		SplineData camMove1Spline = GameLogic.instance.GetPath("P_Cutscene_StartCameraMove_1");
		cutsceneCamera.MoveToPoint(camMove1Spline.spine[0].point, 0f, delegate()
		{
			Debug.Log(">>> CUTSCENE : MOVING CAMERA TO START POSITION <<<");
		});

		//Start Path Move After 2 seconds
		DelayCall(2f, delegate()
		{
			//Start Camera Path Move 1 with zoom in and some rotation change
			cutsceneCamera.MoveOnPath("P_Cutscene_StartCameraMove_1", 0f, 15f, null, delegate ()
			{
				Debug.Log(">>> CUTSCENE : MOVING CAMERA ON PATH: P_Cutscene_StartCameraMove_1 <<<");

				cutsceneCamera.MoveOnPath("P_Cutscene_StartCameraMove_2", 0f, 10f, null, delegate ()
				{
					Debug.Log(">>> CUTSCENE : MOVING CAMERA ON PATH: P_Cutscene_StartCameraMove_2 <<<");
				});
			});

			//Rotate Camera during path and start chatter
			DelayCall(7f, delegate ()
			{
				MissionChatter(Portrait.USMC_Commander, "a2_us05_cmdr01", 0f, 2f);

				cutsceneCamera.TurnTo(0f, 18f, delegate ()
				{
					Debug.Log(">>> CUTSCENE : ROTATING CAMERA TO 0 DEGREES <<<");
				});
			});

			//Zoom out close to landingCraft
			DelayCall(13f, delegate ()
			{
				cutsceneCamera.ZoomTo(1f, 8f, delegate ()
				{
					Debug.Log(">>> CUTSCENE : ZOOM IN TO: 1f <<<");
				});
			});
			//======== Camera Things - END ========

			//Get Landing Boats
			UnitGroup landingBoat1 = GetUnitGroup("G_player1_LandingBoat_1");
			UnitGroup landingBoat2 = GetUnitGroup("G_player1_LandingBoat_2");
			UnitGroup landingBoat3 = GetUnitGroup("G_player1_LandingBoat_3");
			UnitGroup landingBoat4 = GetUnitGroup("G_player1_LandingBoat_4");
			//Show Landing Boaters
			landingBoat1.ShowUnitGroup(true);
			landingBoat2.ShowUnitGroup(true);
			landingBoat3.ShowUnitGroup(true);
			landingBoat4.ShowUnitGroup(true);

			//Move LandingBoats to beach
			SetUnitGroup(CallLandingCraft(US_LCVP, "P_CutsceneBoat_1_In", string.Empty, string.Empty, PlayerId.Player3, landingBoat1.units, Player.DeliveryFlags.None, null, OnCutsceneLandingBoatUnloaded), "G_boatsToMoveOut");
			SetUnitGroup(CallLandingCraft(US_LCM3, "P_CutsceneBoat_2_In", string.Empty, string.Empty, PlayerId.Player3, landingBoat2.units, Player.DeliveryFlags.None, null, OnCutsceneLandingBoatUnloaded), "G_boatsToMoveOut");
			SetUnitGroup(CallLandingCraft(US_LCM3, "P_CutsceneBoat_3_In", string.Empty, string.Empty, PlayerId.Player3, landingBoat3.units, Player.DeliveryFlags.None, null, OnCutsceneLandingBoatUnloaded), "G_boatsToMoveOut");
			SetUnitGroup(CallLandingCraft(US_LCM3, "P_CutsceneBoat_4_In", string.Empty, string.Empty, PlayerId.Player3, landingBoat4.units, Player.DeliveryFlags.None, null, OnCutsceneLandingBoatUnloaded), "G_boatsToMoveOut");

			//Show Start Platoon
			GetUnitGroup("G_player1_Core").ShowUnitGroup(true);
			//Move Start Platoon to beach

			// The guy you're playing as
			MoveToLocation(GetUnitGroup("G_player1_Core").units[0], "L_amph_1", MoveMode.Normal);
			// The guy you're playing with
			if (GetSelectedGeneral() != GeneralType.Tank)
			{
				MoveToLocation(GetUnitGroup("G_player1_Core").units[1], "L_amph_2", MoveMode.Normal);
			}

			if (eliteSquad != null)
			{
				MoveToLocation(eliteSquad, "L_amph_3", MoveMode.Normal);
			}
		});
	}

	/// <summary>
	/// Gives Player2 one aircraft of the type, then flies from the named location toward the point
	/// distance units ahead of it. For example, a location at (10, 0, 20) facing yaw 90° with
	/// distance 200 gives an end point of (210, 0, 20), and direction 90.
	/// </summary>
	private void SendCutsceneAircraft(AircraftType aircraftType, string startLocationName, float distance, bool onlyForShow = false)
	{
        Location startLocation = GetLocation(startLocationName);
        float direction = startLocation.rotation.eulerAngles.y;

        Vec2 vec2End = (Vec2)(startLocation.rotation * Vector3.forward * distance + startLocation.position);

		if (aircraftType == AircraftType.TacBomber)
		{
			AddAirSupport(PlayerId.Player2, AircraftType.TacBomber, 1, 1);
		}
		else
		{
			AddAirSupport(PlayerId.Player2, AircraftType.HeavyBomber, 1, 1);
		}

		// The show-only plane is always JP_tacbomber whatever aircraftType is, and it removes
		// itself when its move command completes.
		if (onlyForShow)
		{
			// create temp plane unit
			ServerUnit unit = CreateUnit(JP_tacbomber, startLocation.position, startLocation.rotation, PlayerId.Player2);

			// move it to its destination
			UnitCommand ucmd = new UnitCommand(UnitCommandType.MoveToPoint);
			ucmd.targetPoint = (Vector3)vec2End;
			ucmd.flags |= CommandFlags.Internal;
			ucmd.flags |= CommandFlags.Rush;
			ucmd.flags |= UnitGroup.GetCommandFlags(MoveMode.EdgeWalk);
			ucmd.blockOverride = UnitGroup.GetBlockOverride(MoveMode.EdgeWalk);
			ucmd.CompletionDelegate += delegate (ServerUnit executor, UnitCommand command)
			{
				RemoveUnit(executor);
			};

			unit.ExecuteCommand(ucmd, true);
		}
		else
		{
			// create real plane unit
			ServerUnit spawnedPlane = CallAirStrike(aircraftType, (Vector3)vec2End, direction, PlayerId.Player2, null, null, null, startLocationName);

			//set plane to miss most of the time
			spawnedPlane.state.hp = 0.4f;
			//stop plane bombing
			spawnedPlane.state.resources.ammoAPBomb = 0f;
			spawnedPlane.state.resources.ammoAP = 0f;
		}
	}

	/// <summary>
	/// Reached when chatter a2_us05_cmdr06 ends; the first objective is created 1.5 s after the
	/// camera is handed back.
	/// </summary>
	private void EndCutscene()
	{
		DisableCameraCutsceneMode();

		DelayCall(1.5f, delegate ()
		{
			CreateObjective<Addon2_US05_IwoJima_Obj1>("a2_us05_obj1");
		});
	}

	/// <summary>
	/// Only infantry whose prototype is JP_Officer or JP_Rifleman get banzai charge; other units in
	/// the group are left unchanged.
	/// </summary>
	internal void EnableBanzaiChargeForUnitGroup(string unitGroupName)
	{
		UnitGroup unitGroup = GetUnitGroup(unitGroupName);
		foreach (ServerUnit unit in unitGroup.units)
		{
			if (unit.prototype.IsInfantry())
			{
				if (unit.prototype == JP_Officer || unit.prototype == JP_Rifleman)
				{
					unit.state.banzaiChargeEnabled = true;
				}
			}
		}
	}

	/// <summary>
	/// Stage 0 comes from completing the first objective and ends by playing cmdr02. Stage 1 comes
	/// when cmdr02 ends, stage 2 from OnServerUpdate and stage 3 from OnUnitEnteredLocation.
	/// </summary>
	private void StartSecondCutscene(int secondCutsceneState)
	{
		switch (secondCutsceneState)
		{
			case 0:
				EnableCameraCutsceneMode();
				IncreaseLevelLimits();

				//Show Second Cutscene Big Boat
				secondCutsceneBigBoat.SetActive(true);

				DelayCall(1.5f, delegate ()
				{
					MissionChatter(Portrait.USMC_Commander, "a2_us05_cmdr02", 0f, 2f);
				});
				break;
			case 1:
			{
				// Arms the per-update distance check in OnServerUpdate, which launches stage 2
				// once the camera comes within 200 units of the boat path start.
				secondCutsceneBigBoatDistanceCheck = true;

				Vector3 cameraTargetPos = GameLogic.instance.GetPath("P_SecondCutscene_StartCameraMove_1").spine[0].point;
				// Travel time scales with distance at 70 units per second, so a camera 350 units
				// away takes 5 s to reach the path start.
				float moveDuration = Vec2.Distance((Vec2)cameraTargetPos, (Vec2)cutsceneCamera.position) / 70f;

				cutsceneCamera.TurnTo(-10f, moveDuration, null);
				cutsceneCamera.ZoomTo(1.15f, moveDuration, null);
				cutsceneCamera.MoveToPoint(cameraTargetPos, moveDuration, delegate ()
				{
					// After arrival, the timeline runs as follows: chatter at 8 s, path 1 for 14 s
					// alongside a 14 s turn to 40°, a 10 s pause, then path 2 with a zoom to 0
					// over 10 s. A final 15 s turn and zoom follow, and real strikes launch at 0,
					// 3 and 7 s.
					DelayCall(8f, delegate ()
					{
						MissionChatter(Portrait.USMC_Commander, "a2_us05_cmdr07", 0f, 2f);
					});

					Debug.Log(string.Format(">>> CUTSCENE : MOVING CAMERA TO POINT: {0} <<<", cameraTargetPos));

					string pathName = "P_SecondCutscene_StartCameraMove_1";
					float pathDuration = 14f;
					float turnDuration = 14f;
					cutsceneCamera.MoveOnPath(pathName, 0f, pathDuration, null, delegate ()
					{
						Debug.Log(string.Format(">>> CUTSCENE : MOVING CAMERA ON PATH: {0} <<<", pathName));

						DelayCall(10f, delegate ()
						{
							string secondPathName = "P_SecondCutscene_StartCameraMove_2";
							float secondPathDuration = 10f;
							float secondZoomDuration = 10f;
							cutsceneCamera.MoveOnPath(secondPathName, 0f, secondPathDuration, null, delegate ()
							{
								Debug.Log(string.Format(">>> CUTSCENE : MOVING CAMERA ON PATH: {0} <<<", secondPathName));

								float finalTurnDuration = 15f;
								float finalZoomDuration = 15f;
								cutsceneCamera.TurnTo(-15f, finalTurnDuration, null);
								cutsceneCamera.ZoomTo(1f, finalZoomDuration, null);
							});
							cutsceneCamera.ZoomTo(0f, secondZoomDuration, null);
						});
					});
					cutsceneCamera.TurnTo(40f, turnDuration, null);

					//Air strikes during the camera move
					SendCutsceneAircraft(AircraftType.TacBomber, "L_Cutscene_AirStrikeStartPos_1", 200f, false);
					DelayCall(3f, delegate ()
					{
						SendCutsceneAircraft(AircraftType.TacBomber, "L_Cutscene_AirStrikeStartPos_3", 200f, false);
					});
					DelayCall(7f, delegate ()
					{
						SendCutsceneAircraft(AircraftType.TacBomber, "L_Cutscene_AirStrikeStartPos_2", 200f, false);
					});
				});
				break;
			}
			case 2:
			{
				//Bring in reinforcements with the big boat
				UnitGroup reinforcementGroup = GetUnitGroup("G_player1_Reinforcement_1");
				reinforcementGroup.ShowUnitGroup(true);
				// Reuses the boat unit shown in stage 0 rather than spawning a craft, and passes
				// no callbacks; arrival is tracked by OnUnitEnteredLocation instead.
				CallLandingCraft(secondCutsceneBigBoat, "P_SecondCutscene_LSM201_1_In", string.Empty, string.Empty, PlayerId.Player3, reinforcementGroup.units, Player.DeliveryFlags.FullSpeed, null, null);

				SendCutsceneAircraft(AircraftType.TacBomber, "L_Cutscene_AirStrikeStartPos_4", 200f, true);
				SendCutsceneAircraft(AircraftType.TacBomber, "L_Cutscene_AirStrikeStartPos_5", 200f, true);
				SendCutsceneAircraft(AircraftType.TacBomber, "L_Cutscene_AirStrikeStartPos_6", 200f, true);
				break;
			}
			case 3:
				EndSecondCutscene();
				break;
		}
	}

	/// <summary>
	/// Runs at stage 3; the second objective is created 1.5 s after the camera is handed back.
	/// </summary>
	private void EndSecondCutscene()
	{
		DisableCameraCutsceneMode();

		DelayCall(1.5f, delegate ()
		{
			CreateObjective<Addon2_US05_IwoJima_Obj2>("a2_us05_obj2");
		});
	}

	/// <summary>
	/// Called once per cutscene landing craft. On the fourth call the landing units are regrouped,
	/// targeting is turned off and the formation is built, and chatter cmdr06 is played, whose end
	/// calls EndCutscene. Any later calls do nothing.
	/// </summary>
	private void OnCutsceneLandingBoatUnloaded(ServerUnit executor, UnitCommand ucmd)
	{
		cutsceneUnloadCount++;

		if (cutsceneUnloadCount == 4)
		{
			//Move starting units
			foreach (ServerUnit cutsceneUnit in cutsceneUnloadedUnits)
			{
				//Set normal unit group
				SetUnitGroup(cutsceneUnit, "G_player1_Core");
			}

			MissionChatter(Portrait.USMC_Commander, "a2_us05_cmdr06", 0f, 2f);

			//Disable Targeting
			GetUnitGroup("G_player1_Core").EnableTargeting(false);

			TeamToFormation("G_player1_Core", "L_normalInfantryLoc", "L_flameThrowerInfantryLoc", "L_antiTankInfantryLoc");
		}
	}

	private void SkipCutscene()
	{
		Debug.Log("SKIPPING THE CUTSCENE IS NOT DONE!");
	}

	/// <summary>
	/// The distance check runs every update while armed; the flag is cleared before
	/// StartSecondCutscene(2) so stage 2 starts once.
	/// </summary>
	protected override void OnServerUpdate()
	{
		serverFrameCount++;
		if (serverFrameCount % 20 == 0)
		{
			serverFrameCount = 0;
		}

		//2nd Cutscene Execution - Big Boat
		if (secondCutsceneBigBoatDistanceCheck)
		{
			if (Vec2.Distance(cutsceneCamera.position, secondCutsceneBigBoatInPath.spine[0].point) < 200)
			{
				secondCutsceneBigBoatDistanceCheck = false;
				StartSecondCutscene(2);
			}
		}
	}

	/// <summary>
	/// Set in StartSecondCutscene stage 1 and cleared by OnServerUpdate when it fires stage 2.
	/// </summary>
	bool secondCutsceneBigBoatDistanceCheck = false;
	SplineData secondCutsceneBigBoatInPath;

	/// <summary>
	/// Fills a share of the group's empty JP_Hiddenhole units, chosen at random without repeats.
	/// The count is truncated, so 7 holes at 50 percent gives 3. Rifle-subtype spawns get an extra
	/// grenade and banzai charge, SMG-subtype spawns an extra AT grenade.
	/// </summary>
	private void FillJapaneseHiddenHoles(UnitGroup unitGroup, int percentOfHolesToFill)
	{
		List<ServerUnit> allHoles = new List<ServerUnit>(unitGroup.units);
		// Works on a copy, so the group's own list is untouched; holes that already have crew are
		// dropped from the pool.
		allHoles.RemoveAll(u => u.prototype != JP_Hiddenhole || u.crewManager.units.Count > 0);

		int holesToFill = (int)(allHoles.Count * percentOfHolesToFill / 100f);
		for (int i = 0; i < holesToFill; i++)
		{
			int index = ServerRandom.Range(0, allHoles.Count);
			ServerUnit hiddenHole = allHoles[index];

			int randomValue = ServerRandom.Range(0, 100);
			UnitPrototype[] proto;
			if (randomValue < 45)
			{
				proto = reserveHoleFillerPrototypes[2].unitPrototypes;
			}
			else if (randomValue >= 45 && randomValue < 90)
			{
				proto = reserveHoleFillerPrototypes[1].unitPrototypes;
			}
			else
			{
				proto = reserveHoleFillerPrototypes[0].unitPrototypes;
			}
			foreach (UnitPrototype unit in proto)
			{
				ServerUnit newUnit = CreateUnit(unit, hiddenHole.ServerPosition, PlayerId.Player2);
				if (newUnit.prototype.subtype == Subtype.Rifle)
				{
					newUnit.state.resources.grenade++;
					newUnit.state.banzaiChargeEnabled = true;
				}
				else if (newUnit.prototype.subtype == Subtype.SMG)
				{
					newUnit.state.resources.grenadeAT++;
				}
				TeleportUnitInUnit(newUnit, hiddenHole, true);
			}

			// Removing the used hole keeps the next pick from choosing it again.
			allHoles.Remove(hiddenHole);
		}
	}

	/// <summary>
	/// Every active unit whose prototype is in japaneseBunkerTypes and that has no active crew gets
	/// nearby Japanese infantry teleported into it. Candidates are unowned enemy infantry within 15
	/// units, up to the bunker's crewNumber.
	/// </summary>
	private void FillJapaneseBunkersWithNearbySoldiers()
	{
		foreach (ServerUnit bunker in GameLogic.instance.activeServerUnits)
		{
			bool isBunkerType = false;
			foreach (UnitPrototype prototype in japaneseBunkerTypes)
			{
				if (bunker.prototype == prototype)
				{
					isBunkerType = true;
				}
			}

			if (!isBunkerType)
				continue;

			if (bunker.crewManager.GetActiveCrewNumber() > 0)
				continue;

			int count = 0;
			// Search for japanese soldiers near bunkers
			foreach (ServerUnit soldier in GameLogic.instance.activeServerUnits)
			{
				if (soldier.GetUnitAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
					continue;

				if (!soldier.prototype.IsInfantry())
					continue;

				if (soldier.HasOwner())
					continue;

				// is the soldier near an abondoned bunker?
				if (Vec2.Distance(soldier.ServerPosition, bunker.ServerPosition) < 15f)
				{
					count++;
					TeleportUnitInUnit(soldier, bunker, false);

					// The cap is checked only after a teleport, so counting starts at one for the
					// first soldier moved in.
					if (count == bunker.prototype.crewNumber)
						break;
				}
			}
		}
	}

	/// <summary>
	/// Walks the group: vehicles go to control group 1 and unload passengers, passing the
	/// allInfantry list along. One frame later infantry are sorted and each list gets its own move
	/// order.
	/// </summary>
	internal void TeamToFormation(string unitGroupName, string normalInfantryLocation, string flameThrowerLocation, string antiTankLocation)
	{
		UnitGroup unitGroup = GetUnitGroup(unitGroupName);

		Location normalInfantryLoc = GetLocation(normalInfantryLocation);
		Location flameThrowerInfantryLoc = GetLocation(flameThrowerLocation);
		Location antiTankInfantryLoc = GetLocation(antiTankLocation);

		List<ServerUnit> allInfantry = new List<ServerUnit>();
		for (int i = unitGroup.units.Count - 1; i >= 0; i--)
		{
			ServerUnit unit = unitGroup.units[i];
			if (unit.prototype.IsInfantry())
			{
				allInfantry.Add(unit);
			}
			else
			{
				// Move vehicles and aircraft to control group 1
				unit.state.controlGroupID = ControlGroupID.Group1;

				if (unit.crewManager.HasPassengers())
				{
					unit.crewManager.UnloadPassengers(allInfantry);
				}
			}
		}

		DelayCallNextFrame(delegate ()
		{
			// Snipers join the flamethrower list for movement but, not being named flamethrower,
			// get control group 2 in the loop below.
			List<ServerUnit> flameThrowerInfantry = allInfantry.Where(u => u.name.Contains("flamethrower") || u.prototype.subtype == Subtype.Sniper).ToList();
			List<ServerUnit> antiTankInfantry = allInfantry.Where(u => u.prototype.subtype == Subtype.Panzerschreck || u.prototype.subtype == Subtype.Mortar).ToList();
			List<ServerUnit> normalInfantry = allInfantry.Where(u => !flameThrowerInfantry.Contains(u) && !antiTankInfantry.Contains(u)).ToList();

			foreach (ServerUnit infantry in allInfantry)
			{
				if (infantry.name.Contains("flamethrower"))
				{
					infantry.state.controlGroupID = ControlGroupID.Group4;
				}
				else if (antiTankInfantry.Contains(infantry))
				{
					infantry.state.controlGroupID = ControlGroupID.Group3;
				}
				else
				{
					infantry.state.controlGroupID = ControlGroupID.Group2;
				}
			}

			AddCommand("NormalInfantryToFormation", () =>
			{
				// Move normal infantry
				UnitCommand ucmd = new UnitCommand(UnitCommandType.MoveToPointWithDir);
				ucmd.targetPoint = normalInfantryLoc.position;
				ucmd.direction = normalInfantryLoc.rotation.eulerAngles.y;
				ucmd.intParam = 4;
				GameLogic.instance.AddGroupMovement(MovementGroup.CreateAIMovement(normalInfantry, ucmd));
			});
			AddCommand("NormalInfantryToFormation", () =>
			{
				// Move flamethrower infantry
				UnitCommand ucmd = new UnitCommand(UnitCommandType.MoveToPointWithDir);
				ucmd.targetPoint = flameThrowerInfantryLoc.position;
				ucmd.direction = flameThrowerInfantryLoc.rotation.eulerAngles.y;
				ucmd.intParam = 4;
				GameLogic.instance.AddGroupMovement(MovementGroup.CreateAIMovement(flameThrowerInfantry, ucmd));
			});
			AddCommand("NormalInfantryToFormation", () =>
			{
				// Move anti tank infantry
				UnitCommand ucmd = new UnitCommand(UnitCommandType.MoveToPointWithDir);
				ucmd.targetPoint = antiTankInfantryLoc.position;
				ucmd.direction = antiTankInfantryLoc.rotation.eulerAngles.y;
				ucmd.intParam = 4;
				GameLogic.instance.AddGroupMovement(MovementGroup.CreateAIMovement(antiTankInfantry, ucmd));
			});
		});
	}
	/// <summary>
	/// The four objective fields are compared by reference in OnObjectiveCompleted and set to null
	/// once that objective completes.
	/// </summary>
	ServerUnit secondCutsceneBigBoat = null;
	internal ServerUnit thirdObjectiveBigBoat = null;
	internal Objective firstObjective = null;
	internal Objective secondObjective = null;
	internal Objective thirdObjective = null;
	internal Objective fourthObjective = null;
	/// <summary>
	/// Marks the objective successful and destroys it, then branches. The first lets Suribachi
	/// groups surrender normally and starts the second cutscene. The second queues cmdr08, whose
	/// end creates objective 3. The third and fourth play cmdr05 once the other is null, and its
	/// end triggers the ratings.
	/// </summary>
	internal void OnObjectiveCompleted(Objective objective)
	{
		SetObjectiveSuccess(objective);
		DestroyObjective(objective);

		if (objective == firstObjective)
		{
			// Let the Suribachi groups surrender normally again
			foreach (UnitGroup ug in GameLogic.instance.unitGroups.Values)
			{
				//group is not dead
				if (ug.GetActiveUnitCount(true) > 0)
				{
					//is an enemy group
					if (ug.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
					{
						//is the right group
						if (ug.name.Contains("Suribachi"))
						{
							ug.surrenderCourage = UnitGroup.CourageLevel.Normal;
						}
					}
				}
			}

			StartSecondCutscene(0);
			firstObjective = null;
		}
		else if (objective == secondObjective)
		{
			MissionChatter(Portrait.USMC_Commander, "a2_us05_cmdr03", 0f, 2f);

			//Second Commander chatter after 2nd objective done
			MissionChatter(Portrait.USMC_Commander, "a2_us05_cmdr08", 0f, 2f);

			secondObjective = null;
		}
		else if (objective == thirdObjective)
		{
			// If fourthObjective was never assigned, it is already null here, so finishing the
			// third alone plays cmdr05.
			if (fourthObjective == null)
				MissionChatter(Portrait.USMC_Commander, "a2_us05_cmdr05", 0f, 2f);

			thirdObjective = null;
		}
		else if (objective == fourthObjective)
		{
			if (thirdObjective == null)
				MissionChatter(Portrait.USMC_Commander, "a2_us05_cmdr05", 0f, 2f);

			fourthObjective = null;
		}
	}

	/// <summary>
	/// Finds the first marker key list containing the wiped group and removes the group from it.
	/// When that list empties, its marker is destroyed and the entry dropped. A group in no list is
	/// ignored. Mutating the key list is possible because List keys hash by reference.
	/// </summary>
	internal void HandleWipedUnitGroup(Dictionary<List<UnitGroup>, Marker> objectiveMarkers, UnitGroup wipedGroup)
	{
		List<UnitGroup> wipedGroups = null;

		foreach (List<UnitGroup> list in objectiveMarkers.Keys)
		{
			if (list.Contains(wipedGroup))
			{
				wipedGroups = list;
				break;
			}
		}

		if (wipedGroups == null)
		{
			return;
		}

		wipedGroups.Remove(wipedGroup);
		if (wipedGroups.Count <= 0)
		{
			objectiveMarkers[wipedGroups].Destroy();
			objectiveMarkers.Remove(wipedGroups);
		}
	}

	/// <summary>
	/// Collects every living enemy group whose name contains the pattern and places a small Attack
	/// marker at their combined center. The marker is stored under the new list, so each call adds
	/// a distinct key.
	/// </summary>
	internal void CreateObjectiveMarker(Dictionary<List<UnitGroup>, Marker> objectiveMarkers, Objective currentObjective, string unitGroupNamePattern)
	{
		List<UnitGroup> unitGroups = new List<UnitGroup>();

		//Add all the REAL unitGroups - The enemy groups we need to kill to complete the objective
		foreach (UnitGroup realUnitGroup in GameLogic.instance.unitGroups.Values)
		{
			//group is not dead
			if (realUnitGroup.GetActiveUnitCount(true) > 0)
			{
				//is an enemy group
				if (realUnitGroup.GetUnitGroupAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
				{
					//matches the name pattern
					if (realUnitGroup.name.Contains(unitGroupNamePattern))
					{
						unitGroups.Add(realUnitGroup);
					}
				}
			}
		}

		Vec2 markerPosition = (Vec2)MissionHelper.GetUnitGroupsCenter(unitGroups);

		objectiveMarkers.Add(unitGroups, currentObjective.AddMarker(markerPosition, MarkerType.Attack, MarkerSize.Small));
	}

	/// <summary>
	/// Distinct Player3 ground vehicles that reached L_obj2_ReinforcementArriveLoc; cleared when
	/// stage 3 starts.
	/// </summary>
	List<ServerUnit> arrivedUnits = new List<ServerUnit>();

	/// <summary>
	/// Counts each qualifying vehicle once; the seventh distinct arrival (count above 6) ends the
	/// second cutscene and disables the location so no further arrivals are counted.
	/// </summary>
	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (unit.prototype.IsGroundVehicle() && unit.state.player == PlayerId.Player3 && !arrivedUnits.Contains(unit))
		{
			//Second Cutscene Execution - Reinforcements
			if (locationName == "L_obj2_ReinforcementArriveLoc")
			{
				arrivedUnits.Add(unit);
				Debug.Log(string.Format(">>> Unit arrived: {0} <<<", unit.name));

				//If more than 6 units have arrived, end cutscene
				if (arrivedUnits.Count > 6)
				{
					StartSecondCutscene(3);
					arrivedUnits.Clear();

					DisableLocation(locationName);
				}
			}
		}
	}

	/// <summary>
	/// Routes the finished chatter code to the next mission step: cmdr06 ends the first cutscene,
	/// and cmdr02 starts second-cutscene stage 1. Two seconds after cmdr08 the third objective is
	/// created, and two seconds after cmdr05 victory is rated.
	/// </summary>
	internal override void OnChatterEnded()
	{
		string finishChatter = MissionHelper.instance.lastChatter.chatterCode;
		if (finishChatter == "a2_us05_cmdr06")
		{
			EndCutscene();
		}
		else if (finishChatter == "a2_us05_cmdr02")
		{
			StartSecondCutscene(1);
		}
		else if (finishChatter == "a2_us05_cmdr08")
		{
			DelayCall(2f, delegate()
			{
				CreateObjective<Addon2_US05_IwoJima_Obj3>("a2_us05_obj3");
			});
		}
		else if (finishChatter == "a2_us05_cmdr05")
		{
			DelayCall(2f, delegate()
			{
				MissionHelper.instance.RatingsAndVictory();
			});
		}
	}
}
