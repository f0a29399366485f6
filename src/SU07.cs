/*
 * Sets up and scripts the opening of a mission for four players: three Russian players on Team1
 * against a German Player2 on Team2. OnStart hides many enemy groups, puts German infantry inside
 * buildings and trenches, and on the first challenge gives extra grenades to some infantry.
 * OnServerUpdate turns server frames into whole seconds and, five seconds after the title delay,
 * sends two recon planes and queues commander chatter. When a recon plane dies, that chatter ends
 * with SU07_Obj1 being created and the core group handed to Player1. SU07_Obj1 shares missionState
 * with the mission and waits for three defence groups to be wiped out before it hands over to
 * SU07_Obj2.
 */
using System;
using System.Linq;

public class SU07 : Mission
{
    /// <summary>
    /// Counts OnServerUpdate calls. It is reset to zero on every 20th call, so it only ranges from
    /// 0 to 19 between ticks.
    /// </summary>
    internal ulong serverFrameCount = 0;
    const int OBJ1_START_SEC = 1;
    /// <summary>
    /// Whole seconds since the mission started. It rises by one per 20 server updates and is
    /// compared with the title delay to start the recon sequence.
    /// </summary>
    internal ulong missionTimerSec = 0;
    /// <summary>
    /// SU07_Obj1.OnStart raises this from 0 to 1. The south attack trigger in that objective fires
    /// only while it equals 1.
    /// </summary>
    public int missionState = 0;
    /// <summary>
    /// Scratch reference reused for every teleport in OnStart; it holds the infantry unit currently
    /// being placed.
    /// </summary>
    private ServerUnit unitToTeleport;
    /// <summary>
    /// Scratch reference for the target building or trench. It is reassigned only when the target
    /// changes, so each following unit goes into the last building set.
    /// </summary>
    private ServerUnit buildingToTeleport;
    /// <summary>
    /// Plane returned by the first recon call. OnUnitDied compares dying units against this and
    /// reconPlane2.
    /// </summary>
    private ServerUnit reconPlane1;
    private ServerUnit reconPlane2;
    /// <summary>
    /// Latch so the shoot-down chatter plays once, even if both recon planes die.
    /// </summary>
    private bool reconShotDown = false;
    public UnitPrototype geRifle;
    public UnitPrototype geMG;
    public UnitPrototype geRocket;
    public UnitPrototype geSMG;
    /// <summary>
    /// Counts down through infantry units during the challenge bonus. Starting at 3, units one to
    /// three drop it to 0 and the fourth receives the bonus and resets it, so every fourth infantry
    /// unit in the list is rewarded.
    /// </summary>
    private int infantryBonusCounter = 3;

	/// <summary>
	/// Runs once at mission start. It sets teams and nations, gives the core and reinforcement
	/// groups to Player3, hides groups, garrisons buildings and trenches, and then applies any
	/// challenge bonus.
	/// </summary>
	internal override void OnStart()
	{
	    // year and month of mission
        year = 1945;
		month = 5;
        // Set time thresholds for 2/3 stars (in secs)
        secondStarThreshold = 51000;
        thirdStarThreshold = 64000;

        // Players 1, 3 and 4 share Team1 and fight Player2, who is alone on Team2.
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player4, TeamId.Team1);

        SetPlayerNation(PlayerId.Player1, Nation.Russian);
        SetPlayerNation(PlayerId.Player2, Nation.German);
        SetPlayerNation(PlayerId.Player3, Nation.Russian);
        SetPlayerNation(PlayerId.Player4, Nation.Russian);

		// Skills are initialised after nations are set and before any units are handed over or
		// moved.
		MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();
        // Defeat is switched back on only in OnChatterEnded, at the moment G_player1_Core is
        // handed to Player1.
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;

        // The core and reinforcement groups start under Player3, so the opening move to L_Starter
        // is scripted. Of these groups, the shown code returns only G_player1_Core to Player1.
        SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
        SetPlayerForUnitGroup("G_p1_Reinf1", PlayerId.Player3);
        SetPlayerForUnitGroup("G_p1_Reinf2", PlayerId.Player3);
        SetPlayerForUnitGroup("G_p1_Reinf3", PlayerId.Player3);

        // These groups start hidden. Each string must exactly match a group name in the scene,
        // including suffixes such as " (1)".
        ShowUnitGroup("G_p1_Reinf1", false);
        ShowUnitGroup("G_p1_Reinf2", false);
        ShowUnitGroup("G_p1_Reinf3", false);
        ShowUnitGroup("G_p2_Def2_1", false);
        ShowUnitGroup("G_p2_Free2_1", false);
        ShowUnitGroup("G_p2_Ambush1", false);
        ShowUnitGroup("G_p2_Free5", false);
        ShowUnitGroup("G_p2_Infantry_09 (1)", false);
        ShowUnitGroup("G_obj2_Ungrouped", false);
        ShowUnitGroup("G_Bridge1_Minefield", false);
        ShowUnitGroup("G_p2_FreeDef4_1", false);
        ShowUnitGroup("G_p2_Bridge_Reinf1", false);
        ShowUnitGroup("G_p2_Bridge_Reinf2", false);
        ShowUnitGroup("G_p2_Art_02", false);
        ShowUnitGroup("G_p2_Art_01", false);
        ShowUnitGroup("G_p2_FreeDef4_2", false);
        ShowUnitGroup("G_p2_Free4_1", false);
        ShowUnitGroup("G_p2_Ambush2", false);
        ShowUnitGroup("G_p2_FreeDef4_3", false);
        ShowUnitGroup("G_p2_FreeDef4_4", false);
        ShowUnitGroup("G_p2_Obj4_Rally", false);
        ShowUnitGroup("G_p2_Obj4_Coward1", false);
        ShowUnitGroup("G_p2_Obj4_Coward2", false);
        ShowUnitGroup("G_p2_Obj4_Coward3", false);
        ShowUnitGroup("G_p2_Obj4_Coward4", false);
        ShowUnitGroup("G_p2_Obj4_Coward5", false);
        ShowUnitGroup("G_p2_Obj4_Coward6", false);
        ShowUnitGroup("G_p2_Trench_Infantry_13", false);
        ShowUnitGroup("G_p2_Trench_Infantry_14", false);
        ShowUnitGroup("G_p2_Trench_Infantry_15", false);
        ShowUnitGroup("G_p2_Trench_Infantry_16", false);
        ShowUnitGroup("G_p2_Trench_Infantry_17", false);
        ShowUnitGroup("G_p2_Trench_Infantry_18", false);
        ShowUnitGroup("G_p2_Trench_Infantry_19", false);
        ShowUnitGroup("G_p2_Trench_Infantry_20", false);
        ShowUnitGroup("G_p2_Trench_Infantry_21", false);
        ShowUnitGroup("G_p2_Def3_1", false);
        ShowUnitGroup("G_p2_Def3_2", false);
        ShowUnitGroup("G_p2_Def3_3", false);
        ShowUnitGroup("G_p2_Def3_4", false);
        ShowUnitGroup("G_p2_Free3_2", false);
        ShowUnitGroup("G_p2_Free3_1", false);
        ShowUnitGroup("G_p2_Free6", false);
        ShowUnitGroup("G_p2_Free3_3", false);
        ShowUnitGroup("G_p2_Assault", false);
        ShowUnitGroup("G_p2_Free3_4", false);
        ShowUnitGroup("G_p2_Free3_6", false);
        ShowUnitGroup("G_p2_Free3_7", false);
        ShowUnitGroup("G_p2_Assault2", false);
        ShowUnitGroup("G_obj3_Ungrouped", false);
        ShowUnitGroup("G_Bridge2_Minefield", false);
        ShowUnitGroup("G_Station1_Minefield", false);
        ShowUnitGroup("G_Station3_Minefield", false);

        // Teleporting units to buildings
        // infantry gp
        unitToTeleport = GetUnitGroup("G_p2_Infantry_01").GetUnitByName("GE_rifle");
        buildingToTeleport = GetUnitByName("Occupied_01");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        // No new building lookup here, so this unit joins Occupied_01 together with the previous
        // one. Reordering these pairs would put units in the wrong building.
        unitToTeleport = GetUnitGroup("G_p2_Infantry_01").GetUnitByName("GE_rifle (1)");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_01").GetUnitByName("GE_mg");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_01").GetUnitByName("GE_rocket");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );
        
        unitToTeleport = GetUnitGroup("G_p2_Infantry_02").GetUnitByName("GE_rifle");
        buildingToTeleport = GetUnitByName("Occupied_02");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_02").GetUnitByName("GE_mg");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_02").GetUnitByName("GE_smg");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_02").GetUnitByName("GE_rocket (1)");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        // G_p2_Def2_1 is hidden above but is still garrisoned into Occupied_03 here.
        unitToTeleport = GetUnitGroup("G_p2_Def2_1").GetUnitByName("GE_smg");
        buildingToTeleport = GetUnitByName("Occupied_03");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Def2_1").GetUnitByName("GE_rifle (4)");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Def2_1").GetUnitByName("GE_rifle (5)");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Def2_1").GetUnitByName("GE_rocket");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Def2_1").GetUnitByName("GE_rifle");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Def2_1").GetUnitByName("GE_rifle (1)");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );
        
        unitToTeleport = GetUnitGroup("G_p2_Infantry_03").GetUnitByName("GE_rifle");
        buildingToTeleport = GetUnitByName("Occupied_08");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_03").GetUnitByName("GE_rifle (1)");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_03").GetUnitByName("GE_mg");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_03").GetUnitByName("GE_rocket");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_04").GetUnitByName("GE_rifle");
        buildingToTeleport = GetUnitByName("Occupied_09");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_04").GetUnitByName("GE_mg");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_04").GetUnitByName("GE_smg");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_05").GetUnitByName("GE_rifle");
        buildingToTeleport = GetUnitByName("Occupied_12");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_05").GetUnitByName("GE_rocket");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_06").GetUnitByName("GE_rifle");
        buildingToTeleport = GetUnitByName("Occupied_11");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_06").GetUnitByName("GE_mg");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_06").GetUnitByName("GE_smg");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false ); 

        unitToTeleport = GetUnitGroup("G_p2_Infantry_07").GetUnitByName("GE_rifle");
        buildingToTeleport = GetUnitByName("Occupied_13");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_07").GetUnitByName("GE_rocket");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        // Group 09 goes to Occupied_14 and group 08 to Occupied_15. Group and building numbers do
        // not follow each other in this list.
        unitToTeleport = GetUnitGroup("G_p2_Infantry_09").GetUnitByName("GE_rifle");
        buildingToTeleport = GetUnitByName("Occupied_14");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_09").GetUnitByName("GE_mg");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_08").GetUnitByName("GE_rifle");
        buildingToTeleport = GetUnitByName("Occupied_15");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_08").GetUnitByName("GE_rocket");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_10").GetUnitByName("GE_rocket");
        buildingToTeleport = GetUnitByName("Occupied_19");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_10").GetUnitByName("GE_rocket (1)");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_10").GetUnitByName("GE_mg (1)");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        // Snipers and a rocket unit are placed in railway structures rather than houses, using the
        // same teleport call.
        unitToTeleport = GetUnitGroup("G_p2_Infantry_11").GetUnitByName("GE_sniper");
        buildingToTeleport = GetUnitByName("railwayCrane_Sniper_Spot");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_12").GetUnitByName("GE_rocket");
        buildingToTeleport = GetUnitByName("railwayTower_Scouts");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Infantry_12").GetUnitByName("GE_sniper");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        // Trenches
        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_01").GetUnitByName("GE_rifle");
        buildingToTeleport = GetUnitByName("Trench01a");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_01").GetUnitByName("GE_rifle (1)");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_01").GetUnitByName("GE_smg");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_02").GetUnitByName("GE_rifle");
        buildingToTeleport = GetUnitByName("Trench01b");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_02").GetUnitByName("GE_rocket");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_02").GetUnitByName("GE_mg");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_03").GetUnitByName("GE_rifle");
        buildingToTeleport = GetUnitByName("Trench01c");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_03").GetUnitByName("GE_rifle (1)");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_03").GetUnitByName("GE_rifle (2)");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_04").GetUnitByName("GE_rifle");
        buildingToTeleport = GetUnitByName("Trench02a2");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_04").GetUnitByName("GE_rifle (1)");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_04").GetUnitByName("GE_smg");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_05").GetUnitByName("GE_rifle");
        buildingToTeleport = GetUnitByName("Trench02b1");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_05").GetUnitByName("GE_rocket");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_05").GetUnitByName("GE_mg");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_06").GetUnitByName("GE_rifle");
        buildingToTeleport = GetUnitByName("Trench02c");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_06").GetUnitByName("GE_rifle (1)");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_06").GetUnitByName("GE_rifle (2)");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_07").GetUnitByName("GE_rifle");
        buildingToTeleport = GetUnitByName("Trench02d1");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_07").GetUnitByName("GE_rifle (1)");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_07").GetUnitByName("GE_rifle (2)");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_08").GetUnitByName("GE_rifle");
        buildingToTeleport = GetUnitByName("Trench02e");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_08").GetUnitByName("GE_rocket");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_08").GetUnitByName("GE_mg");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_09").GetUnitByName("GE_rifle");
        buildingToTeleport = GetUnitByName("Trench03a1");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_09").GetUnitByName("GE_rifle (1)");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_09").GetUnitByName("GE_smg");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_10").GetUnitByName("GE_rifle");
        buildingToTeleport = GetUnitByName("Trench03b1");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_10").GetUnitByName("GE_rocket");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_10").GetUnitByName("GE_mg");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_11").GetUnitByName("GE_rifle");
        buildingToTeleport = GetUnitByName("Trench04a1");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_11").GetUnitByName("GE_rifle (1)");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_11").GetUnitByName("GE_rifle (2)");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_12").GetUnitByName("GE_rifle");
        buildingToTeleport = GetUnitByName("Trench04b2");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_12").GetUnitByName("GE_rifle (1)");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        unitToTeleport = GetUnitGroup("G_p2_Trench_Infantry_12").GetUnitByName("GE_rifle (2)");
        TeleportUnitInUnit( unitToTeleport, buildingToTeleport, false );

        // Challenge bonuses
        if (GetCurrentChallenge() == ChallengeType.First)
        {
            // Walks every active client unit, not only one player's units. So any infantry in the
            // list, of either side, can receive a bonus.
            foreach (Unit u in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits)
            {
                // Non-infantry units are skipped before the counter is touched, so only infantry
                // count towards every fourth unit.
                if (u.prototype.type != UnitType.Infantry) continue;
                if (infantryBonusCounter == 0)
                {
                    // The counter resets even when the unit's subtype matches none of the branches
                    // below. In that case that fourth slot gives no bonus.
                    infantryBonusCounter = 3;
                    if (u.prototype.subtype == Subtype.ATRifle)
                    {
                        // AT rifle and SMG units get an AT grenade, MG units a panzerfaust, and
                        // rifle and panzerschreck units a grenade, one of each.
                        u.state.resources.grenadeAT += 1;
                    }
                    if (u.prototype.subtype == Subtype.MG)
                    {
                        u.state.resources.panzerfaust += 1;
                    }
                    if (u.prototype.subtype == Subtype.Panzerschreck)
                    {
                        u.state.resources.grenade += 1;
                    }
                    if (u.prototype.subtype == Subtype.Rifle)
                    {
                        u.state.resources.grenade += 1;
                    }
                    if (u.prototype.subtype == Subtype.SMG)
                    {
                        u.state.resources.grenadeAT += 1;
                    }
                }
                else
                {
                    infantryBonusCounter--;
                }
            }
        }
	}

    /// <summary>
    /// Fires ambush orders when named trigger units enter combat. There is no latch, so the orders
    /// are issued again each time a trigger unit enters combat.
    /// </summary>
    internal override void OnUnitGotInCombat(ServerUnit unit)
    {
		// Ambush
		if(unit.name == "GE_Panther-D_Bunker_Ambush_Trigger")
		{
			// G_p2_Ambush1 becomes a freelancer group before its attack move is issued. The first
			// trigger also releases G_p2_Assault towards L_obj2_1.
			GetUnitGroup("G_p2_Ambush1").type = UnitGroup.UnitGroupType.Freelancer;
			AttackMoveToLocation("G_p2_Ambush1", "L_Ambush1");
			AttackMoveToLocation("G_p2_Assault", "L_obj2_1");			
		}

		if(unit.name == "GE_Panther-D_Bunker_Ambush_Trigger2")
		{
			AttackMoveToLocation("G_p2_Ambush2", "L_Ambush2");			
		}

        if (unit.name == "GE_Panther-D_Bunker_Ambush_Trigger3")
        {
            AttackMoveToLocation("G_p2_Assault2", "L_Ambush4");
        }

		// No tanks for those people
		if(unit.unitGroup != null && unit.unitGroup.name == "G_p2_Free1_3")
			unit.unitGroup.Retreat();
	}

    // Update
    protected override void OnServerUpdate()
    {
        // Runs every server update. Only the tick block below does any mission work.
        serverFrameCount++;

        // One tick per second
        if (serverFrameCount % 20 == 0)
        {
            // Resetting here keeps the modulo test firing every 20 frames. Frames 1 to 20 give the
            // first second, and frames 21 to 40, counted again from 1, give the second.
            serverFrameCount = 0;
            missionTimerSec++;
            
            // Update objectives
            if (missionTimerSec == MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 5)
            {
                // Call recon support
                AddAirSupport(PlayerId.Player3, AircraftType.Recon, 1, 1);
                AddAirSupport(PlayerId.Player4, AircraftType.Recon, 1, 1);

                // The two planes fly to L_obj1_4 and L_obj1_3, the same locations marked as attack
                // targets in SU07_Obj1.
                reconPlane1 = CallAirStrike(AircraftType.Recon, "L_obj1_4", PlayerId.Player3, null, null, null, null);
                reconPlane2 = CallAirStrike(AircraftType.Recon, "L_obj1_3", PlayerId.Player4, null, null, null, null);

                // Three commander lines are queued. The end of su07_cmdr01 starts the core group's
                // move in OnChatterEnded.
                MissionChatter(Portrait.SU_Commander, "su07_cmdr01", 0, 2.0f);
                MissionChatter(Portrait.SU_Commander, "su07_cmdr02", 0, 2.0f);
                MissionChatter(Portrait.SU_Commander, "su07_cmdr03", 0, 2.0f);
            }

        }
    }

    /// <summary>
    /// Either recon plane dying triggers the shoot-down chatter once. A second plane dying
    /// afterwards is ignored because of the latch.
    /// </summary>
    internal override void OnUnitDied(ServerUnit unit)
    {
        if (!reconShotDown)
        {
            if (unit == reconPlane1 || unit == reconPlane2)
            {
                MissionChatter(Portrait.SU_Commander, "su07_cmdr04", 0, 2.0f);
                reconShotDown = true;
            }
        }
    }

    internal override void OnChatterEnded()
    {
        // Reacts to whichever chatter just finished, matched by its code string.
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "su07_cmdr01")
        {
            // The core group is still under Player3 here, so this move to L_Starter is scripted,
            // not player-controlled.
            MoveToLocation("G_player1_Core", "L_Starter", MoveMode.EdgeWalk);
        }

        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "su07_cmdr04")
        {
            // Only the end of su07_cmdr04, which follows a recon plane dying, creates the first
            // objective. Control of the core group and defeat checks switch on at the same moment.
            CreateObjective<SU07_Obj1>("su07_obj01");
            SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
            MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
        }
    }
}

/// <summary>
/// Objective in which three marked enemy defence groups must be wiped out. It also sends ambush
/// orders when Player1 units enter trigger locations, and its closing chatter creates SU07_Obj2.
/// </summary>
[Serializable]
public class SU07_Obj1 : ObjectiveLogic
{
    /// <summary>
    /// Indices match the location numbers minus one: L_obj1_1 is 0, L_obj1_3 is 2 and L_obj1_4 is
    /// 3. Slots 1 and 4 are never filled.
    /// </summary>
    private Marker[] markerObj1 = new Marker[5];
	/// <summary>
	/// Latch so the artillery chatter plays only for the first combat of the K18 trigger unit.
	/// </summary>
	private bool artilleryObjGiven = false;
	private bool objCompleted = false; // just to trigger the closing if wiped twice	
    /// <summary>
    /// Set when the objective object is built. The cast throws if the running mission is not SU07.
    /// </summary>
    SU07 m = (SU07)MonoBehaviourSingleton<Mission>.instance;

    /// <summary>
    /// One flag per required group. Because they are set in any order, the completion test runs
    /// after every wipe event.
    /// </summary>
    private bool firstWiped = false;
    private bool secondWiped = false;
    private bool thirdWiped = false;

	public override void OnStart() 
	{ 
		markerObj1[0] = objective.AddMarker("L_obj1_1", MarkerType.Attack, MarkerSize.Large);		
		markerObj1[2] = objective.AddMarker("L_obj1_3", MarkerType.Attack, MarkerSize.Large);
		markerObj1[3] = objective.AddMarker("L_obj1_4", MarkerType.Attack, MarkerSize.Large);

	    // Moves missionState from 0 to 1, which arms the L_obj1_Attack trigger below.
	    m.missionState++;
	}

	public override void OnUnitGotInCombat(ServerUnit unit)
	{
		if(!artilleryObjGiven)
		{
			if(unit.name == "GE_173mm_K18_Trigger")
			{
				// The end of this chatter queues su07_cmdr05 in OnChatterEnded.
				MissionChatter(Portrait.SU_Sergeant, "su07_serg01", 0, 2.0f);      
				artilleryObjGiven = true;
			}
		}
	}
	
	public override void OnUnitDied(ServerUnit unit) 
    { 
		// Only writes the dead unit's group name to the Unity log. Units with no group are skipped
		// to avoid reading a null group.
		if(unit.unitGroup != null)            
            UnityEngine.Debug.Log(unit.unitGroup.name);
	}

    public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
    {
        switch (wipedGroup.name)
        {
            // Each matching wipe removes its marker, sets its flag and plays the same sergeant
            // line. Groups with other names change nothing.
            case "G_p2_Def1_1":
                {
                    markerObj1[0].Destroy();
                    firstWiped = true;
                    MissionChatter(Portrait.SU_Sergeant, "su07_serg02", 0, 2.0f);                
                    break;
                }
            case "G_p2_Def1_3":
                {
                    markerObj1[2].Destroy();
                    secondWiped = true;
                    MissionChatter(Portrait.SU_Sergeant, "su07_serg02", 0, 2.0f);                
                    break;
                }
            case "G_p2_Def1_4":
                {
                    markerObj1[3].Destroy();
                    thirdWiped = true;
                    MissionChatter(Portrait.SU_Sergeant, "su07_serg02", 0, 2.0f);                
                    break;
                }
        }

        if (!objCompleted)
        {
            // Completes on whichever of the three wipes comes last. For example, wiping Def1_4,
            // then Def1_1, then Def1_3 completes on Def1_3.
            if(firstWiped && secondWiped && thirdWiped)
            {
                // Set before the chatter is queued, so later wipe events cannot queue the closing
                // lines again.
                objCompleted = true;
                MissionChatter(Portrait.SU_Sergeant, "su07_serg03", 0, 2.0f);
                // The end of su07_cmdr06 is what closes this objective in OnChatterEnded.
                MissionChatter(Portrait.SU_Commander, "su07_cmdr06", 0, 2.0f);
            }
        }
    }

    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        // Attack space from south
        if (m.missionState == 1 && locationName == "L_obj1_Attack" && unit.state.player == PlayerId.Player1)
        {
            // Sends G_p2_Free2 to attack the location, then disables it so the trigger fires once.
            // Only Player1 units count, and only while missionState is 1.
            AttackMoveToLocation("G_p2_Free2", "L_obj1_Attack");
            DisableLocation("L_obj1_Attack");
        }

        // Same one-shot pattern for the third ambush, but this one does not check missionState.
        if (locationName == "L_Ambush3" && unit.state.player == PlayerId.Player1)
        {
            AttackMoveToLocation("G_p2_Free1_6", "L_Ambush3");
            DisableLocation("L_Ambush3");
        }
    }

    public override void OnChatterEnded()
    {
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "su07_serg01")
        {
            // Chains the commander's reply after the sergeant's artillery line.
            MissionChatter(Portrait.SU_Commander, "su07_cmdr05", 0, 2.0f);
        }

        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "su07_cmdr06")
        {
            // Marks success first, then creates the next objective, and only then removes this
            // one.
            SetObjectiveSuccess();
            CreateObjective<SU07_Obj2>("su07_obj02");
            DestroyObjective();
        }
    }
}
