/*
 * Runs a mission in which Player1 and Player3 fight for Team1 and Player2, Player4 and Player5 for
 * Team2. OnStart garrisons buildings, applies the challenge variant, sorts enemy unit groups into
 * per-objective lists by name, and hands the player's groups to allied Player3. It then starts a
 * timed opening cutscene. A chain of timers runs the cutscene steps and ends by creating the first
 * objective. Objective classes reach this instance through Mission.instance and shrink its lists
 * as groups die. Reinforcement groups go back to Player1 when they reach a sensor location, and a
 * chatter then pings them on the minimap.
 */
using System.Collections.Generic;
using UnityEngine;

public class Addon1_GE01 : Mission
{
    /// <summary>
    /// Counts server updates; OnServerUpdate resets it to zero on every 20th frame, so it stays
    /// between 0 and 19 between calls.
    /// </summary>
    internal ulong serverFrameCount;
    /// <summary>
    /// Rises by one every 20 server frames, but only after animationFadingTime has run down to
    /// zero.
    /// </summary>
    internal ulong missionTimerSec;

	public bool obj3completed = false;
	internal bool obj4assigned = false;
	internal bool obj4completed = false;

	/// <summary>
	/// Enemy groups guarding the first objective's three attack points. InitAIUnitGroups fills them
	/// by name substring, and Addon1_GE01_Obj1 removes each group when it is wiped out. A group
	/// whose name holds several point tags sits in several lists.
	/// </summary>
	internal List<UnitGroup> obj1_firstPoint;
	internal List<UnitGroup> obj1_secondPoint;
	internal List<UnitGroup> obj1_thirdPoint;

	/// <summary>
	/// Same scheme for the second objective; Addon1_GE01_Obj2 empties these lists.
	/// </summary>
	internal List<UnitGroup> obj2_firstPoint;
	internal List<UnitGroup> obj2_secondPoint;
	internal List<UnitGroup> obj2_thirdPoint;

	/// <summary>
	/// Convoy escort groups, put on the left or right list by the numeric suffix of their name; see
	/// InitAIUnitGroups.
	/// </summary>
	internal List<UnitGroup> obj3_retreatHelpLeft;
	internal List<UnitGroup> obj3_retreatHelpRight;
	internal List<UnitGroup> obj3_townGroups;

	internal List<UnitGroup> obj4_firstPoint;
	internal List<UnitGroup> obj4_secondPoint;
	internal List<UnitGroup> obj4_artilleryBastian;
	internal List<UnitGroup> obj4_townCenter;

	/// <summary>
	/// Armored units taken from the convoy escort groups; each one is given a repair kit during
	/// init.
	/// </summary>
	internal List<ServerUnit> obj3ArmoredUnits;

	/// <summary>
	/// Number of 20-frame ticks OnServerUpdate spends counting down before missionTimerSec starts
	/// to rise.
	/// </summary>
	private int animationFadingTime = 5;
    
	/// <summary>
	/// Rifles placed in each garrisonable building that is not the helper's tower prototype.
	/// </summary>
	private int housePassangerNumber = 2;

    /// <summary>
    /// Server units of the helper's lilleBuildings, kept at the same indices.
    /// </summary>
    private ServerUnit[] usedBuildings;
    /// <summary>
    /// The reinforcement group that most recently switched to Player1. OnUnitEnteredLocation sets
    /// it, and OnChatterEnded clears it after sending the minimap warning.
    /// </summary>
    internal UnitGroup actualReinforcement = null;

	public UnitPrototype fr_sniper;
	public UnitPrototype fr_cargo_peugeot;
	public UnitPrototype fr_cargo_citroen;
	public UnitPrototype fr_atCannon;
	public UnitPrototype fr_artilleryCannon;
	public UnitPrototype fr_rifle;
	public UnitPrototype fr_smg;

	public UnitPrototype bison;

	public UnitPrototype PzIIIE;

	/// <summary>
	/// Garrisons one building for Player2. Buildings with a passenger number below 1 are skipped.
	/// The helper's tower prototype gets one sniper, and any other building gets
	/// housePassangerNumber rifles. Each unit is created 10 units along z from the building and
	/// then teleported inside. A null from CreateUnit is skipped, so a failed spawn leaves the
	/// building short instead of throwing.
	/// </summary>
	private void FillHouseWithInfantry(ServerUnit buildingUnit)
	{
        if(buildingUnit.prototype.passengerNumber < 1)
        {
            return;
        }
        ServerUnit newInf;

        if (buildingUnit.prototype == MonoBehaviourSingleton<Addon1_GE01_Helper>.instance.towerPrototype)
        {
            newInf = CreateUnit(fr_sniper, buildingUnit.ServerPosition + new Vector3(0f, 0f, 10f), PlayerId.Player2);
            
            if (newInf != null)
            {
                TeleportUnitInUnit(newInf, buildingUnit, false);
            }
        }
        else
        {
            for (int k = 0; k < housePassangerNumber; k++)
            {
                newInf = CreateUnit(fr_rifle, buildingUnit.ServerPosition + new Vector3(0f, 0f, 10f), PlayerId.Player2);
                if (newInf != null)
                {
                    TeleportUnitInUnit(newInf, buildingUnit, false);
                }
            }
        }
	}

    /// <summary>
    /// Gives a grenade to every third soldier, counting SMGs and rifles together, and an AT grenade
    /// to every second SMG; other subtypes advance neither count. Example: rifle, SMG, SMG, rifle,
    /// SMG gives soldier counts 1–5 and SMG counts 1–3. Only the third unit is soldier 3 and SMG 2,
    /// so it alone gets both.
    /// </summary>
    private void AddGrenadeToGroup(UnitGroup unitGroup)
    {
        int k = 0;
        int numSmg = 0;
        int numSoldier = 0;
        for (; k < unitGroup.units.Count; k++)
        {
            ServerUnit unit = unitGroup.units[k];
            if (unit.prototype.subtype == Subtype.SMG || unit.prototype.subtype == Subtype.Rifle)
            {
                numSoldier++;
                if ((numSoldier % 3) == 0)
                {
                    unit.state.resources.grenade = 1;
                }
                if (unit.prototype.subtype == Subtype.SMG)
                {
                    numSmg++;
                    if ((numSmg % 2) == 0)
                    {
                        unit.state.resources.grenadeAT = 1;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Groups with no active units are left alone. For each remaining unit, towed and
    /// self-propelled artillery is removed. With the Support general, one PzIIIE is created in
    /// G_player1_Support for every non-null unit, at that unit's position and rotation. That
    /// position is read before any removal.
    /// </summary>
    private void ApplyChallangeModeOnUnitGroup(UnitGroup unitGroup)
    {
        if (unitGroup.isWipedOut || unitGroup.GetActiveUnitCount(true, false) <= 0)
        {
            return;
        }
        bool supportWorkAround = false;
        if ((GetSelectedGeneral() == GeneralType.Support) && unitGroup.name == "G_player1_Support")
        {
            supportWorkAround = true;
        }
        // The index runs backward, so if RemoveUnit shrinks the list, the indices still to be
        // visited stay valid.
        for (int k = unitGroup.units.Count - 1; k >= 0; k--)
        {
            ServerUnit unit = unitGroup.units[k];
            if (unit != null)
            {
                Vector3 pos = unit.ServerPosition;
                Quaternion rot = unit.ServerRotation;

                if (unit.prototype.subtype == Subtype.TowedArtillery || unit.prototype.subtype == Subtype.SPArtillery)
                {
                    RemoveUnit(unit);
                }

                if (supportWorkAround)
                {
                    SetUnitGroup(MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(PzIIIE, pos, rot, PlayerId.Player1), "G_player1_Support");
                }
            }
        }
    }

    /// <summary>
    /// Sets the mission year, month and star thresholds, then fixes each player's team, nation and
    /// country. It then runs the init steps in order and ends in CreateNextObjective, which starts
    /// the cutscene.
    /// </summary>
    internal override void OnStart()
    {
        this.year = 1940;
        this.month = 4;
        this.secondStarThreshold = 30000;
        this.thirdStarThreshold = 40000;

        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player4, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player5, TeamId.Team1);
        SetPlayerNation(PlayerId.Player1, Nation.German);
        SetPlayerNation(PlayerId.Player2, Nation.Allied);
        SetPlayerNation(PlayerId.Player3, Nation.German);
        SetPlayerNation(PlayerId.Player4, Nation.Allied);
        SetPlayerNation(PlayerId.Player5, Nation.Allied);
        SetPlayerCountry(PlayerId.Player1, Country.Germany);
        SetPlayerCountry(PlayerId.Player2, Country.France);
        SetPlayerCountry(PlayerId.Player3, Country.Germany);
        SetPlayerCountry(PlayerId.Player4, Country.GreatBritain);
        SetPlayerCountry(PlayerId.Player5, Country.France);

        this.InitBuildings();

        this.InitChallangeMode();

        this.InitAIUnitGroups();

        this.InitPlayerGroups();

        this.CreateNextObjective();
    }

    /// <summary>
    /// Only the First challenge changes anything. Groups are picked by "player1" in their name, not
    /// by owner, so it reaches the groups that InitPlayerGroups later gives to Player3.
    /// </summary>
    private void InitChallangeMode()
    {
        if (this.GetCurrentChallenge() == ChallengeType.First)
        {
            foreach (var unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
            {
                if (unitGroup.name.Contains("player1"))
                {
                    ApplyChallangeModeOnUnitGroup(unitGroup);
                }
            }
        }
    }

    # region INIT
    private void InitBuildings()
    {
        usedBuildings = new ServerUnit[MonoBehaviourSingleton<Addon1_GE01_Helper>.instance.lilleBuildings.Length];

        for (int i = 0, lilleBLength = MonoBehaviourSingleton<Addon1_GE01_Helper>.instance.lilleBuildings.Length; i < lilleBLength; i++)
        {
            usedBuildings[i] = MonoBehaviourSingleton<Addon1_GE01_Helper>.instance.lilleBuildings[i].serverUnit;
            this.FillHouseWithInfantry(usedBuildings[i]);
        }

        // The group G_obj1_firstPoint_2 is placed inside the named granary once the houses are
        // filled.
        this.TeleportGroupInUnit("G_obj1_firstPoint_2", this.GetUnitByName("GranaryWest01_firstPoint"), false);
    }

    /// <summary>
    /// Sorts every group that still has active units by name substring. Groups for obj1 to obj4 go
    /// into their point lists and receive grenades. Groups for obj2 to obj4, and victory groups,
    /// are hidden until later code shows them. The checks inside each branch are independent
    /// Contains tests, so one group can enter several lists.
    /// </summary>
    private void InitAIUnitGroups()
    {
        obj1_firstPoint = new List<UnitGroup>();
        obj1_secondPoint = new List<UnitGroup>();
        obj1_thirdPoint = new List<UnitGroup>();

        obj2_firstPoint = new List<UnitGroup>();
        obj2_secondPoint = new List<UnitGroup>();
        obj2_thirdPoint = new List<UnitGroup>();

        obj3_retreatHelpLeft = new List<UnitGroup>();
        obj3_retreatHelpRight = new List<UnitGroup>();
        obj3_townGroups = new List<UnitGroup>();
        obj3ArmoredUnits = new List<ServerUnit>();

        obj4_firstPoint = new List<UnitGroup>();
        obj4_secondPoint = new List<UnitGroup>();
        obj4_artilleryBastian = new List<UnitGroup>();
        obj4_townCenter = new List<UnitGroup>();

        foreach(var unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
        {
            if(unitGroup.GetActiveUnitCount(true, false) <= 0)
            {
                continue;
            }
            if (unitGroup.name.Contains("obj1"))
            {
                if (unitGroup.name.Contains("firstPoint"))
                {
                    obj1_firstPoint.Add(unitGroup);
                }
                if (unitGroup.name.Contains("secondPoint"))
                {
                    obj1_secondPoint.Add(unitGroup);
                }
                if (unitGroup.name.Contains("thirdPoint"))
                {
                    obj1_thirdPoint.Add(unitGroup);
                }
                AddGrenadeToGroup(unitGroup);
            }
            else if (unitGroup.name.Contains("obj2"))
            {
                if (unitGroup.name.Contains("firstPoint"))
                {
                    obj2_firstPoint.Add(unitGroup);
                }
                if (unitGroup.name.Contains("secondPoint"))
                {
                    obj2_secondPoint.Add(unitGroup);
                }
                if (unitGroup.name.Contains("thirdPoint"))
                {
                    obj2_thirdPoint.Add(unitGroup);
                }
                AddGrenadeToGroup(unitGroup);
                unitGroup.ShowUnitGroup(false);
            }
            else if (unitGroup.name.Contains("obj3"))
            {
                if (unitGroup.name.Contains("convoyEscort"))
                {
                    for (int k = 0; k < unitGroup.units.Count; k++)
                    {
                        ServerUnit unit = unitGroup.units[k];
                        if (unit.GetUnitType() == UnitType.Armor)
                        {
                            obj3ArmoredUnits.Add(unit);
                            unit.state.resources.repairkit = true;
                        }
                    }

                    // The last two characters of the name choose the side: a suffix "07" parses to
                    // 7 and goes right, and "05" parses to 5 and goes left. A suffix that does not
                    // parse, such as "_7", puts the group on neither list.
                    string cutId = unitGroup.name.Substring(unitGroup.name.Length - 2);
                    int cutIdInt;
                    if (int.TryParse(cutId, out cutIdInt))
                    {
                        if (cutIdInt > 5)
                        {
                            obj3_retreatHelpRight.Add(unitGroup);
                        }
                        else
                        {
                            obj3_retreatHelpLeft.Add(unitGroup);
                        }
                    }
                }
                if (unitGroup.name.Contains("townFrench"))
                {
                    obj3_townGroups.Add(unitGroup);
                }
                AddGrenadeToGroup(unitGroup);
                unitGroup.ShowUnitGroup(false);
            }
            else if (unitGroup.name.Contains("obj4"))
            {
                if (unitGroup.name.Contains("firstPoint"))
                {
                    obj4_firstPoint.Add(unitGroup);
                }
                if (unitGroup.name.Contains("secondPoint"))
                {
                    obj4_secondPoint.Add(unitGroup);
                }
                if (unitGroup.name.Contains("artilleryBastion"))
                {
                    obj4_artilleryBastian.Add(unitGroup);
                }
                if (unitGroup.name.Contains("townCentre"))
                {
                    obj4_townCenter.Add(unitGroup);
                }
                AddGrenadeToGroup(unitGroup);
                unitGroup.ShowUnitGroup(false);
            }
            else if (unitGroup.name.Contains("victory"))
            {
                unitGroup.ShowUnitGroup(false);
            }
        }
        // G_obj1_help_5 cannot be targeted; Addon1_GE01_Obj1 also makes it retreat as soon as it
        // enters combat.
        this.EnableUnitGroupTargeting("G_obj1_help_5", false);
    }

    /// <summary>
    /// Hitches the reinforcement guns to their halftracks, teleporting the trailers into place. It
    /// then gives every player1 and following group to allied Player3 and hides the following and
    /// reinforcement groups. Control returns to Player1 later: the core group in the
    /// MoveStartingPlayerGroup timer, and reinforcements in OnUnitEnteredLocation.
    /// </summary>
    private void InitPlayerGroups()
    {
        var reinfGroup1 = this.GetUnitGroup("G_player1_Reinforcement_1");
        
        Hitch(reinfGroup1.GetUnitByName("GE_halftrack_1"), reinfGroup1.GetUnitByName("GE_88mm_Flak36_1"), HitchOptions.TeleportTrailer, null);
        Hitch(reinfGroup1.GetUnitByName("GE_halftrack_2"), reinfGroup1.GetUnitByName("GE_50mm_Pak38_2"), HitchOptions.TeleportTrailer, null);
        Hitch(reinfGroup1.GetUnitByName("GE_halftrack_3"), reinfGroup1.GetUnitByName("GE_50mm_Pak38_3"), HitchOptions.TeleportTrailer, null);

        var reinfGroup2 = this.GetUnitGroup("G_player1_Reinforcement_2");
        
        Hitch(reinfGroup2.GetUnitByName("GE_halftrack"), reinfGroup2.GetUnitByName("GE_88mm_Flak36"), HitchOptions.TeleportTrailer, null);

        MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();

        this.SetPlayerForUnitGroup("G_player3_followingGroups_1", PlayerId.Player3);
        this.SetPlayerForUnitGroup("G_player3_followingGroups_2", PlayerId.Player3);
        this.SetPlayerForUnitGroup("G_player3_followingGroups_3", PlayerId.Player3);
        this.SetPlayerForUnitGroup("G_player1_Tank", PlayerId.Player3);
        this.SetPlayerForUnitGroup("G_player1_Infantry", PlayerId.Player3);
        this.SetPlayerForUnitGroup("G_player1_Support", PlayerId.Player3);
        this.SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
        this.SetPlayerForUnitGroup("G_player1_Reinforcement_1", PlayerId.Player3);
        this.SetPlayerForUnitGroup("G_player1_Reinforcement_2", PlayerId.Player3);

        this.GetUnitGroup("G_player3_followingGroups_1").ShowUnitGroup(false);
        this.GetUnitGroup("G_player3_followingGroups_2").ShowUnitGroup(false);
        this.GetUnitGroup("G_player3_followingGroups_3").ShowUnitGroup(false);
        this.GetUnitGroup("G_player1_Reinforcement_1").ShowUnitGroup(false);
        this.GetUnitGroup("G_player1_Reinforcement_2").ShowUnitGroup(false);
    }
    #endregion

    #region OBJECTIVE
    /// <summary>
    /// Leads into the opening cutscene; the first objective is only created at the end of the timer
    /// chain in OnTimerEnded.
    /// </summary>
    private void CreateNextObjective()
    {
        List<UnitGroup> removableUG = new List<UnitGroup>();

        if (removableUG.Count > 0)
        {
            foreach (UnitGroup ug in removableUG)
            {
                ug.ShowUnitGroup(false);
            }
        }

        // start chatters
        this.StartingCutScene();
    }
    #endregion

    #region CUTSCENE
    /// <summary>
    /// Puts the camera into cutscene mode with an instant turn and zoom. It then queues two timers:
    /// the core group moves at 2 seconds, and the first commander line plays at 10.
    /// </summary>
    private void StartingCutScene()
    {
        this.EnableCameraCutsceneMode();
        cutsceneCamera.TurnTo(-45f, 0f, null);
        cutsceneCamera.ZoomTo(0f, 0f, null);

        this.StartTimer("MoveStartingPlayerGroup", 2f, null);
        this.StartTimer("StartingChatter", 10f, null);
    }

    #endregion

    /// <summary>
    /// On each 20th frame the counter resets. The first animationFadingTime such ticks only count
    /// the delay down, and each later tick adds one to missionTimerSec. With the start value of 5,
    /// the ticks at frames 20 to 100 bring the delay to 0, and frame 120 sets missionTimerSec to 1.
    /// </summary>
    protected override void OnServerUpdate()
    {
        serverFrameCount++;
        if (serverFrameCount % 20 == 0)
        {
            serverFrameCount = 0;
            if (animationFadingTime > 0)
            {
                animationFadingTime--;
            }
            else
            {
                missionTimerSec += 1ul;
            }
        }
    }

    /// <summary>
    /// When the cmd_reinf line finishes, the arrived reinforcement is pinged at its first unit's
    /// position, but only if it still has active units. actualReinforcement is then cleared so the
    /// warning goes out once.
    /// </summary>
    internal override void OnChatterEnded()
    {
        string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
        if (chatterCode == "cmd_reinf")
        {
            if(this.actualReinforcement != null && this.actualReinforcement.GetActiveUnitCount(true, false) > 0)
            {
                this.SendMinimapWarning(MinimapWarningType.Reinforcement, this.actualReinforcement.units[0].ServerPosition);
                this.actualReinforcement = null;
            }
        }
    }

    /// <summary>
    /// Aircraft never trigger sensors. A Player3 unit whose group name holds "Reinforcement" must
    /// enter a location whose name also holds "Reinforcement". Its whole group then passes to
    /// Player1, is announced, and the location is disabled, so each sensor fires once.
    /// </summary>
    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if(unit.GetUnitType() == UnitType.Aircraft)
        {
            return;
        }
        if(unit.state.player == PlayerId.Player3 && unit.unitGroup != null && unit.unitGroup.name.Contains("Reinforcement") && locationName.Contains("Reinforcement"))
        {
            if(unit.unitGroup.name == "G_player1_Reinforcement_1")
            {
                // Only the first reinforcement group is disbanded as a convoy before the handover.
                this.DisbandConvoy("G_player1_Reinforcement_1");
            }
            this.SetPlayerForUnitGroup(unit.unitGroup.name, PlayerId.Player1);
            this.actualReinforcement = unit.unitGroup;
            this.MissionChatter(Portrait.GE_Commander, "cmd_reinf", 0, 2, MissionVoiceMode.Normal);
            this.DisableLocation(locationName);
        }
    }

    #region TIMER/EVENTS
    /// <summary>
    /// Runs the opening as a chain of timers. MoveStartingPlayerGroup sends the core group off,
    /// returns it to Player1, runs two camera paths and queues the final turn 6 seconds later. The
    /// final turn's zoom callback leaves cutscene mode and queues CreateFirstObjective 1.5 seconds
    /// later, which creates Addon1_GE01_Obj1.
    /// </summary>
    internal override void OnTimerEnded(string name)
    {
        if (name == "CreateFirstObjective")
        {
            this.CreateObjective<Addon1_GE01_Obj1>("a1_ge01_obj01");
        }
        else if (name == "StartingChatter")
        {
            MissionChatter(Portrait.GE_Commander, "a1_ge01_cmdr01", 0, 2, MissionVoiceMode.Normal);
        }
        else if (name == "MoveStartingPlayerGroup")
        {
            this.MoveToLocation("G_player1_Core", "L_obj1_player1_start", MoveMode.EdgeWalk, null, -1);
            this.SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);

            // The second camera path starts from the completion callback of the first.
            this.cutsceneCamera.MoveOnPath("P_startCameraMove_1", 0f, 6, null, () =>
            {
                this.cutsceneCamera.MoveOnPath("P_startCameraMove_2", 0f, 6, null, null);
            });
            this.StartTimer("StartingCutscene_FinalCameraTurn", 6f, null);
        }
        else if (name == "StartingCutscene_FinalCameraTurn")
        {
            this.cutsceneCamera.TurnTo(0f, 6f, null);
            this.cutsceneCamera.ZoomTo(1f, 6f, delegate ()
            {
                this.DisableCameraCutsceneMode();
                this.StartTimer("CreateFirstObjective", 1.5f, null);
            });
        }
    }

    #endregion
}
