/*
 * Runs mission-level rules: defeat and victory checks, picking and wiping units, challenge-mode
 * upgrades, queued tutorial and voice-chatter requests, and multiplayer setup. InitMultiplayerGame
 * assigns teams, control types and generals, then calls CreateMultiplayerUnits for each human or
 * computer player. That method builds unit groups, spawns units through the CreateUnits and
 * CreateUnit helpers, adds AI defender groups, attaches skirmish AI and starts formations. Unit
 * deaths and capture changes call CheckTeamDefeat, OnCaptureFlag and OnCaptureZepelin, which end
 * the match or start and stop defeat timers on the Mission singleton. Tutorial, input-lock and
 * chatter requests are queued as events on GameLogic rather than applied here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kite;
using UnityEngine;

public class MissionHelper : MonoBehaviourSingleton<MissionHelper>
{
	/// <summary>
	/// Orders units for the Sort calls in the core-unit pickers. Armor units come first, then
	/// Vehicle units. Within the same type band, higher frontArmor comes first, and after that
	/// lower hp comes first. A negative result puts unit before otherUnit.
	/// </summary>
	internal class UnitComparer : IComparer<ServerUnit>
	{
		public int Compare(ServerUnit unit, ServerUnit otherUnit)
		{
			// The type tests only settle the order when exactly one side is in the band. When both
			// or neither side is Armor, the Vehicle tests run next, and only then the armor and hp
			// tie-breakers.
			if (unit.prototype.type == UnitType.Armor && otherUnit.prototype.type != UnitType.Armor)
			{
				return -1;
			}
			else if (unit.prototype.type != UnitType.Armor && otherUnit.prototype.type == UnitType.Armor)
			{
				return 1;
			}
			else if (unit.prototype.type == UnitType.Vehicle && otherUnit.prototype.type != UnitType.Vehicle)
			{
				return -1;
			}
			else if (unit.prototype.type != UnitType.Vehicle && otherUnit.prototype.type == UnitType.Vehicle)
			{
				return 1;
			}

			if (unit.prototype.frontArmor > otherUnit.prototype.frontArmor)
			{
				return -1;
			}
			else if (unit.prototype.frontArmor < otherUnit.prototype.frontArmor)
			{
				return 1;
			}

			// Ties on type and front armor fall to ascending hp, so among equally armored units
			// the most damaged one sorts first.
			float hp1 = unit.state.hp;
			float hp2 = otherUnit.state.hp;
			return hp1.CompareTo(hp2);
		}
	}
	
	/// <summary>
	/// Orders units for supply work in three bands: any tank subtype, then SP anti-tank, then SP
	/// artillery. Units in none of the bands compare equal (0), so their relative order is left to
	/// the sort.
	/// </summary>
	internal class UnitComparerForSupplyOperation : IComparer<ServerUnit>
	{
		public int Compare(ServerUnit unit, ServerUnit otherUnit)
		{
			// The three tank subtypes are OR-ed into one mask, so Utils.HasAnyFlag matches a unit
			// of any of them and all tanks share the first band.
			Subtype lightTank = Subtype.LightTank;
			lightTank |= Subtype.MediumTank;
			lightTank |= Subtype.HeavyTank;
			Subtype spAntiTank = Subtype.SPAntiTank;
			Subtype spArtillery = Subtype.SPArtillery;

			if (Utils.HasAnyFlag(unit.prototype.subtype, lightTank) && !Utils.HasAnyFlag(otherUnit.prototype.subtype, lightTank))
			{
				return -1;
			}
			else if (!Utils.HasAnyFlag(unit.prototype.subtype, lightTank) && Utils.HasAnyFlag(otherUnit.prototype.subtype, lightTank))
			{
				return 1;
			}
			
			if (Utils.HasAnyFlag(unit.prototype.subtype, spAntiTank) && !Utils.HasAnyFlag(otherUnit.prototype.subtype, spAntiTank))
			{
				return -1;
			}
			else if (!Utils.HasAnyFlag(unit.prototype.subtype, spAntiTank) && Utils.HasAnyFlag(otherUnit.prototype.subtype, spAntiTank))
			{
				return 1;
			}
			
			if (Utils.HasAnyFlag(unit.prototype.subtype, spArtillery) && !Utils.HasAnyFlag(otherUnit.prototype.subtype, spArtillery))
			{
				return -1;
			}
			else if (!Utils.HasAnyFlag(unit.prototype.subtype, spArtillery) && Utils.HasAnyFlag(otherUnit.prototype.subtype, spArtillery))
			{
				return 1;
			}

			return 0;
		}
	}

	/// <summary>
	/// Default delay passed to StartTutorial when the caller gives none.
	/// </summary>
	const float tutorialDefaultTimeDelay = 7f;
	internal ulong titleDelaySec = 5;
	/// <summary>
	/// OnUnitDied only triggers the single-player defeat while this stays true.
	/// </summary>
	internal bool playerDefeatEnabled = true;
	/// <summary>
	/// True while a chatter line has been sent and the queue is being played. MissionChatterEnqueue
	/// plays a line at once only when this is false.
	/// </summary>
	internal bool missionChatterUsed = false;
	/// <summary>
	/// The line most recently sent by MissionChatterDequeue, kept so
	/// StartLastMissionChatterAfterReload can resend it.
	/// </summary>
	internal VoiceChatter lastChatter = null;
	/// <summary>
	/// FIFO queue of chatter lines waiting to play. Index 0 is the next one out.
	/// </summary>
	internal List<VoiceChatter> missionChatter = new List<VoiceChatter>();
	/// <summary>
	/// One flag per TutorialServerEventType value, indexed by the enum value cast to int.
	/// </summary>
	bool[] currentServerEvents = new bool[Enum.GetValues(typeof(TutorialServerEventType)).Length];

	internal bool isMultiPlayerGame = false;
	internal bool isMultiPlayerTestGame = false;
	internal const PlayerId maxSkirmishTestPlayerId = PlayerId.Player4;

	internal static bool IsSkirmishTestMode()
	{
		return IsOldSkirmishTest() || IsDominationBuyingLogicTest();
	}

	internal static bool IsOldSkirmishTest()
	{
		return false;
	}

	internal static bool IsDominationBuyingLogicTest()
	{
		return false;
	}

	internal static bool IsClassicSkirmishTest()
	{
		return false;
	}
	
	internal void OnServerStart()
	{
	}

	/// <summary>
	/// Runs after a unit dies. In multiplayer, the dead unit's whole team is checked for defeat. In
	/// single player, the mission is lost only when a Player1 unit dies, defeat is enabled and
	/// Player1 has no units left.
	/// </summary>
	internal void OnUnitDied(ServerUnit unit)
	{
		if (isMultiPlayerGame)
		{
			CheckTeamDefeat(unit.team);
		}
		else if (unit.state.player == PlayerId.Player1 && playerDefeatEnabled)
		{
			//Check for defeat
			if (MonoBehaviourSingleton<Mission>.instance.GetPlayerUnitCount(PlayerId.Player1) == 0)
			{
				MonoBehaviourSingleton<Mission>.instance.Defeat();
			}
		}
	}

	/// <summary>
	/// Ends the match for team only when every chance of recovery is gone. Each check below returns
	/// early if the team can still come back, and only when all fail is MultiplayerGameEnd(team)
	/// called. The order matters: the cheap prestige test runs first and the full unit scans run
	/// later.
	/// </summary>
	internal void CheckTeamDefeat(TeamId team)
	{
		// Normal matches only. If any non-neutral player in the team can afford the paratrooper
		// plane, the team can still rebuild and is not defeated.
		if (Multiplayer.instance.lobbySettings.gameType == GameType.Normal) // Do not do the air unit or ability check for DOM-AS matches. Team defeat is only upon vehicle-infantry check.
		{
			for (int i = 0, imax = MonoBehaviourSingleton<GameLogic>.instance.players.Count; i < imax; ++i)
			{
				Player player = MonoBehaviourSingleton<GameLogic>.instance.players[i];
				if(player.team == team && player.control != Player.ControlType.Neutral)
				{
					if (player.GetAirSupportPrice(AircraftType.ParatrooperPlane) <= player.prestige)
					{
						return; //This team has enough prestige to buy the cheapest (which should be the parachutists) unit. Additional check might be needed for cases where the buyable airunit number is 0 at the match start.
					}
				}
			}
		}
		
		// Any living unit still counts as long as it is not suffering, or it carries a medkit.
		// Trains, explosives, neutral targets and zeppelins are skipped, so they never keep a team
		// alive.
		for (int i = 0, imax = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count; i < imax; ++i)
		{
			ServerUnit unit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];
			if(unit.IsTrain())
				continue;
			if(unit.IsExplosive())
				continue;
			if(unit.team == team && !unit.isDead && !unit.isDestroyed && !unit.IsNeutralTarget() && ! unit.IsZeppelin())
			{
				if(!unit.state.isSuffering || unit.state.resources.medkit) //You cannot win right from beginning if your units are dead 60 seconds later.
					return;
			}
		}
		
		if(Multiplayer.instance.lobbySettings.gameType == GameType.Normal)
		{
			// Even if your units are dead check if capture flag points, or potential (enough prestige) production queue is in progress
			for (int i = 0, imax = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count; i < imax; ++i)
			{
				ServerUnit unit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];
				// A prestige point fully captured by the team (captureState exactly 1) keeps it in
				// the game.
				if(unit.prototype.prestigeAmount > 0 && unit.team == team && unit.state.captureState == 1f)
				{
					return;
				}

				// For a factory fully held by the team, its owner survives if their prestige
				// covers any item in their general's cached factory list. Example: prestige 150
				// and items priced 200 and 120 means survival through the second item.
				if (unit.prototype.factoryType != FactoryType.None)
				{
					if (unit.team == team && unit.state.captureState == 1)
					{
						Player requestedBy = unit.GetPlayer();
						List<MultiplayerPrototype.FactoryItem> queue = MultiplayerPrototype.instance.generals[requestedBy.safeGeneralIndex].GetCachedFactory();
						for (int ub = 0, max = queue.Count; ub < max; ub++)
						{
							if (requestedBy.prestige >= queue[ub].price)
							{
								return;
							}
						}
					}

					// An order already prepared at any factory, by any player of this team and
					// with at least one item, also keeps the team alive. Empty slots in
					// preparedOrderByPlayer are null and are skipped.
					for (int j = 0, jmax = unit.state.preparedOrderByPlayer.Length; j < jmax; ++j)
					{
						if(unit.state.preparedOrderByPlayer[j] == null)
							continue;

						if(MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(unit.state.preparedOrderByPlayer[j].playerId).team == team && unit.state.preparedOrderByPlayer[j].items.Count > 0)
							return;
					}
				}
			}
		}
		
		MonoBehaviourSingleton<Mission>.instance.MultiplayerGameEnd(team);
	}

	internal void RatingsAndVictory()
	{
		MonoBehaviourSingleton<Mission>.instance.Victory();
	}

	/// <summary>
	/// Returns 0 on defeat and otherwise 1 to 3 stars. Each threshold is tested on its own.
	/// Example: thresholds 1000 and 2000 with a score of 1500 gives 1 + 1 = 2 stars, and a score of
	/// 2500 gives 3.
	/// </summary>
	internal int GetCurrentVictoryStarNumber()
	{
		int stars = 0;
		if (MetaGameSingleton<MetaGame>.instance.gameState != MetaGame.GameState.Defeat)
		{
			//definitely a win, at least 1 star
			stars++;

			//add up the stats
			int playerScore = MonoBehaviourSingleton<StatisticsSystem>.instance.GetTotalScore();
			if (playerScore >= MonoBehaviourSingleton<Mission>.instance.secondStarThreshold)
			{
				stars++;
			}
			if (playerScore >= MonoBehaviourSingleton<Mission>.instance.thirdStarThreshold)
			{
				stars++;
			}
		}
		return stars;
	}

	/// <summary>
	/// Sets hp to zero on each unit. An occupied building is skipped and its crew is wiped instead
	/// (recursively), so the building itself keeps its hp.
	/// </summary>
	internal static void WipeUnits(List<ServerUnit> units)
	{
		foreach (ServerUnit unit in units)
		{
			// Wipe the crew of occupied buildings instead of the building itself
			if (unit.IsBuilding() && unit.crewManager.GetActiveCrewNumber() > 0)
			{
				WipeUnits(unit.crewManager.units);
			}
			else
			{
				unit.state.hp = 0f;
			}
		}
	}

	internal static void WipeUnitGroup(UnitGroup unitGroup)
	{
		WipeUnits(unitGroup.units);
	}

	internal static void WipeUnitGroups(List<UnitGroup> unitGroups)
	{
		foreach (UnitGroup unitGroup in unitGroups)
		{
			WipeUnitGroup(unitGroup);
		}
	}

	/// <summary>
	/// Arithmetic mean of the units' server positions. An empty list returns Vector3.zero rather
	/// than dividing by zero.
	/// </summary>
	internal static Vector3 GetUnitsCenter(List<ServerUnit> units)
	{
		Vector3 center = Vector3.zero;
		foreach (ServerUnit unit in units)
		{
			center += unit.ServerPosition;
		}

		if (units.Count > 0)
		{
			center /= units.Count;
		}

		return center;
	}

	internal static Vector3 GetUnitsCenter(UnitGroup unitGroup)
	{
		return GetUnitsCenter(unitGroup.units);
	}

	internal static Vector3 GetUnitsCenter(string unitGroupName)
	{
		return GetUnitsCenter(MonoBehaviourSingleton<Mission>.instance.GetUnitGroup(unitGroupName));
	}

	/// <summary>
	/// Averages the centres of the groups, one vote per group whatever its size. An empty group
	/// adds Vector3.zero yet still counts. Example: centres (10,0,0) and (0,0,0) give (5,0,0).
	/// </summary>
	internal static Vector3 GetUnitGroupsCenter(List<UnitGroup> unitGroupList)
	{
		Vector3 center = Vector3.zero;
		foreach (UnitGroup unitGroup in unitGroupList)
		{
			center += GetUnitsCenter(unitGroup);
		}

		if (unitGroupList.Count > 0)
		{
			center /= unitGroupList.Count;
		}

		return center;
	}

	/// <summary>
	/// Prepares enemy unit groups for challenge mode. When challenge First is not active, every
	/// enemy group with active units and "_ChallangeMode" in its name is moved into the
	/// G_player2_CM_container group, and that group is then hidden. When it is active, the enemy
	/// groups get the upgrades below instead. Groups with no active units, or not enemy to Player1,
	/// are skipped in both cases.
	/// </summary>
	internal void ApplyChallangeModeOnEnemyUnits(bool applyGrenades = true, float grenadePercentage = 0.75f, bool applyTankUpgrades = true)
	{
		bool challangeActive = MonoBehaviourSingleton<Mission>.instance.GetCurrentChallenge() == ChallengeType.First;

		UnitGroup deploy = MonoBehaviourSingleton<Mission>.instance.GetUnitGroup("G_player2_CM_container");

		if (!challangeActive) // Hide units and disable upgrades if the challange mode is disabled
		{
			foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
			{
				if (unitGroup.GetActiveUnitCount() <= 0)
				{
					continue; //Skip unitgroups without any active units
				}

				if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
				{
					continue; //Skip friendly unitgroups
				}

				if (unitGroup.name.Contains("_ChallangeMode"))
				{
					string groupName = unitGroup.name;
					Debug.LogFormat("{0} has been hidden because challange mode is not active!", groupName);

					MonoBehaviourSingleton<Mission>.instance.MoveUnitsToAnotherGroup(unitGroup, deploy);
				}
			}

			// Hide unused makeshift unitgroup
			deploy.ShowUnitGroup(false);
		}
		else
		{
			foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
			{
				if (unitGroup.GetActiveUnitCount() <= 0)
				{
					continue; //Skip unitgroups without any active units
				}

				if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
				{
					continue; //Skip friendly unitgroups
				}

				// Both lists keep the group's unit order, so the grenade pass below equips the
				// first infantry units in that order.
				List<ServerUnit> combatVehicleList = unitGroup.units.Where(u => u.prototype.IsCombatVehicle()).ToList();
				List<ServerUnit> combatInfantryList = unitGroup.units.Where(u => u.prototype.subtype == Subtype.Rifle || u.prototype.subtype == Subtype.SMG).ToList();

				// Apply all upgrades
				if (applyTankUpgrades)
				{
					foreach (ServerUnit unit in combatVehicleList)
					{
						if (unit.prototype.canBeElite)
						{
							unit.state.elite = true;
						}
						unit.state.resources.repairkit = true;
						unit.state.resources.apcrAmmo = 3;
						unit.state.resources.smokeGrenade = 1;
						unit.state.camouflage = true;
						unit.state.armor2 = true;
					}
				}

				if (applyGrenades)
				{
					// Declared inside the group loop, so each enemy group gives out its own
					// satchel charge.
					bool satchelGiven = false;
					// Only the first RoundToInt(count * grenadePercentage) infantry are equipped.
					// Example: 5 units at 0.75 gives 3.75, which rounds to 4, so the fifth gets
					// nothing. Mathf.RoundToInt rounds .5 to even, so 6 × 0.75 = 4.5 gives 4.
					for (int i = 0; i < Mathf.RoundToInt(combatInfantryList.Count * grenadePercentage); ++i)
					{
						ServerUnit unit = combatInfantryList[i];
						if (unit.prototype.subtype == Subtype.Rifle)
						{
							unit.state.resources.grenade++;

							//Give a satchel charge to one soldier and enable grenades for the rest
							if (!satchelGiven)
							{
								unit.state.resources.satchelCharge++;
								satchelGiven = true;
							}
						}
						if (unit.prototype.subtype == Subtype.SMG)
						{
							unit.state.resources.grenadeAT++;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Returns null for an empty list. Otherwise one entry chosen with ServerRandom.
	/// </summary>
	internal static UnitPrototype GetRandomUnitPrototypeFromList(List<UnitPrototype> unitPrototypes)
	{
		if (unitPrototypes.Count <= 0)
		{
			return null;
		}

		int randomIndex = ServerRandom.Range(0, unitPrototypes.Count);
		return unitPrototypes[randomIndex];
	}

	/// <summary>
	/// Candidates are this player's living infantry and ground-vehicle units, excluding neutral
	/// targets and supply depots. They are sorted with UnitComparer and one is drawn from the front
	/// of the sorted list. Returns null when there are none.
	/// </summary>
	internal ServerUnit GetRandomCoreUnit(PlayerId player)
	{
		List<ServerUnit> unitList = new List<ServerUnit>();

		for (int i = 0, imax = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count; i < imax; ++i)
		{
			ServerUnit unit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];
			if (unit.isDead || unit.state.player != player || unit.IsNeutralTarget() || unit.IsSupplyDepot())
			{
				continue;
			}

			if (unit.IsInfantry() || unit.IsGroundVehicle())
			{
				unitList.Add(unit);
			}
		}

		UnitComparer comparer = new UnitComparer();
		unitList.Sort(comparer);

		if (unitList.Count == 0)
		{
			return null;
		}

		// The Mathf.Min bound keeps the draw inside the list when fewer than three candidates
		// exist.
		int randomIndex = ServerRandom.Range(0, Mathf.Min(3, unitList.Count)); // 3 same health unit
		return unitList[randomIndex];
	}

	/// <summary>
	/// Same filter and sort as GetRandomCoreUnit, but it always returns the first entry, so the
	/// result is repeatable for the same unit state.
	/// </summary>
	internal static ServerUnit GetFixCoreUnit(PlayerId player)
	{
		List<ServerUnit> unitList = new List<ServerUnit>();

		for (int i = 0, imax = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count; i < imax; ++i)
		{
			ServerUnit unit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];
			if (unit.isDead || unit.state.player != player || unit.IsNeutralTarget() || unit.IsSupplyDepot())
			{
				continue;
			}

			if (unit.IsInfantry() || unit.IsGroundVehicle())
			{
				unitList.Add(unit);
			}
		}

		UnitComparer comparer = new UnitComparer();
		unitList.Sort(comparer);

		if (unitList.Count == 0)
		{
			return null;
		}

		return unitList[0];
	}

	/// <summary>
	/// Location-limited variant: a unit counts only if its server position lies inside the named
	/// location.
	/// </summary>
	internal ServerUnit GetRandomCoreUnit(PlayerId player, string locationName)
	{
		Location loc = MonoBehaviourSingleton<GameLogic>.instance.GetLocation(locationName);
		List<ServerUnit> unitList = new List<ServerUnit>();

		for (int i = 0, imax = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count; i < imax; ++i)
		{
			ServerUnit unit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];
			if (unit.isDead || unit.state.player != player || unit.IsNeutralTarget() || unit.IsSupplyDepot())
			{
				continue;
			}

			bool inLoc = loc.IsInLocation(unit.ServerPosition);
			if (!inLoc)
			{
				continue;
			}

			if (unit.IsInfantry() || unit.IsGroundVehicle())
			{
				unitList.Add(unit);
			}
		}

		UnitComparer comparer = new UnitComparer();
		unitList.Sort(comparer);

		if (unitList.Count == 0)
		{
			return null;
		}

		int randomIndex = ServerRandom.Range(0, Mathf.Min(3, unitList.Count)); // 3 same health unit
		return unitList[randomIndex];
	}

	/// <summary>
	/// Out-of-range enum values read as inactive and do not throw.
	/// </summary>
	internal bool IsServerEventActive(TutorialServerEventType type)
	{
		int index = (int)type;
		if (index < 0 || index >= currentServerEvents.Length)
		{
			return false;
		}

		return currentServerEvents[(int)type];
	}

	/// <summary>
	/// If the index is past the current array, the array is reallocated to the enum-value count and
	/// the existing flags are copied before setting this one.
	/// </summary>
	internal void EnableServerEvent(TutorialServerEventType type)
	{
		int index = (int)type;
		if (index < 0)
		{
			return;
		}

		if (index >= currentServerEvents.Length)
		{
			bool[] newServerEvents = new bool[Enum.GetValues(typeof(TutorialServerEventType)).Length];
			System.Array.Copy(currentServerEvents, newServerEvents, currentServerEvents.Length);
			currentServerEvents = newServerEvents;
		}

		currentServerEvents[(int)type] = true;
	}

	internal void DisableServerEvent(TutorialServerEventType type)
	{
		int index = (int)type;
		if (index < 0 || index >= currentServerEvents.Length)
		{
			return;
		}

		currentServerEvents[(int)type] = false;
	}

	/// <summary>
	/// This and the following tutorial and input methods do not act directly. Each queues the
	/// matching event on GameLogic for whatever handles those events.
	/// </summary>
	internal void StartTutorialPopup(string text, string fileName)
	{
		MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnStartTutorialPopupEvent(text, fileName));
	}

	internal void StartTutorial(TutorialType type, bool hardcore = false, float delay = tutorialDefaultTimeDelay)
	{
		MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnStartTutorialEvent(type, hardcore, delay));
	}

	internal void StartTutorial(TutorialType type, string param, bool hardcore, float delay = tutorialDefaultTimeDelay)
	{
		MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnStartTutorialEvent(type, hardcore, param, delay));
	}

	internal void FlashUIButton(InGameUI.CommandButtonType type, bool state)
	{
		MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnFlashUIButtonEvent(type, state));
	}

	internal void LockCameraInput(bool state)
	{
		MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnLockCameraInputEvent(state));
	}

	internal void LockGameInput(bool state)
	{
		MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnLockGameInputEvent(state));
	}

	internal void StopTutorial()
	{
		MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnStopTutorialEvent());
	}

	/// <summary>
	/// Resends lastChatter only while a chatter sequence is in progress, so that after a reload the
	/// line being played is heard again.
	/// </summary>
	internal void StartLastMissionChatterAfterReload()
	{
		if (missionChatterUsed)
		{
			MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnMissionChatterEvent(lastChatter.portraitType, lastChatter.chatterCode, lastChatter.voiceMode, lastChatter.preDelay, missionChatter.Count == 0, lastChatter.postDelay));
		}
	}

	/// <summary>
	/// Plays the next queued line. When the queue is empty, it clears missionChatterUsed so the
	/// next MissionChatterEnqueue starts playback at once. The event's isLast argument is true when
	/// this line emptied the queue.
	/// </summary>
	internal void MissionChatterDequeue()
	{
		if (missionChatter.Count == 0)
		{
			missionChatterUsed = false;
			return;
		}
		
		lastChatter = missionChatter[0];
		missionChatter.RemoveAt(0);
		MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnMissionChatterEvent(lastChatter.portraitType, lastChatter.chatterCode, lastChatter.voiceMode, lastChatter.preDelay, missionChatter.Count == 0, lastChatter.postDelay));

		// In autotest runs, a 10-second timer calls Mission.ChatterEnded, so the run does not wait
		// on real voice playback.
		if (MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled)
		{
			MonoBehaviourSingleton<Mission>.instance.StartTimer("_AutoTestMissionChatterEnded", 10f, MonoBehaviourSingleton<Mission>.instance.ChatterEnded);
		}
	}

	/// <summary>
	/// The order matters. The line is added first, so a call to Dequeue from here finds it and
	/// plays it right away. The flag is set only afterwards. Example: with an idle queue, enqueuing
	/// A plays A at once; enqueuing B while A is running leaves B waiting at index 0.
	/// </summary>
	internal void MissionChatterEnqueue(Portrait portraitType, string chatterCode, MissionVoiceMode voiceMode, float preDelay = 0.0f, float postDelay = 2.0f)
	{
		VoiceChatter chatter = new VoiceChatter(portraitType, chatterCode, voiceMode, preDelay, postDelay);
		missionChatter.Add(chatter);
		if (!missionChatterUsed)
		{
			MissionChatterDequeue();
		}
		missionChatterUsed = true;
	}

	/// <summary>
	/// Creates each prototype at the location in list order. With LoadInfantryUnitsToTransport set,
	/// each Transporter becomes the current transport, and the infantry that follow are loaded into
	/// it and left out of the returned list. Any other unit clears the current transport. Example:
	/// [truck, rifle, rifle, tank, rifle] returns truck, tank and rifle, with two rifles inside the
	/// truck.
	/// </summary>
	internal List<ServerUnit> CreateUnits(List<UnitPrototype> units, string locationName, string groupName, PlayerId player, Mission.CreateUnitFlags createUnitFlags = Mission.CreateUnitFlags.None)
	{
		List<ServerUnit> destList = new List<ServerUnit>();
		bool loadToTransport = Utils.HasFlag(createUnitFlags, Mission.CreateUnitFlags.LoadInfantryUnitsToTransport);
		ServerUnit transport = null;
		for (int i = 0, imax = units.Count; i < imax; ++i)
		{
			ServerUnit createdUnit = MonoBehaviourSingleton<Mission>.instance.CreateUnit(units[i], locationName, player, groupName, createUnitFlags);
			if (loadToTransport && createdUnit.prototype.subtype == Subtype.Transporter)
			{
				transport = createdUnit; //Create all trucks first and then load infantry, if any
				destList.Add(createdUnit);
			}
			else if (loadToTransport && createdUnit.prototype.IsInfantry() && transport != null)
			{
				transport.crewManager.AddUnit(createdUnit);
				transport.AddEvent(new OnLoadUnit(createdUnit));
				MonoBehaviourSingleton<SkillSystem>.instance.UnitCreated(createdUnit);
			}
			else
			{
				transport = null;
				destList.Add(createdUnit);
			}
		}

		return destList;
	}

	/// <summary>
	/// Expands each list member into count separate units. Members with no prototype or a count of
	/// zero or less are skipped.
	/// </summary>
	internal List<ServerUnit> CreateUnits(MultiplayerUnitList unitList, string locationName, string groupName, PlayerId player, Mission.CreateUnitFlags createUnitFlags = Mission.CreateUnitFlags.None)
	{
		List<ServerUnit> destList = new List<ServerUnit>();
		for (int i = 0, imax = unitList.units.Length; i < imax; ++i)
		{
			MultiplayerUnitList.UnitListMember unitSource = unitList.units[i];
			if (unitSource.prototype == null || unitSource.count <= 0)
			{
				continue;
			}
			for (int j = 0; j < unitSource.count; ++j)
			{
				destList.Add(CreateUnit(unitSource, locationName, groupName, player, createUnitFlags));
			}
		}

		return destList;
	}

	internal List<ServerUnit> CreateUnits(List<MultiplayerUnitList.UnitListMember> unitList, string locationName, string groupName, PlayerId player, Mission.CreateUnitFlags createUnitFlags = Mission.CreateUnitFlags.None)
	{
		List<ServerUnit> destList = new List<ServerUnit>();
		for (int i = 0, imax = unitList.Count; i < imax; ++i)
		{
			MultiplayerUnitList.UnitListMember unitSource = unitList[i];
			if (unitSource.prototype == null || unitSource.count <= 0)
			{
				continue;
			}
			for (int j = 0; j < unitSource.count; ++j)
			{
				destList.Add(CreateUnit(unitSource, locationName, groupName, player, createUnitFlags));
			}
		}

		return destList;
	}

	/// <summary>
	/// Creates the main unit, then count copies of each crew entry loaded into it. The crew are
	/// reported to SkillSystem and are not returned, only the main unit is. Returns null, with an
	/// error logged, when the main unit cannot be created.
	/// </summary>
	internal ServerUnit CreateUnit(MultiplayerUnitList.UnitListMember unitSource, string locationName, string groupName, PlayerId player, Mission.CreateUnitFlags createUnitFlags)
	{
		ServerUnit createdUnit = MonoBehaviourSingleton<Mission>.instance.CreateUnit(unitSource.prototype, locationName, player, groupName, createUnitFlags);
		if (createdUnit == null)
		{
			Debug.LogError("Failed to create the multiplayer unit " + unitSource.prototype.name);
			return null;
		}
		
		for (int i = 0, imax = unitSource.crew.Length; i < imax; ++i)
		{
			MultiplayerUnitList.UnitData crew = unitSource.crew[i];
			for (int j = 0; j < crew.count; ++j)
			{
				// The load flag is OR-ed into the caller's flags for crew members only.
				ServerUnit createdCrew = MonoBehaviourSingleton<Mission>.instance.CreateUnit(crew.prototype, locationName, player, groupName, createUnitFlags | Mission.CreateUnitFlags.LoadInfantryUnitsToTransport);
				createdUnit.crewManager.AddUnit(createdCrew);
				createdUnit.AddEvent(new OnLoadUnit(createdCrew));
				MonoBehaviourSingleton<SkillSystem>.instance.UnitCreated(createdCrew);
			}
		}
		
		return createdUnit;
	}

	/// <summary>
	/// Marks the game as multiplayer, then sets up players in one of several modes: autotest, test
	/// configurations, a multiplayer test game, or lobby slots. After that it spawns units for each
	/// human or computer player.
	/// </summary>
	internal void InitMultiplayerGame()
	{
		isMultiPlayerGame = true;
		Multiplayer.instance.IsMultiplayerGame = true;
		
		MetaGameSingleton<PlayerProfile>.instance.InitMultiSkillTree();

		if(MetaGameSingleton<MetaGame>.instance.autoTestState == AutoTestState.SkirmishTest)
		{
			int id = MultiplayerPrototype.instance.generals.ElementAt(0).GID;
			SetupPlayer(PlayerId.Player1, TeamId.Team1, Player.ControlType.Computer, id);
			SetupPlayer(PlayerId.Player2, TeamId.Team2, Player.ControlType.Computer, id);
		}
		if (IsOldSkirmishTest())
		{
			MonoBehaviourSingleton<Mission>.instance.SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
			MonoBehaviourSingleton<Mission>.instance.SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
			MonoBehaviourSingleton<Mission>.instance.SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
			MonoBehaviourSingleton<Mission>.instance.SetPlayerTeam(PlayerId.Player4, TeamId.Team2);
			MonoBehaviourSingleton<Mission>.instance.SetPlayerTeam(PlayerId.Player5, TeamId.Team2);
			MonoBehaviourSingleton<Mission>.instance.SetPlayerTeam(PlayerId.Player6, TeamId.Team2);
			MonoBehaviourSingleton<Mission>.instance.SetPlayerTeam(PlayerId.Player7, TeamId.Team2);
			MonoBehaviourSingleton<Mission>.instance.SetPlayerTeam(PlayerId.Player8, TeamId.Team2);
			
			MonoBehaviourSingleton<Mission>.instance.SetPlayerNation(PlayerId.Player1, Nation.German);
			MonoBehaviourSingleton<Mission>.instance.SetPlayerNation(PlayerId.Player2, Nation.German);
			MonoBehaviourSingleton<Mission>.instance.SetPlayerNation(PlayerId.Player3, Nation.German);
			MonoBehaviourSingleton<Mission>.instance.SetPlayerNation(PlayerId.Player4, Nation.German);
			MonoBehaviourSingleton<GameLogic>.instance.players[0].generalType = GeneralType.Infantry;
			MonoBehaviourSingleton<GameLogic>.instance.players[1].generalType = GeneralType.Infantry;
			MonoBehaviourSingleton<GameLogic>.instance.players[2].generalType = GeneralType.Tank;
			MonoBehaviourSingleton<GameLogic>.instance.players[3].generalType = GeneralType.Tank;
		}
		else if (IsDominationBuyingLogicTest())
		{
			int id = MultiplayerPrototype.instance.generals.ElementAt(0).GID;
			SetupPlayer(PlayerId.Player1, TeamId.Team1, Player.ControlType.Computer, id);
			SetupPlayer(PlayerId.Player3, TeamId.Team1, Player.ControlType.Computer, id);

			SetupPlayer(PlayerId.Player2, TeamId.Team2, Player.ControlType.Computer, id);
		}
		else if (isMultiPlayerTestGame)
		{
			// Test game: Player1 is human on Team1 and every other slot is a normal computer. Even
			// indices join Team1 and odd ones Team2, so index 1 joins Team2 and index 2 joins
			// Team1.
			int id = MultiplayerPrototype.instance.generals.ElementAt(0).GID;
			SetupPlayer(PlayerId.Player1, TeamId.Team1, Player.ControlType.Human, id);
			int totalPlayerCnt = Multiplayer.instance.GetPlayerSlotCount();
			for (int i = 1, imax = totalPlayerCnt; i < imax; ++i)
			{
				Multiplayer.instance.lobbySettings.slots[i].state = MultiplayerLobby.SlotState.ComputerNormal;
				SetupPlayer((PlayerId)i, i % 2 == 0 ? TeamId.Team1 : TeamId.Team2, Player.ControlType.Computer, id);
			}
		}
		else if (MetaGameSingleton<MetaGame>.instance.autoTestState != AutoTestState.SkirmishTest)
		{
			// A game set up in the lobby: each slot's player with its team, general and difficulty;
			// the players of the other slots (open, closed, disabled, neutral) take no part.
			MultiplayerLobby lobby = Multiplayer.instance.lobbySettings;
			for (int i = 0; i < lobby.slots.Length; ++i)
			{
				if (lobby.IsHuman(i) || lobby.IsComputer(i))
				{
					Player player = SetupPlayer((PlayerId)i, lobby.slots[i].team, lobby.IsHuman(i) ? Player.ControlType.Human : Player.ControlType.Computer, lobby.slots[i].selectedGeneralID);
					if (lobby.IsComputer(i))
						player.aiStrength = (Player.AIStrength)(lobby.slots[i].state - MultiplayerLobby.SlotState.ComputerEasy);
				}
			}
			// Any player whose slot is out of range or not human or computer becomes Neutral, so
			// the spawn loop below and CheckTeamDefeat ignore it.
			foreach (Player player in MonoBehaviourSingleton<GameLogic>.instance.players)
			{
				if ((int)player.ident >= lobby.slots.Length || !(lobby.IsHuman((int)player.ident) || lobby.IsComputer((int)player.ident)))
					player.control = Player.ControlType.Neutral;
			}
		}

		// Create units for each player
		for (int i = 0, max = 8; i < max; ++i)
		{
			if (IsOldSkirmishTest())
			{
				if (i >= 4)
				{
					break;
				}

				if (i == -1)
				{
					MonoBehaviourSingleton<GameLogic>.instance.players[i].control = Player.ControlType.Human;
				}
				else
				{
					MonoBehaviourSingleton<GameLogic>.instance.players[i].control = Player.ControlType.Computer;
				}
			}
			else 
			{
				// Stops at the player count and skips players who are neither human nor computer.
				// Skills are re-initialised after each player's units are created.
				if (i >= MonoBehaviourSingleton<GameLogic>.instance.players.Count)
				{
					break;
				}
				
				if (MonoBehaviourSingleton<GameLogic>.instance.players[i].control != Player.ControlType.Human && MonoBehaviourSingleton<GameLogic>.instance.players[i].control != Player.ControlType.Computer)
				{
					continue;
				}
			}

			CreateMultiplayerUnits(i);
			MonoBehaviourSingleton<SkillSystem>.instance.InitMultiSkills();
		}
	}

	/// <summary>
	/// Team is set first, then control and general, and OnCreatePlayer is called last. The PlayerId
	/// value is used directly as the index into players.
	/// </summary>
	Player SetupPlayer(PlayerId playerID, TeamId team, Player.ControlType controlType, int generalID)
	{
		MonoBehaviourSingleton<Mission>.instance.SetPlayerTeam(playerID, team);

		int playerIdx = (int)playerID;
		Player player = MonoBehaviourSingleton<GameLogic>.instance.players[playerIdx];
		player.control = controlType;
		player.SetMultiplayerGeneral(generalID);
		MonoBehaviourSingleton<GameLogic>.instance.OnCreatePlayer(player.ident);
		return player;
	}

	/// <summary>
	/// Builds all of one player's starting forces around the start location named from the 1-based
	/// player number. Example: playerIdx 0 uses "L_p1_Starter". Each batch of units is marked on
	/// the blockmap as it is created, and all marks stay until every batch has been placed. After
	/// that the groups get AI and a starting formation.
	/// </summary>
	void CreateMultiplayerUnits(int playerIdx)
	{
		PlayerId playerId = (PlayerId)playerIdx;
		Player player = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(playerId);
		MultiplayerGeneral general = MultiplayerPrototype.instance.generals[player.safeGeneralIndex];
		List<ServerUnit> createdUnits = new List<ServerUnit>();

		// Find skirmish AI prefab.
		SkirmishAIPrototype skirmishAI = general.skirmishAI;
			
		// Find all locations and create unit groups.
		List<UnitGroup> unitGroupList = new List<UnitGroup>();

		// Create main group.
		string group;
		string location = "L_p" + (playerIdx + 1) + "_Starter";
		Location loc = MonoBehaviourSingleton<GameLogic>.instance.GetLocation(location);
		List<ServerUnit> units = new List<ServerUnit>();
		// Regular and special starting units are merged so they spawn together into the main
		// group.
		List<MultiplayerUnitList.UnitListMember> allUnits = new List<MultiplayerUnitList.UnitListMember>(general.startingUnits.units);
		allUnits.AddRange(general.startingSpecialUnits.units);
		UnitGroup mainGroup = CreateUnitGroup("UnitGroup_p" + (playerIdx + 1) + "_main", skirmishAI.mainUnitGroupPrefab, location);
		unitGroupList.Add(mainGroup);
		units = CreateUnits(allUnits, location, mainGroup.gameObject.name, playerId, Mission.CreateUnitFlags.FindNonOccupiedSpace);
		MarkUnitsToBlockmap(units, ref createdUnits);

		// Human players' groups are set to Dumb. AI players also get a support group, which takes
		// the repair and supply trucks out of the main group.
		if (player.control == Player.ControlType.Human) // Dumb the group.
		{
			mainGroup.type = UnitGroup.UnitGroupType.Dumb;
		}
		// Create support group if it is an ai player.
		if (player.control != Player.ControlType.Human)
		{
			UnitGroup supportGroup = CreateUnitGroup("UnitGroup_p" + (playerIdx + 1) + "_support", skirmishAI.supportUnitGroupPrefab, location);
			unitGroupList.Add(supportGroup);
			
			//Move repair trucks and supply trucks to support group
			foreach (ServerUnit unit in units) 
			{
				if (unit.prototype.subtype == Subtype.Repair || unit.prototype.subtype == Subtype.Supply) 
				{
					mainGroup.RemoveUnit(unit);
					supportGroup.AddUnit(unit);
				}
			}
		}

		// Create helper support group for bots that support their human teammates.
		if (player.control == Player.ControlType.Human)
		{
			// Human players also get a helper group built from the help-request prefab.
			player.skirmishHelperGroup = CreateUnitGroup("UnitGroup_p" + (playerIdx + 1) + "_Helper", MultiplayerPrototype.instance.helpRequest.helperUnitGroupPrefab, location);
		}
		// Find all scout groups.
		if (player.aiStrength == Player.AIStrength.Hard)
		{
			// Gather all all units from all scout groups.
			List<MultiplayerUnitList.UnitListMember> infantryUnits = new List<MultiplayerUnitList.UnitListMember>();
			List<MultiplayerUnitList.UnitListMember> nonInfantryUnits = new List<MultiplayerUnitList.UnitListMember>();
			MultiplayerUnitList unitList = null;
			for (int i = 0, imax = general.startingScoutGroups.Length; i < imax; ++i)
			{
				MultiplayerUnitList subList = general.startingScoutGroups[i];
				if (subList == null)
				{
					continue;
				}
				if (unitList == null)
				{
					unitList = subList;
				}
				foreach (MultiplayerUnitList.UnitListMember member in subList.units)
				{
					if (member.prototype.IsInfantry())
					{
						infantryUnits.Add(member);
					}
					else
					{
						nonInfantryUnits.Add(member);
					}
				}
			}
				
			// Create main scout group.
			if (unitList != null)
			{
				group = "UnitGroup_p" + (playerIdx + 1) + "_scout_1";
				GameObject scoutGroup = UnityEngine.Object.Instantiate(skirmishAI.scoutUnitGroupPrefab) as GameObject;
				scoutGroup.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.unitStore.transform;
				scoutGroup.name = group;
				UnitGroup unitGroup = scoutGroup.GetComponent<UnitGroup>();
				unitGroup.name = group;

				if (player.control == Player.ControlType.Human) // Dumb the group.
				{
					unitGroup.type = UnitGroup.UnitGroupType.Dumb;
				}
					
				// Create new location for the infantry units of the main scout group.
				string scoutLocation = "L_p" + (playerIdx + 1) + "_Starter_Scout_1";
				GameObject scoutLocGo = UnityEngine.Object.Instantiate(MultiplayerPrototype.instance.startLocationPrefab) as GameObject;
				Location scoutLoc = scoutLocGo.GetComponent<Location>();
				scoutLocGo.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.design.transform;
				Vector3 groupOffset = (Vector3)unitList.groupOffset;
				// The offset is in the start location's local frame. Example: a 90° yaw turns the
				// offset (0,0,10) into (10,0,0) in world space.
				Vector3 scoutLocPos = loc.position + loc.rotation * groupOffset;
				scoutLocGo.transform.position = scoutLocPos;
				scoutLocGo.transform.rotation = loc.rotation;
				scoutLoc.name = scoutLocation;
				scoutLoc.position = scoutLocPos;
				scoutLoc.rotation = loc.rotation;
				MonoBehaviourSingleton<GameLogic>.instance.locations.Add(scoutLoc.name, scoutLoc);
				unitGroup.basePosition = (Vec2)scoutLocPos;
				// Create the non infantry units of the main scout group.
				if (nonInfantryUnits.Count > 0)
				{
					units = CreateUnits(nonInfantryUnits, location, mainGroup.gameObject.name, playerId, Mission.CreateUnitFlags.FindNonOccupiedSpace);
					MarkUnitsToBlockmap(units, ref createdUnits);
				}
				MonoBehaviourSingleton<GameLogic>.instance.AddUnitGroup(group, unitGroup);

				// Create the infantry units of the main scout group
				units = CreateUnits(infantryUnits, scoutLocation, scoutGroup.name, playerId, Mission.CreateUnitFlags.FindNonOccupiedSpace);
				MarkUnitsToBlockmap(units, ref createdUnits);
				unitGroupList.Add(unitGroup);
			}
		}
		else
		{
			// Create scout groups.
			for (int i = 0, imax = general.startingScoutGroups.Length; i < imax; ++i)
			{
				MultiplayerUnitList scout = general.startingScoutGroups[i];
				if (scout == null)
				{
					continue;
				}

				// Creat the scout group.
				group = "UnitGroup_p" + (playerIdx + 1) + "_scout_" + (i + 1);
				GameObject scoutGroup = UnityEngine.Object.Instantiate(skirmishAI.scoutUnitGroupPrefab) as GameObject;
				scoutGroup.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.unitStore.transform;
				scoutGroup.name = group;
				UnitGroup unitGroup = scoutGroup.GetComponent<UnitGroup>();
				scoutGroup.name = group;
				if (MonoBehaviourSingleton<GameLogic>.instance.players[playerIdx].control == Player.ControlType.Human) // Dumb the group.
				{
					unitGroup.type = UnitGroup.UnitGroupType.Dumb;
				}

				// Create new location for the scout group.
				string scoutLocation = "L_p" + (playerIdx + 1) + "_Starter_Scout_" + (i + 1);
				GameObject scoutLocGo = UnityEngine.Object.Instantiate(MultiplayerPrototype.instance.startLocationPrefab) as GameObject;
				Location scoutLoc = scoutLocGo.GetComponent<Location>();
				scoutLocGo.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.design.transform;
				Vector3 groupOffset = (Vector3)scout.groupOffset;
				Vector3 scoutLocPos = loc.position + loc.rotation * groupOffset;
				scoutLocGo.transform.position = scoutLocPos;
				scoutLocGo.transform.rotation = loc.rotation;
				scoutLoc.name = scoutLocation;
				scoutLoc.position = scoutLocPos;
				scoutLoc.rotation = loc.rotation;
				MonoBehaviourSingleton<GameLogic>.instance.locations.Add(scoutLoc.name, scoutLoc);
				unitGroup.basePosition = (Vec2)scoutLocPos;
				MonoBehaviourSingleton<GameLogic>.instance.AddUnitGroup(group, unitGroup);

				// Create units.
				units = CreateUnits(scout, scoutLocation, scoutGroup.name, playerId, Mission.CreateUnitFlags.FindNonOccupiedSpace);
				MarkUnitsToBlockmap(units, ref createdUnits);
				unitGroupList.Add(unitGroup);
			}
		}

		// For AI players, defender groups are made at capture points (Normal) or ClassicZeppelin
		// units (Classic). The group name includes the team, so the ContainsKey check lets only
		// the first AI of a team create each one, and only that player's unitGroupList receives
		// it.
		if (player.control != Player.ControlType.Human)
		{
			for (int i = 0, imax = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count; i < imax; ++i)
			{
				ServerUnit unit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];
				if(Multiplayer.instance.lobbySettings.gameType == GameType.Normal && unit.prototype.subtype == Subtype.Captureable)
				{
					group = "UnitGroup_p" + player.team + "_defender_" + unit.name;
					if(!MonoBehaviourSingleton<GameLogic>.instance.unitGroups.ContainsKey(group))
					{
						GameObject defenderGroup = UnityEngine.Object.Instantiate(skirmishAI.defenderUnitGroupPrefab) as GameObject;
						defenderGroup.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.unitStore.transform;
						defenderGroup.transform.position = unit.ServerPosition;
						defenderGroup.name = group;
						UnitGroup unitGroup = defenderGroup.GetComponent<UnitGroup>();
						unitGroup.basePosition = (Vec2)unit.ServerPosition;
						unitGroup.name = group;
						MonoBehaviourSingleton<GameLogic>.instance.AddUnitGroup(group, unitGroup);
						unitGroupList.Add(unitGroup);
					}
				}
				else if (Multiplayer.instance.lobbySettings.gameType == GameType.Classic && unit.prototype.type == UnitType.ClassicZeppelin)
				{
					group = "UnitGroup_" + player.team + "_defender_" + unit.name;
					if( !MonoBehaviourSingleton<GameLogic>.instance.unitGroups.ContainsKey(group) )
					{
						GameObject defenderGroup = UnityEngine.Object.Instantiate(skirmishAI.defenderUnitGroupPrefab) as GameObject;
						defenderGroup.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.unitStore.transform;
						defenderGroup.transform.position = unit.ServerPosition;
						defenderGroup.name = group;
						UnitGroup unitGroup = defenderGroup.GetComponent<UnitGroup>();
						unitGroup.basePosition = (Vec2)unit.ServerPosition;
						unitGroup.name = group;
						MonoBehaviourSingleton<GameLogic>.instance.AddUnitGroup(group, unitGroup);
						unitGroupList.Add(unitGroup);
					}
				}
			}
		}

		// Removes the temporary Dynamic marks of every unit created above in one pass, after all
		// placements are done.
		UnMarkUnitsFromBlockmap(createdUnits);

		// Attach skirmish AI.
		SkirmishAI ai = null;
		// Only computer players get a skirmish AI. A game type other than Normal or Classic leaves
		// ai null, and InitMultiplayer is then skipped.
		if (player.control == Player.ControlType.Computer) 
		{
			switch (Multiplayer.instance.lobbySettings.gameType)
			{
				case GameType.Normal:
					ai = MonoBehaviourSingleton<GameLogic>.instance.GetCreateNormalSkirmishAI(player.team, unitGroupList);
					break;

				case GameType.Classic:
					ai = MonoBehaviourSingleton<GameLogic>.instance.GetCreateClassicSkirmishAI(player.team, unitGroupList);
					break;
			}
		}
		if(ai != null)
		{
			player.InitMultiplayer(skirmishAI, ai);
		}
		
		// Start formation
		for (int i = 0, imax = unitGroupList.Count; i < imax; ++i)
		{
			InitFormation(unitGroupList[i], (Vector3)unitGroupList[i].basePosition, loc.rotation.eulerAngles.y);
		}
	}

	/// <summary>
	/// Resolves the location by name and uses its position as the group's base position.
	/// </summary>
	public static UnitGroup CreateUnitGroup(string groupName, GameObject prefab, string locationName)
	{
		Location loc = MonoBehaviourSingleton<GameLogic>.instance.GetLocation(locationName);
		return CreateUnitGroup(groupName, prefab, loc.position);
	}

	/// <summary>
	/// Instantiates the prefab under the unit store, gives both the GameObject and the UnitGroup
	/// the same name, and registers the group with GameLogic under that name.
	/// </summary>
	public static UnitGroup CreateUnitGroup(string groupName, GameObject prefab, Vector3 basePosition)
	{
		UnitGroup unitGroup = null;
		GameObject instance = UnityEngine.Object.Instantiate(prefab) as GameObject;
		instance.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.unitStore.transform;
		instance.name = groupName;
		unitGroup = instance.GetComponent<UnitGroup>();
		unitGroup.name = groupName;
		unitGroup.basePosition = (Vec2)basePosition;
		MonoBehaviourSingleton<GameLogic>.instance.AddUnitGroup(groupName, unitGroup);
		return unitGroup;
	}

	void InitFormation(UnitGroup unitGroup, Vector3 position, float direction)
	{
		// First we need to make sure the formation will start moving towards the correct location.
		// So send a PGM_SET_TARGET_POINT command with the correct location and direction.
		UnitCommand command = new UnitCommand(UnitCommandType.AttackMoveToPointWithDir);
		command.targetPoint = position;
		command.direction = direction;
		command.flags |= UnitGroup.GetCommandFlags(MoveMode.Directional);
		command.flags |= CommandFlags.ForceGroupFormation;
		MovementGroup formationGroup = MovementGroup.CreateMultiplayerGroup(unitGroup.units, command, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.blockMapForGhost);
		formationGroup.InitFormation();
	}
	
	/// <summary>
	/// Marks each unit's footprint as Dynamic and appends it to createdUnits. The same list is
	/// later passed to UnMarkUnitsFromBlockmap to clear the marks.
	/// </summary>
	void MarkUnitsToBlockmap(List<ServerUnit> units, ref List<ServerUnit> createdUnits)
	{
		for (int i = 0, imax = units.Count; i < imax; ++i)
		{
			ServerUnit unit = units[i];
			MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.MarkBlockmap((Vec2)unit.ServerPosition, unit.prototype.unitSize, BlockMap.EBlockFlag.Dynamic);
			createdUnits.Add(unit);
		}
	}

	internal void UnMarkUnitsFromBlockmap(List<ServerUnit> units)
	{
		for (int i = 0, imax = units.Count; i < imax; ++i)
		{
			ServerUnit unit = units[i];
			MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.UnmarkBlockmap((Vec2)unit.ServerPosition, unit.prototype.unitSize, BlockMap.EBlockFlag.Dynamic);
		}
	}
	
	void UnMarkUnitFromBlockmap(ServerUnit unit)
	{
		MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.UnmarkBlockmap((Vec2)unit.ServerPosition, unit.prototype.unitSize, BlockMap.EBlockFlag.Dynamic);
	}

	// CAPTURE
	internal void OnCaptureFlag(ServerUnit unit)
	{
		if (!Multiplayer.instance.IsMultiplayerGame)
		{
			return;
		}

		if (unit.prototype.subtype != Subtype.Captureable || unit.prototype.prestigeAmount == 0)
		{
			return;
		}
		
		bool defeat = true;
		TeamId team = unit.team;

		for (int i = 0, imax = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count; i < imax; ++i)
		{
			ServerUnit otherUnit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];
			if(otherUnit.prototype.subtype != Subtype.Captureable || otherUnit.prototype.prestigeAmount == 0)
				continue;
			if(otherUnit.team != team || otherUnit.state.captureState < 1f)
			{
				defeat = false;
				break;
			}
		}
		
		//Defeat
		if(defeat)
			((MP)MonoBehaviourSingleton<Mission>.instance).StartDefeatTimer(unit.team == TeamId.Team1 ? TeamId.Team2 : TeamId.Team1);
		else
			((MP)MonoBehaviourSingleton<Mission>.instance).StopDefeatTimer();
	}
	
	/// <summary>
	/// Counts capturable units with any capture progress per team, stopping once both teams have
	/// one. A team with none gets its defeat timer started, and a team with at least one has its
	/// timer stopped.
	/// </summary>
	internal void OnCaptureZepelin()
	{
		if (!Multiplayer.instance.IsMultiplayerGame)
		{
			return;
		}
		
		int team1CaptureCnt = 0;
		int team2CaptureCnt = 0;

		for (int i = 0, imax = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count; i < imax; ++i)
		{
			ServerUnit otherUnit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];
			if (!otherUnit.IsCaptureableInCurrentGameMode())
			{
				continue;
			}

			if (otherUnit.team == TeamId.Team1 && otherUnit.state.captureState > 0f)
			{
				team1CaptureCnt++;
			}
			else if (otherUnit.team == TeamId.Team2 && otherUnit.state.captureState > 0f)
			{
				team2CaptureCnt++;
			}

			if (team1CaptureCnt > 0 && team2CaptureCnt > 0)
			{
				break;
			}
		}
		
		if (team1CaptureCnt == 0)
		{
			((MP)MonoBehaviourSingleton<Mission>.instance).StartDefeatTimer(TeamId.Team1);
		}
		else
		{
			((MP)MonoBehaviourSingleton<Mission>.instance).StopDefeatTimer(TeamId.Team1);
		}

		if (team2CaptureCnt == 0)
		{
			((MP)MonoBehaviourSingleton<Mission>.instance).StartDefeatTimer(TeamId.Team2);
		}
		else
		{
			((MP)MonoBehaviourSingleton<Mission>.instance).StopDefeatTimer(TeamId.Team2);
		}
	}
}
