/*
 * Scripts a five-player mission in which players 1, 3 and 4 share one team and players 2 and 5 the
 * other. OnStart builds the force for the chosen general, hides later waves and hands them to
 * Player3, then opens an intro cutscene. After that the mission advances through ended-chatter
 * codes and completed objectives: the cutscene's last line creates objective 1, objective 1's
 * success line starts a second cutscene that creates objective 2, and later lines create objective
 * 3 and then declare victory. Location entries and a camera-distance check polled in
 * OnServerUpdate fire one-shot events along the way.
 */
using System;
using System.Linq;
using UnityEngine;
using System.Collections.Generic;
using Rand = Kite.ServerRandom;
using Vec2 = Kite.Vec2;

public class Addon4_AX03_Kasserine : Mission
{
    /// <summary>
    /// Counts server updates and is reset to zero each time it reaches a multiple of 20, so it
    /// stays between 0 and 19 between checks.
    /// </summary>
    internal ulong serverFrameCount;
    /// <summary>
    /// Grows by one for every 20 server updates counted in OnServerUpdate.
    /// </summary>
    internal ulong missionTimerSec;
    internal Objective firstObjective;
    internal Objective secondObjective;
    /// <summary>
    /// Compared in OnObjectiveCompleted to pick the last success line, which leads to victory.
    /// </summary>
    internal Objective thirdObjectvie;
    /// <summary>
    /// Looked up in OnStart; hidden and untargetable until the second cutscene shows it and moves
    /// it toward the reinforcement location.
    /// </summary>
    internal UnitGroup player1Core;
    /// <summary>
    /// Codes are removed from this list when their chatter ends in OnChatterEnded.
    /// </summary>
    internal List<string> onGoingMonitoredChatters;
    internal WeatherState weatherState;

    internal enum WeatherState
    {
        Sunshine,
        /// <summary>
        /// Normal is an alias that shares Sunshine's underlying value.
        /// </summary>
        Normal = Sunshine,
        BeforeStorm,
        SandStorm
    }

    /// <summary>
    /// Center of the reinforcement group when it arrives; Vector3.zero means "no warning pending"
    /// when the cmd_reinf chatter ends.
    /// </summary>
    Vector3 reinfCenter = Vector3.zero;
    /// <summary>
    /// Set when the second cutscene starts; OnServerUpdate clears it after the camera comes within
    /// 100 units of cutsceneCameraDest, so the reveal fires once.
    /// </summary>
    bool cameraDistanceCheck = false;
    Vec2 cutsceneCameraDest = Vec2.zero;
    /// <summary>
    /// Number of hitch commands still pending; the starter core moves off only when this reaches
    /// zero.
    /// </summary>
    int mainTowedCount = 0;
	ServerUnit repair_1, repair_2;
    /// <summary>
    /// Once true, it stops the repeating health reset on the sniper targets and blocks the sniper
    /// trigger branch.
    /// </summary>
    bool sniperTriggered = false;
    GeneralType selectedGeneral;

    /// <summary>
    /// Chooses a dictionary entry by random index into its key order, then chooses a random
    /// portrait from that entry's list. It plays the line and returns its key, so the caller knows
    /// which chatter started.
    /// </summary>
    internal string PlayRandomChatterFromDictionary(Dictionary<string, List<Portrait>> chatterList)
    {
        int rndIdx = Rand.Range(0, chatterList.Count);
        string selectedChatter = chatterList.Keys.ElementAt(rndIdx);
        List<Portrait> portraits = chatterList[selectedChatter];
        Portrait portrait = portraits[Rand.Range(0, portraits.Count)];
        MissionChatter(portrait, selectedChatter, 0f, 1f, MissionVoiceMode.Normal);
        return selectedChatter;
    }

    internal override void OnStart()
	{
        year = 1943;
        month = 2;

        // Score thresholds for the second and third star ratings.
        thirdStarThreshold = 75000;
        secondStarThreshold = 65000;

        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player4, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player5, TeamId.Team2);

        SetPlayerNation(PlayerId.Player1, Nation.German);
        SetPlayerNation(PlayerId.Player2, Nation.Allied);
        SetPlayerNation(PlayerId.Player3, Nation.German);
        SetPlayerNation(PlayerId.Player4, Nation.German);
        SetPlayerNation(PlayerId.Player5, Nation.Allied);

        SetPlayerCountry(PlayerId.Player1, Country.Germany);
        SetPlayerCountry(PlayerId.Player2, Country.UnitedStates);
        SetPlayerCountry(PlayerId.Player3, Country.Germany);
        SetPlayerCountry(PlayerId.Player4, Country.Germany);
        SetPlayerCountry(PlayerId.Player5, Country.GreatBritain);

        AddAirSupport(PlayerId.Player2, AircraftType.Recon, 1, 1);

        Debug.Log(String.Format("{0} script is running!", this));

        onGoingMonitoredChatters = new List<string>();

        selectedGeneral = GetSelectedGeneral();

        UnitGroup unitGroup;
        ServerUnit towUnit, towedUnit;

        // Only the Support general gets towed guns: each gun is teleported onto its truck, and
        // mainTowedCount tracks how many hitch callbacks are still due.
        switch (selectedGeneral)
        {
            case GeneralType.Support:
                unitGroup = GetUnitGroup("G_player1_Starter_Core");
                towUnit = unitGroup.GetUnitByName("GE_transp_Opel_desert_left");
                unitGroup = GetUnitGroup("G_player1_Starter_Support");
                towedUnit = unitGroup.GetUnitByName("GE_ArtTow_105mm_leFH18_desert_left");
                Hitch(towUnit, towedUnit, HitchOptions.TeleportTrailer, OnHitchDone);
                mainTowedCount += 1;

                unitGroup = GetUnitGroup("G_player1_Starter_Core");
                towUnit = unitGroup.GetUnitByName("GE_transp_Opel_desert_right");
                unitGroup = GetUnitGroup("G_player1_Starter_Support");
                towedUnit = unitGroup.GetUnitByName("GE_ArtTow_105mm_leFH18_desert_right");
                Hitch(towUnit, towedUnit, HitchOptions.TeleportTrailer, OnHitchDone);
                mainTowedCount += 1;
                break;
            case GeneralType.Infantry:
                break;
            case GeneralType.Tank:
                break;
        }
        // Merges the chosen general's variant group into the shared core group, then hides all
        // three variant groups. For example, with Support the units in
        // G_player1_ItalianArmy_Support go into G_player1_ItalianArmy_Core before that group is
        // hidden.
        MoveUnitsToAnotherGroup("G_player1_ItalianArmy_" + this.selectedGeneral, "G_player1_ItalianArmy_Core");
        GetUnitGroup("G_player1_ItalianArmy_Infantry").ShowUnitGroup(false);
        GetUnitGroup("G_player1_ItalianArmy_Support").ShowUnitGroup(false);
        GetUnitGroup("G_player1_ItalianArmy_Tank").ShowUnitGroup(false);

        MoveUnitsToAnotherGroup("G_player1_Starter_" + this.selectedGeneral, "G_player1_Starter_Core");
        GetUnitGroup("G_player1_Starter_Infantry").ShowUnitGroup(false);
        GetUnitGroup("G_player1_Starter_Support").ShowUnitGroup(false);
        GetUnitGroup("G_player1_Starter_Tank").ShowUnitGroup(false);

        MoveUnitsToAnotherGroup("G_player1_Reinforcement_2_" + this.selectedGeneral, "G_player1_Reinforcement_2_Core");

        // Runs before any group is hidden or reassigned, so its supply cuts act on the units as
        // they are placed.
        InitChallangeMode();

        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false; // Player lose if last unit died

        ChangeToWeather(1);

        // Both repair units must exist; the retreat step later clears their invulnerability.
        repair_1 = GetUnitGroup("G_Cutscene_Repair").units[0];
        repair_2 = GetUnitGroup("G_Cutscene_Repair").units[1];

		player1Core = GetUnitGroup("G_player1_Core");

		GetUnitGroup("G_Cutscene_StandingInfantry").EnableTargeting(false);
        GetUnitGroup("G_Cutscene_SmokeGrenadeInfantry").EnableTargeting(false);

        ServerUnit towedGun;

        unitGroup = GetUnitGroup("G_player1_Core_Later");
        towUnit = unitGroup.GetUnitByName("GE_transp_Sdkfz251_desert_#1");
        towedGun = unitGroup.GetUnitByName("GE_ArtTow_105mm_leFH18_desert_#1");

        // This hitch passes no callback, so it has no effect on mainTowedCount.
        Hitch(towUnit, towedGun, HitchOptions.TeleportTrailer);

        MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();

        // Every non-empty group that Player1 owns and whose name contains player1 goes to Player3;
        // reinforcement groups are also hidden. OnUnitEnteredLocation hands some of them back to
        // Player1 later.
        foreach (UnitGroup ug in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            // Checking the active count first keeps the units[0] lookup below from running on an
            // empty group.
            if (ug.GetActiveUnitCount(true) <= 0)
                continue;

            if (ug.units[0].GetUnitAlignment(PlayerId.Player1) != Unit.UnitAlignment.Own)
                continue;

            if (ug.name.Contains("player1"))
            {
                SetPlayerForUnitGroup(ug, PlayerId.Player3);
                if (ug.name.Contains("Reinforcement"))
                    ug.ShowUnitGroup(false);
            }
        }

        // Enemy groups meant for objectives 2 and 3 are hidden until needed, and their SMG
        // infantry get anti-tank grenades.
        foreach (UnitGroup ug in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if (ug.GetActiveUnitCount(true) <= 0)
                continue;

            if (ug.units[0].GetUnitAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
                continue;

            if (ug.name.Contains("obj2"))
            {
                ug.ShowUnitGroup(false);
                UpdateEquipment(ug.units);
            }
            else if (ug.name.Contains("obj3"))
            {
                ug.ShowUnitGroup(false);
                UpdateEquipment(ug.units);
            }
        }

        GetUnitGroup("G_player1_Starter_Core").EnableTargeting(false);
        GetUnitGroup("G_obj2_other_3").EnableTargeting(false);
        player1Core.EnableTargeting(false);
        GetUnitGroup("G_player1_Core_Later").ShowUnitGroup(false);
        player1Core.ShowUnitGroup(false);
        GetUnitGroup("G_Cutscene_DetectorDummies").ShowUnitGroup(false);
        GetUnitGroup("G_Cutscene_DetectorDummies_2").ShowUnitGroup(false);
        GetUnitGroup("G_player1_ItalianSnipers").ShowUnitGroup(false);

        // Starts the 30-second loop that keeps the sniper targets weak until the snipers act.
        LowerHealthOnSniperTargets();

        // Runs last, after all groups are set up and hidden, because the cutscene's timers act on
        // those groups.
        StartCutscene();
	}

    /// <summary>
    /// Callback for each Support hitch; the last one to finish sends the starter core to its start
    /// location.
    /// </summary>
    void OnHitchDone(ServerUnit executor, UnitCommand ucmd)
    {
        mainTowedCount--;
        if (mainTowedCount <= 0)
            MoveToLocation("G_player1_Starter_Core", "L_Core_Starter", MoveMode.Directional | MoveMode.EdgeWalk);
    }

	/// <summary>
	/// Sets the anti-tank grenade count to exactly 2 on SMG units rather than adding to it. A
	/// building with live crew is handled by recursing into its crew instead of checking the
	/// building itself.
	/// </summary>
	void UpdateEquipment(List<ServerUnit> unitList)
	{
        foreach (var u in unitList)
        {
            if (u.IsBuilding() && u.crewManager.GetActiveCrewNumber() > 0)
            {
                UpdateEquipment(u.crewManager.units);
                continue;
            }

            if (u.prototype.subtype == Subtype.SMG)
                u.state.resources.grenadeAT = 2;
        }
    }

	/// <summary>
	/// Timeline of the intro: the camera path runs for 15 s from the start, with lines and a repair
	/// order at 5 s, smoke at 8.5 s and 9.5 s, and crew unloading at 10 s followed by a retreat 1.5
	/// s later. The cutscene is closed by OnChatterEnded when addon4_ax03_cmdr_03 finishes, not by
	/// a timer.
	/// </summary>
	private void StartCutscene()
	{
		Debug.Log("<color=white>>>> StartCutscene <<<</color>");
        EnableCameraCutsceneMode();
        cutsceneCamera.areUnitsVisibleOutsideOfLevelLimits = true;
        cutsceneCamera.isAllEnemyUnitVisible = true;
        cutsceneCamera.ZoomTo(0, 0);
        cutsceneCamera.TurnTo(45, 0);
        // Covers generals with no towing; for Support, OnHitchDone issues this move instead once
        // both hitches report back.
        if (mainTowedCount <= 0)
            MoveToLocation("G_player1_Starter_Core", "L_Core_Starter", MoveMode.Directional | MoveMode.EdgeWalk);

		cutsceneCamera.MoveOnPath("P_CUTSCENE_1", 0f, 15f, null);

		StartTimer("DelayCall_CameraRotate", 5f, () =>
		{
			MissionChatter(Portrait.GE_Commander_desert, "addon4_ax03_cmdr_01");
			MissionChatter(Portrait.GE_Commander_desert, "addon4_ax03_cmdr_03");

			cutsceneCamera.TurnTo(0f, 10f);
			cutsceneCamera.ZoomTo(1f, 10f);

			// The repair order is queued through AddCommand; the target tank is looked up by unit
			// name when the command runs.
			AddCommand("RepairShermann", () =>
			{
                UnitCommand repairCommand = new UnitCommand(UnitCommandType.Repair);
                repairCommand.targetUnit = GetUnitByName("US_tank_repair");
                repair_1.ExecuteCommand(repairCommand);
            });
		});

		StartTimer("DelayCall_SmokeGrenade", 8.5f, () =>
		{
			UnitGroup smokeGrenadeInfantryGroup = GetUnitGroup("G_Cutscene_SmokeGrenadeInfantry");
			smokeGrenadeInfantryGroup.EnableTargeting(true);
			ServerUnit smokeUnit_1 = smokeGrenadeInfantryGroup.units[0];
			ServerUnit smokeUnit_2 = smokeGrenadeInfantryGroup.units[1];
			
			ThrowSmokeGrenade(smokeUnit_1, GetLocation("L_Cutscene_SmokeGrenade_1").position);
			
			// The second grenade follows one second after the first, so the two smoke clouds
			// appear in sequence.
			DelayCall(1f, () =>
			{
				ThrowSmokeGrenade(smokeUnit_2, GetLocation("L_Cutscene_SmokeGrenade_2").position);
			});
		});

		StartTimer("DelayCall_Retreat", 10f, () =>
		{
			UnitGroup repairerGroup = GetUnitGroup("G_Cutscene_Repair");
			// Unloads every repair vehicle's crew standing, walking the list from its last index
			// down to zero.
			for (int i = repairerGroup.units.Count - 1; i >= 0; i--)
			{
				ServerUnit u = repairerGroup.units[i];
				u.crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
			}
            GetUnitGroup("G_Cutscene_Repair").EnableTargeting(false);
            GetUnitGroup("G_Cutscene_SmokeGrenadeInfantry").EnableTargeting(false);
			GetUnitGroup("G_obj1_Other_5").EnableTargeting(false);
			
			// The 1.5 s wait lets the unloaded crews exist as units before all cutscene groups are
			// merged into G_obj1_Other_5 and ordered to retreat.
			DelayCall(1.5f, () =>
			{
				MoveUnitsToAnotherGroup("G_Cutscene_StandingInfantry", "G_obj1_Other_5");
				MoveUnitsToAnotherGroup("G_Cutscene_SmokeGrenadeInfantry", "G_obj1_Other_5");
                MoveUnitsToAnotherGroup("G_Cutscene_Repair", "G_obj1_Other_5");
                GetUnitGroup("G_obj1_Other_5").Retreat();
                repair_1.state.isInvulnerable = false;
                repair_2.state.isInvulnerable = false;
            });
		});
	}

	/// <summary>
	/// Gives the unit exactly one smoke grenade before ordering it to throw at the point, so the
	/// throw does not depend on the unit's stock.
	/// </summary>
	internal void ThrowSmokeGrenade(ServerUnit unit, Vector3 position)
	{
		AddCommand("SmokeGrenade", () =>
		{
			unit.state.resources.smokeGrenade = 1;
			UnitCommand smokeCommand = new UnitCommand(UnitCommandType.AttackGroundWithSmokeGrenade);
			smokeCommand.targetPoint = position;
			unit.ExecuteCommand(smokeCommand);
		});
    }

    /// <summary>
    /// Queues two commands: the unit pops smoke on itself, then reverses to the point facing
    /// direction. It is fortified only if it survives the move and isFortifyNeeded is true.
    /// </summary>
    internal void SmokeBackUpAndFortify(ServerUnit unit, Vector3 position, float direction, bool isFortifyNeeded = true)
    {
        AddCommand("SmokeUnderTank", () =>
        {
            unit.state.resources.smokeGrenade = 1;
            UnitCommand smokeCommand = new UnitCommand(UnitCommandType.UseSmokeGrenade);
            unit.ExecuteCommand(smokeCommand);
        });

		AddCommand("RetreatAndFortify", () =>
		{
			UnitCommand retreatCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
			retreatCommand.reverseMode = ReverseMode.ForceReverse;
			retreatCommand.direction = direction;
			retreatCommand.targetPoint = position;
			retreatCommand.CompletionDelegate += (executor, command) =>
			{
                if (executor.IsAlive() && isFortifyNeeded)
                    executor.state.isFortified = true;
            };
            unit.ExecuteCommand(retreatCommand);
		});

    }

    /// <summary>
    /// Uses the location's position and its yaw, the Y Euler angle, as the facing.
    /// </summary>
    internal void SmokeBackUpAndFortify(ServerUnit unit, Location location, bool isFortifyNeeded = true)
    {
        SmokeBackUpAndFortify(unit, location.position, location.rotation.eulerAngles.y, isFortifyNeeded);
    }

	/// <summary>
	/// The location is looked up by name when the queued command runs, not when this method is
	/// called; a unit alive on arrival is set to isFortifiedBunker.
	/// </summary>
	internal void PushAtgAndFortify(ServerUnit unit, string locationName)
	{
		AddCommand("PushAtgAndFortify", () =>
		{
			Location retreatLocation = GetLocation(locationName);
			UnitCommand retreatCommand = new UnitCommand(UnitCommandType.MoveToPointWithDir);
			retreatCommand.targetPoint = retreatLocation.position;
			retreatCommand.direction = retreatLocation.rotation.eulerAngles.y;
			retreatCommand.CompletionDelegate += (executor, command) =>
			{
				if (executor.IsAlive())
					executor.state.isFortifiedBunker = true;
			};
			unit.ExecuteCommand(retreatCommand);
		});

    }

    void SkipCutscene ()
    {
    }

    /// <summary>
    /// Returns true at the first unit in any group whose prototype counts as a combat vehicle. It
    /// checks only the prototype, so state such as being alive does not matter here. An empty list
    /// returns false.
    /// </summary>
    internal bool IsAnyTankLeft(List<UnitGroup> unitGroups)
    {
        foreach (var unitGroup in unitGroups)
        {
            foreach (var unit in unitGroup.units)
            {
                if (unit.prototype.IsCombatVehicle())
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Lowers only Fanatic groups to Brave; groups at any other courage level are left unchanged.
    /// </summary>
    internal void ChangeUnitGroupsSurrenderCourage(List<UnitGroup> unitGroups)
    {
        foreach (var unitGroup in unitGroups)
        {
            if (unitGroup.surrenderCourage == UnitGroup.CourageLevel.Fanatic)
                unitGroup.surrenderCourage = UnitGroup.CourageLevel.Brave;
        }
    }

    /// <summary>
    /// Scales each resource the prototype uses by a random fraction; for example, fuel 100 times
    /// 0.25 leaves 25. Units that use fuel also have auto-unload blocked. The method recurses into
    /// crews, so passengers are cut as well.
    /// </summary>
    void ReducingSuppliesAtPlayersUnits(List<ServerUnit> units)
    {
        foreach (ServerUnit unit in units)
        {
            if (unit.prototype.fuel > 0)
            {
                unit.state.resources.fuel *= Rand.Range(0.23f, 0.28f);
                unit.state.blockedAutoUnload = true;
            }
            if (unit.prototype.ammoAP > 0)
                unit.state.resources.ammoAP *= Rand.Range(0.13f, 0.18f);
            if (unit.prototype.ammoHE > 0)
                unit.state.resources.ammoHE *= Rand.Range(0.13f, 0.18f);
            if (unit.prototype.ammoBullet > 0)
                unit.state.resources.ammoBullet *= Rand.Range(0.12f, 0.18f);
            if (unit.prototype.supply.fuel > 0)
                unit.state.resources.supply.fuel *= Rand.Range(0.12f, 0.18f);
            if (unit.prototype.supply.medicine > 0)
                unit.state.resources.supply.medicine *= Rand.Range(0.23f, 0.28f);

            if (unit.crewManager.units.Count > 0)
                ReducingSuppliesAtPlayersUnits(unit.crewManager.units);
        }
    }

    /// <summary>
    /// Unlike the method above, this assigns the random value directly instead of scaling the
    /// current amount, and it does not descend into crews.
    /// </summary>
    void ReducingSuppliesAtEmptyUnit(List<ServerUnit> units)
    {
        foreach (ServerUnit unit in units)
        {
            if (unit.prototype.fuel > 0)
                unit.state.resources.fuel = Rand.Range(0.23f, 0.28f);
            if (unit.prototype.ammoAP > 0)
                unit.state.resources.ammoAP = Rand.Range(0.13f, 0.18f);
            if (unit.prototype.ammoHE > 0)
                unit.state.resources.ammoHE = Rand.Range(0.13f, 0.18f);
            if (unit.prototype.ammoBullet > 0)
                unit.state.resources.ammoBullet = Rand.Range(0.05f, 0.1f);
            if (unit.prototype.supply.fuel > 0)
                unit.state.resources.supply.fuel = Rand.Range(0.12f, 0.18f);
            if (unit.prototype.supply.medicine > 0)
                unit.state.resources.supply.medicine = Rand.Range(0.23f, 0.28f);
        }
    }

    /// <summary>
    /// An eligible ground vehicle makes three separate rolls: one for elite status with an extra
    /// smoke grenade and a repair kit, one for extra armor and one for camouflage. Each roll passes
    /// when Rand.Range(0, 2) returns a value below 1. Riflemen get one more grenade and SMG
    /// infantry one more anti-tank grenade.
    /// </summary>
    void PimpUpEnemyUnits(List<ServerUnit> units)
    {
        foreach (ServerUnit unit in units)
        {
            if (unit.IsGroundVehicle() && unit.prototype.canBeElite)
            {
                if (Rand.Range(0,2)<1)
                {
                    unit.state.elite = true;
                    ++unit.state.resources.smokeGrenade;
                    unit.state.resources.repairkit = true;
                }

                if (Rand.Range(0, 2) < 1)
                    unit.state.armor2 = true;

                if (Rand.Range(0, 2) < 1)
                    unit.state.camouflage = true;
            }
            else if (unit.IsInfantry())
            {
                switch (unit.prototype.subtype)
                {
                    case Subtype.Rifle:
                        ++unit.state.resources.grenade;
                        break;
                    case Subtype.SMG:
                        ++unit.state.resources.grenadeAT;
                        break;
                }
            }
        }
    }
    /// <summary>
    /// Applies only to the First challenge: it cuts supplies on every unit Player1 owns and sets
    /// fixed low supplies on every abandoned ground vehicle.
    /// </summary>
    void InitChallangeMode()
    {
        if (GetCurrentChallenge() != ChallengeType.First)
        {
            return;
        }

        this.ReducingSuppliesAtPlayersUnits(MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits
                                        .Where(u => u.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Own).ToList());

        this.ReducingSuppliesAtEmptyUnit(MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits
                                    .Where(u => u.IsGroundVehicle() && u.IsAbandoned()).ToList());
    }


    protected override void OnServerUpdate()
	{
        serverFrameCount++;

        // missionTimerSec advances once per 20 updates; for example, 200 updates add 10 to it.
        if (serverFrameCount % 20 == 0)
        {
            serverFrameCount = 0;
            missionTimerSec++;
        }

        // Camera trigger for the second cutscene. When the camera comes within 100 units of its
        // destination, the objective 2 groups are revealed and one of them starts a move toward
        // the fake-attack location.
        if (cameraDistanceCheck && Vec2.Distance(cutsceneCamera.position, cutsceneCameraDest) < 100f)
		{
			cameraDistanceCheck = false;
			GetUnitGroup("G_obj2_other_1").ShowUnitGroup(true);
			GetUnitGroup("G_obj2_other_3").ShowUnitGroup(true);
            MoveToLocation("G_obj2_other_1", "L_obj2_FakeAttackLoc", MoveMode.Directional | MoveMode.EdgeWalk, null, -1);

            Debug.Log(">>> Camera in distance trigger! <<<");
        }
    }

    /// <summary>
    /// Sets each sniper target to half health and defensive behaviour, then repeats every 30 s. The
    /// loop stops once sniperTriggered is set or the target group has no active units.
    /// </summary>
    void LowerHealthOnSniperTargets()
	{
        if (sniperTriggered) return;

		UnitGroup sniperTargets = GetUnitGroup("G_obj1_SniperTarget");
		if (sniperTargets.GetActiveUnitCount(true) <= 0) return;

        foreach (var u in sniperTargets.units)
		{
			u.state.hp = 0.5f;
			u.state.behaviour = UnitState.Behaviour.Defensive;
		}
		DelayCall(30f, LowerHealthOnSniperTargets);
	}

	/// <summary>
	/// In the First challenge, enemy units that are abandoned start the self-destruction countdown
	/// taken from the skill parameters.
	/// </summary>
	internal override void OnUnitAbandoned(ServerUnit unit)
	{
        if (GetCurrentChallenge() == ChallengeType.First &&
            unit.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Enemy)
		{
			unit.selfDestructionCountdown = SkillSystemPrototype.instance.skillParams.selfDestructionTime;
		}
	}

	/// <summary>
	/// Only Recon and TacBomber are passed on to Player1, with amount used for both count
	/// arguments; any other aircraft type is ignored.
	/// </summary>
	internal void AddPlayerAirSupport(AircraftType aircraftType, int amount)
	{
		switch (aircraftType)
		{
			case AircraftType.Recon:
				AddAirSupport(PlayerId.Player1, AircraftType.Recon, amount, amount);
				break;
			case AircraftType.TacBomber:
				AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, amount, amount);
				break;
			default:
				break;
		}
	}

	/// <summary>
	/// Same filter as AddPlayerAirSupport, but it sets the count instead of adding to it.
	/// </summary>
	internal void SetPlayerAirSupport(AircraftType aircraftType, int amount)
	{
		switch (aircraftType)
		{
			case AircraftType.Recon:
                SetAirSupport(PlayerId.Player1, AircraftType.Recon, amount, amount);
				break;
			case AircraftType.TacBomber:
				SetAirSupport(PlayerId.Player1, AircraftType.TacBomber, amount, amount);
				break;
			default:
				break;
		}
	}

	/// <summary>
	/// Each branch disables its location when it fires, so the event happens once. The first two
	/// branches hand a Player3 group back to Player1 when it reaches its destination.
	/// </summary>
	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (unit.GetUnitType() == UnitType.Aircraft)
			return;

		if (unit.state.player == PlayerId.Player3 && unit.unitGroup && unit.unitGroup.name == "G_player1_Reinforcement_2_Core" && locationName == "L_obj2_Reinforcement_1")
		{
			DisableLocation(locationName);
			SetPlayerForUnitGroup(unit.unitGroup, PlayerId.Player1);
            MissionChatter(Portrait.GE_Commander_desert, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
			// Stored here for the minimap warning sent when the cmd_reinf line ends.
			reinfCenter = MissionHelper.GetUnitsCenter(unit.unitGroup.units);
		}
		else if (unit.state.player == PlayerId.Player3 && unit.unitGroup && unit.unitGroup.name == "G_player1_Core_Later" && locationName == "L_obj2_Core_Later_MoveTo")
		{
			DisableLocation(locationName);
			SetPlayerForUnitGroup(unit.unitGroup, PlayerId.Player1);
		}
        else if (unit.state.player == PlayerId.Player1 && locationName == "L_obj2_TempleWow")
		{
			DisableLocation("L_obj2_TempleWow");
            MissionChatter(Portrait.GE_Rifleman_desert, "addon4_ax03_rifle_10", 0f, 2f, MissionVoiceMode.Normal);
            MissionChatter(Portrait.GE_Rifleman_desert, "addon4_ax03_rifle_11", 10f, 2f, MissionVoiceMode.Normal);
        }
        else if (unit.state.player == PlayerId.Player1 && locationName == "L_obj1_TroddenPaths")
        {
            DisableLocation("L_obj1_TroddenPaths");
            MissionChatter(Portrait.GE_Rifleman_desert, "addon4_ax03_srgnt_03", 0f, 2f, MissionVoiceMode.Normal);
        }
		else if (unit.state.player == PlayerId.Player1 && locationName == "L_obj3_CanyonWow")
		{
			DisableLocation("L_obj3_CanyonWow");
            MissionChatter(Portrait.GE_Rifleman_desert, "addon4_ax03_rifle_09", 0f, 2f, MissionVoiceMode.Normal);
        }
		else if (!sniperTriggered && unit.state.player == PlayerId.Player1 && locationName.Contains("sniper_trigger"))
		{
            sniperTriggered = true;
			DisableLocation("L_obj1_sniper_trigger_1");
			DisableLocation("L_obj1_sniper_trigger_2");

			UnitGroup snipers = GetUnitGroup("G_player1_ItalianSnipers");
			UnitGroup targets = GetUnitGroup("G_obj1_SniperTarget");
			GetUnitGroup("G_Cutscene_DetectorDummies_2").ShowUnitGroup(true);

			snipers.ShowUnitGroup(true);
			AttackUnit(snipers.units[0], targets.units[0]);
			AttackUnit(snipers.units[1], targets.units[1]);

			DelayCall(5f, () =>
			{
				MoveToLocation("G_player1_ItalianSnipers", "L_obj1_sniper_moveto");
				SetPlayerForUnitGroup("G_player1_ItalianSnipers", PlayerId.Player1);
			});
			DelayCall(15f, () =>
			{
				GetUnitGroup("G_Cutscene_DetectorDummies_2").ShowUnitGroup(false);
			});
		}
	}

	/// <summary>
	/// Combat involving a sniper target also sets sniperTriggered, which stops the health loop and
	/// disables the location trigger.
	/// </summary>
	internal override void OnUnitGotInCombat(ServerUnit unit)
	{
        if (!sniperTriggered && unit.unitGroup && unit.unitGroup.name == "G_obj1_SniperTarget")
            sniperTriggered = true;
    }

	/// <summary>
	/// Mission progression is driven by chatter codes. Code cmdr_03 ends the intro and creates
	/// objective 1; cmdr_04 starts the second cutscene; cmdr_06 creates objective 3; cmdr_07 leads
	/// to victory after 2 s; and cmd_reinf sends the pending reinforcement warning.
	/// </summary>
	internal override void OnChatterEnded()
	{
		string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
		if (onGoingMonitoredChatters.Contains(chatterCode))
		{
			onGoingMonitoredChatters.Remove(chatterCode);
		}

		if (chatterCode == "addon4_ax03_cmdr_03")
		{
			Debug.Log("<color=white>>>> EndCutscene <<<</color>");
			DisableCameraCutsceneMode();

			StartTimer("DelayCall_EndCutscene", 1.5f, () =>
			{
				CreateObjective<Addon4_AX03_Kasserine_OBJ1>("addon4_ax03_obj1");
			});
        }
        else if (chatterCode == "addon4_ax03_cmdr_04")
		{
			StartSecondCutscene();
		}
		else if (chatterCode == "addon4_ax03_cmdr_06")
		{
			CreateObjective<Addon4_AX03_Kasserine_OBJ3>("addon4_ax03_obj3");
		}
		else if (chatterCode == "addon4_ax03_cmdr_07")
		{
			DelayCall(2f, () =>
			{
				MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
            });
        }
        else if (chatterCode == "cmd_reinf")
        {
            // Vector3.zero acts as "nothing pending", so a repeated cmd_reinf with no new arrival
            // sends no warning.
            if (reinfCenter != Vector3.zero)
            {
                SendMinimapWarning(MinimapWarningType.Reinforcement, reinfCenter);
            }
            reinfCenter = Vector3.zero;
        }

    }

    /// <summary>
    /// Freezes all of Player1's own ground units and infantry, then flies recon over two points. It
    /// moves the camera at 70 units per second; for example, 700 units away gives a 10 s move. Two
    /// more camera moves follow, 7 s and then 4 s, before the cutscene ends and objective 2 is
    /// created 1.5 s later.
    /// </summary>
    private void StartSecondCutscene()
	{
        EnableCameraCutsceneMode();
        cutsceneCamera.areUnitsVisibleOutsideOfLevelLimits = true;
        cutsceneCamera.isAllEnemyUnitVisible = true;
        // Widened limits, together with the visibility flags above, let the camera and units
        // outside the normal area be seen.
        IncreaseLevelLimits();

        cutsceneCameraDest = GetLocation("L_Cutscene_CameraMoveTo").position;
		cameraDistanceCheck = true;
		GetUnitGroup("G_Cutscene_DetectorDummies").ShowUnitGroup(true);

        // Prevent the units from doing stupid things during the cutscene
        foreach (var unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
        {
            if (unit.GetUnitAlignment(PlayerId.Player1) == Unit.UnitAlignment.Own)
            {
                if (unit.IsGroundVehicle() || unit.IsInfantry())
                {
                    StopUnit(unit);
                }
            }
        }

		// Players 3 and 4 each get one recon plane so the two flyovers below can be called for
		// them.
		AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1); // recon
        AddAirSupport(PlayerId.Player4, AircraftType.Recon, 1, 1); // recon

		CallAirStrike(AircraftType.Recon, "L_Cutscene_ReconPos_1", PlayerId.Player3);
		CallAirStrike(AircraftType.Recon, "L_Cutscene_ReconPos_2", PlayerId.Player4);
		// Gives Player2 the tactical bomber that the 30 s delayed strike below uses.
		AddAirSupport(PlayerId.Player2, AircraftType.TacBomber, 1, 1);  // tacbomber

        StartTimer("DelayCall_CutsceneStart", 1.5f, () =>
		{
			Vector3 destPos = GetLocation("L_Cutscene_CameraMoveTo").position;
			float cameraSpeed = 70f;
			float goalDistance = Vec2.Distance(cutsceneCamera.position, destPos);
			float time = goalDistance / cameraSpeed;

			cutsceneCamera.ZoomTo(0f, time);
			cutsceneCamera.MoveToPoint(destPos, time, () =>
			{
				MissionChatter(Portrait.GE_Sergeant_desert, "addon4_ax03_srgnt_12");
				destPos = GetLocation("L_Cutscene_CameraMoveTo_2").position;
				player1Core.ShowUnitGroup(true);
				MoveToLocation("G_player1_Core", "L_obj2_Reinforcement_1", MoveMode.Directional | MoveMode.EdgeWalk);

				cutsceneCamera.MoveToPoint(destPos, 7f, () =>
				{
					destPos = GetLocation("L_obj2_Reinforcement_1").position;
					time = 4f;

					StartTimer("DelayCall_DisableSecondCutscene", time, () =>
					{
						DisableCameraCutsceneMode();
						DelayCall(1.5f, () =>
						{
							CreateObjective<Addon4_AX03_Kasserine_OBJ2>("addon4_ax03_obj2");
						});
						GetUnitGroup("G_Cutscene_DetectorDummies").ShowUnitGroup(false);
					});
					cutsceneCamera.MoveToPoint(destPos, time);
					cutsceneCamera.ZoomTo(1f, time);

					// Both delays start when the second camera move finishes. At 30 s an enemy
					// bomber strikes the reinforcement area from a 90 degree heading, arriving
					// with 0.75 health and no AP bombs if it spawns. At 45 s the later core group
					// appears and moves in.
					DelayCall(30f, () =>
					{
						Vec2 targetPos = GetLocation("L_obj2_Reinforcement_1").position + Vector3.up * 10f;
						float heading = 090f;

						ServerUnit bomber = CallAirStrike(AircraftType.TacBomber, targetPos, heading, PlayerId.Player2, null, null, null, "P2_AirStartLocation_tacBomber");

						if (bomber != null)
						{
							bomber.state.hp = 0.75f;
							bomber.state.resources.ammoAPBomb = 0f;
						}
					});

					DelayCall(45f, () =>
					{
						GetUnitGroup("G_player1_Core_Later").ShowUnitGroup(true);
						MoveToLocation("G_player1_Core_Later", "L_obj2_Core_Later_MoveTo", MoveMode.Directional | MoveMode.EdgeWalk);
					});
				});
			});
		});
	}

    /// <summary>
    /// Marks the matching objective as succeeded, destroys it and clears its field, then plays the
    /// line whose end OnChatterEnded uses for the next step. For the first objective that line
    /// plays 2 s later.
    /// </summary>
    public void OnObjectiveCompleted(Objective objective)
	{
		if (objective == firstObjective)
		{
			SetObjectiveSuccess(objective);
			DestroyObjective(objective);
			firstObjective = null;
			DelayCall(2f, () =>
			{
				MissionChatter(Portrait.GE_Commander_desert, "addon4_ax03_cmdr_04");
			});
		}
		else if (objective == secondObjective)
		{
			SetObjectiveSuccess(objective);
			DestroyObjective(objective);
			secondObjective = null;
            MissionChatter(Portrait.GE_Commander_desert, "addon4_ax03_cmdr_06");
		}
		else if (objective == thirdObjectvie)
		{
			SetObjectiveSuccess(objective);
			DestroyObjective(objective);
			thirdObjectvie = null;
            MissionChatter(Portrait.GE_Commander_desert, "addon4_ax03_cmdr_07");
		}
	}

}
