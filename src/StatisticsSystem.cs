/*
 * Collects per-match combat statistics and badge counts, turns them into scores, and sends usage
 * events to Unity Analytics. OnUnitDied is the main entry: it updates the local player's totals
 * (damage dealt and received, kills and losses by unit category), updates the PlayerStats entries
 * of the attacker's player and of the victim's owner, and awards badges through OnBadgeProgress
 * and OnBadgeProgressMultiplayer. IssueCommand marks special commands as used, and ReportBadges
 * and ReportCommands later send one event per badge or command. GetTotalScore and
 * GetMultiplayerTotalScore read these counters. Start must run before any recording, since it
 * creates playerStats and the command flags.
 */
using Kite;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Analytics;

class StatisticsSystem : MonoBehaviourSingleton<StatisticsSystem>
{
    /// <summary>
    /// Per-player counters for multiplayer results, one per slot in playerStats, indexed by the
    /// numeric PlayerId. Each array has one slot per DestroyedUnitType or BadgeType value and is
    /// indexed by that value.
    /// </summary>
    internal class PlayerStats
    {
        internal int damageCaused = 0;
        internal int damageReceived = 0;
        internal int[] destroyedUnits = new int[Enum.GetValues(typeof(DestroyedUnitType)).Length];
        /// <summary>
        /// Kills of units the attacker's player is allied with, kept apart from destroyedUnits and
        /// shown in brackets by GetDestroyedUnitsNumber.
        /// </summary>
        internal int[] destroyedAlliledUnits = new int[Enum.GetValues(typeof(DestroyedUnitType)).Length];
        internal int[] lostUnits = new int[Enum.GetValues(typeof(DestroyedUnitType)).Length];
        internal int[] badgeStatus = new int[Enum.GetValues(typeof(BadgeType)).Length];
    }

    /// <summary>
    /// Flat bonus added after the badge bonuses in both score methods, before the result is clamped
    /// at zero.
    /// </summary>
    internal int extraScore = 0;
    /// <summary>
    /// Local player's totals: damageCaused sums the full HP of enemy units destroyed, and
    /// damageReceived sums the full HP of own units lost; their difference is the base of
    /// GetTotalScore.
    /// </summary>
    internal int damageCaused = 0;
    internal int damageReceived = 0;
    /// <summary>
    /// Local player's badge counts by BadgeType value; only OnBadgeProgress raises them.
    /// </summary>
    private int[] badgeStatus = new int[Enum.GetValues(typeof(BadgeType)).Length];
    /// <summary>
    /// Local player's kills and losses with 8 slots, indexed by the category GetDestroyedUnitType
    /// returns.
    /// </summary>
    internal int[] destroyedUnits = new int[8];
    internal int[] lostUnits = new int[8];
    /// <summary>
    /// Every BadgeType value, cached once by the static constructor so the score loops don't call
    /// Enum.GetValues each time.
    /// </summary>
    static BadgeType[] badgeTypes;
    /// <summary>
    /// One entry per player slot, filled in Start; indexed by (int)PlayerId, so player ids must
    /// stay below 8.
    /// </summary>
    internal StatisticsSystem.PlayerStats[] playerStats = new StatisticsSystem.PlayerStats[8];

    /// <summary>
    /// One flag per AnalyticsCommand value, set by IssueCommand; it records only whether a command
    /// was used, not how often.
    /// </summary>
    internal bool[] usedAnalyticsCommands;

    /// <summary>
    /// Allocates the per-player entries and the command flags; OnUnitDied, IssueCommand and the
    /// multiplayer getters dereference them, so they can't be called before Start.
    /// </summary>
    void Start()
    {
        for (int i = 0; i < 8; ++i)
        {
            playerStats[i] = new PlayerStats();
        }
        usedAnalyticsCommands = new bool[Enum.GetValues(typeof(AnalyticsCommand)).Length];
    }

    /// <summary>
    /// Runs once before the class is first used and copies the enum values in the order
    /// Enum.GetValues returns them.
    /// </summary>
    static StatisticsSystem()
    {
        Array badges = Enum.GetValues(typeof(BadgeType));
        StatisticsSystem.badgeTypes = new BadgeType[badges.Length];
        for (int i = 0, c = badges.Length; i < c; ++i)
        {
            StatisticsSystem.badgeTypes[i] = (BadgeType)badges.GetValue(i);
        }
    }

    /// <summary>
    /// Sends one GameStat event per badge type the local player earned at least once; the event
    /// carries the badge name, not the count. The loop casts 0..n-1 to BadgeType, which matches the
    /// enum only if its values are numbered contiguously from zero.
    /// </summary>
    internal void ReportBadges()
    {
        int badgeNumber = Enum.GetValues(typeof(BadgeType)).Length;
        for (int i = 0; i < badgeNumber; ++i)
        {
            BadgeType badgeType = (BadgeType)i;
            int number = GetBadgeNumber(badgeType);
            if (number > 0)
            {
                UnityEngine.Analytics.Analytics.CustomEvent(AnalyticsType.GameStat.ToString(), new Dictionary<string, object>()
                {
                    {AnalyticsSubType.Badge.ToString(), badgeType.ToString()}
                });
            }
        }
    }

    /// <summary>
    /// Sends one GameStat event for each flag set by IssueCommand, named by the AnalyticsCommand
    /// value at that index.
    /// </summary>
    internal void ReportCommands()
    {
        for (int i = 0, c = usedAnalyticsCommands.Length; i < c; ++i)
        {
            if (!usedAnalyticsCommands[i])
                continue;
            AnalyticsCommand command = (AnalyticsCommand)i;
            UnityEngine.Analytics.Analytics.CustomEvent(AnalyticsType.GameStat.ToString(), new Dictionary<string, object>()
            {
                {AnalyticsSubType.Commands.ToString(), command.ToString()}
            });
        }
    }

    /// <summary>
    /// Maps a unit command to the analytics category it counts as and flags it. Three types count
    /// only with a flag: AttackUnit needs APCRAttack, AttackGround needs ImprovedHEAttack, and
    /// Repair needs Reinforce. Any other unmapped pairing leaves None, and nothing is recorded.
    /// </summary>
    internal void IssueCommand(UnitCommandType commandType, CommandFlags flags = CommandFlags.None)
    {
        AnalyticsCommand command = AnalyticsCommand.None;
        switch (commandType)
        {
            case UnitCommandType.AttackUnit:
                if ((flags & CommandFlags.APCRAttack) != 0)
                {
                    command = AnalyticsCommand.APCRAmmo;
                }
                break;
            case UnitCommandType.AttackGround:
                if ((flags & CommandFlags.ImprovedHEAttack) != 0)
                {
                    command = AnalyticsCommand.ImprovedHEAmmo;
                }
                break;
            case UnitCommandType.AttackUnitWithGrenade:
            case UnitCommandType.AttackGroundWithGrenade:
                command = AnalyticsCommand.Grenade;
                break;
            case UnitCommandType.AttackUnitWithPanzersfaust:
            case UnitCommandType.AttackGroundWithPanzerfaust:
                command = AnalyticsCommand.Panzerfaust;
                break;
            case UnitCommandType.AttackUnitWithGrenadeAT:
            case UnitCommandType.AttackGroundWithGrenadeAT:
                command = AnalyticsCommand.ATGrenade;
                break;
            case UnitCommandType.OpenHatch:
                command = AnalyticsCommand.OpenHatch;
                break;
            case UnitCommandType.LayTNT:
                command = AnalyticsCommand.LayTNT;
                break;
            case UnitCommandType.LayMine:
                command = AnalyticsCommand.LayMine;
                break;
            case UnitCommandType.UseMedkit:
                command = AnalyticsCommand.Medkit;
                break;
            case UnitCommandType.UseRepairkit:
                command = AnalyticsCommand.RepairKit;
                break;
            case UnitCommandType.SetFortified:
                command = AnalyticsCommand.Fortify;
                break;
            case UnitCommandType.AttackGroundWithSmokeGrenade:
                command = AnalyticsCommand.SmokeGrenade;
                break;
            case UnitCommandType.UseSmokeGrenade:
                command = AnalyticsCommand.SmokeCharge;
                break;
            case UnitCommandType.AttackUnitWithRAM:
                command = AnalyticsCommand.Ram;
                break;
            case UnitCommandType.AttackUnitWithFirepower2:
                command = AnalyticsCommand.FirePower2;
                break;
            case UnitCommandType.UseEmergencySupplies:
                command = AnalyticsCommand.EmergencySupplies;
                break;

            case UnitCommandType.Repair:
                if ((flags & CommandFlags.Reinforce) != 0)
                {
                    command = AnalyticsCommand.ReinforceUnit;
                }
                break;
        }

        if (command == AnalyticsCommand.None)
        {
            return;
        }

        // Setting an already set flag changes nothing, so repeated uses still produce a single
        // event.
        usedAnalyticsCommands[(int)command] = true;
    }

    /// <summary>
    /// Records one unit death. Abandoned units, buildings, warship modules and units already
    /// counted are skipped. scoreGranted is set before any counting, so a second call for the same
    /// unit adds nothing.
    /// </summary>
    internal void OnUnitDied(ServerUnit attacker, ServerUnit unit)
    {
        if (unit.IsAbandoned() || unit.scoreGranted || unit.prototype.IsBuilding() || unit.IsWarshipModule())
        {
            return;
        }

        unit.scoreGranted = true;

        DestroyedUnitType destroyedUnitType = GetDestroyedUnitType(unit.prototype.subtype);

        // Local player's side: own losses add the unit's full HP to damageReceived, and kills of
        // units not allied to the local player add it to damageCaused. Deaths of allied units
        // owned by other players change neither total.
        if (this.IsOwnUnit(unit.state.player))
        {
            damageReceived += unit.GetFullHP();
            lostUnits[(int)destroyedUnitType]++;
        }
        else if (!GameLogic.instance.IsAlly(GameLogic.instance.localPlayer, unit.state.player))
        {
            damageCaused += unit.GetFullHP();
            destroyedUnits[(int)destroyedUnitType]++;

            //Badge set
            if (attacker != null)
            {
                // Housing: the victim was inside a unit that still has HP, is not a trench and has
                // no active crew left. OnBadgeProgress ignores units the local player doesn't own,
                // so these checks only credit the local player.
                if (unit.IsInBuilding() && unit.ownerUnit.state.hp > 0 &&
                    unit.ownerUnit.GetUnitType() != UnitType.Trench && unit.ownerUnit.crewManager.GetActiveCrewNumber() == 0)
                {
                    OnBadgeProgress(BadgeType.Housing, attacker);
                }
                if (unit.IsGroundVehicle())
                {
                    // Demolisher: a ground vehicle killed by a mine or TNT unit.
                    if (attacker.GetUnitType() == UnitType.Mine || attacker.GetUnitType() == UnitType.TNT)
                    {
                        OnBadgeProgress(BadgeType.Demolisher, attacker);
                    }
                }
                if (unit.IsGroundVehicle() && attacker.GetUnitType() == UnitType.Aircraft)
                {
                    // AirSupport: a ground vehicle killed by an aircraft.
                    OnBadgeProgress(BadgeType.AirSupport, attacker);
                }
            }
        }

        //multiplayer
        if (attacker != null)
        {
            // Multiplayer counters are kept for any attacker's player, not only the local one. A
            // kill of a non-allied unit adds to kills, adds the prototype HP to damageCaused and
            // runs the same three badge checks; an allied kill only goes to destroyedAlliledUnits.
            int index = (int)attacker.state.player;
            if (!GameLogic.instance.IsAlly(attacker.state.player, unit.state.player))
            {
                playerStats[index].destroyedUnits[(int)destroyedUnitType]++;
                playerStats[index].damageCaused += unit.prototype.hp;
                if (unit.IsInBuilding() && unit.ownerUnit.state.hp > 0 &&
                    unit.ownerUnit.GetUnitType() != UnitType.Trench && unit.ownerUnit.crewManager.GetActiveCrewNumber() == 0)
                {
                    OnBadgeProgressMultiplayer(BadgeType.Housing, attacker);
                }
                if (unit.IsGroundVehicle())
                {
                    if (attacker.GetUnitType() == UnitType.Mine || attacker.GetUnitType() == UnitType.TNT)
                    {
                        OnBadgeProgressMultiplayer(BadgeType.Demolisher, attacker);
                    }
                }
                if (unit.IsGroundVehicle() && attacker.GetUnitType() == UnitType.Aircraft)
                {
                    OnBadgeProgressMultiplayer(BadgeType.AirSupport, attacker);
                }
            }
            else
            {
                playerStats[index].destroyedAlliledUnits[(int)destroyedUnitType]++;
            }
        }
        // The victim's owner always gets the loss and the prototype HP as damage received, whether
        // or not an attacker is known.
        int idx = (int)unit.state.player;
        playerStats[idx].damageReceived += unit.prototype.hp;
        playerStats[idx].lostUnits[(int)destroyedUnitType]++;
    }

    /// <summary>
    /// Prints a breakdown of the local score to the debug log, but only in developer mode. The
    /// per-badge lines use this switch's own weights, while the total line comes from
    /// GetTotalScore, which is what callers receive.
    /// </summary>
    internal void LogScores()
    {
        if (MetaGameSingleton<PlayerProfile>.instance.isDeveloperMode == false)
            return;

        float baseScore = (damageCaused - damageReceived) * 1.0f;
        Debug.Log("Base Score: damageCaused - damageReceived * Multiplier =  Score: " + damageCaused + "-" + damageReceived + "*" + 1.0f + " = " + baseScore + "\n");
        foreach (BadgeType type in StatisticsSystem.badgeTypes)
        {
            int badgeNumber = GetBadgeNumberForScore(type);
            switch (type)
            {
                case BadgeType.CaptureEnemyUnit: //Snatcher
                    Debug.Log(" + " + type.ToString() + " num: " + badgeNumber + " score: " + baseScore * badgeNumber * 0.005f + "\n");
                    break;
                case BadgeType.SteelWall: //Bulwark
                case BadgeType.KilledVehicleByInfantry: //Stinger
                case BadgeType.Backstab: //Back Attack
                case BadgeType.Headshot: //Sharpshooter
                case BadgeType.DestoryAirplane: //Anti Air
                case BadgeType.Wounded:
                case BadgeType.AirSupport:
                    Debug.Log(" + " + type.ToString() + " num: " + badgeNumber + " score: " + baseScore * badgeNumber * 0.01f + "\n");
                    break;
                case BadgeType.SteelWallExtended: //Fortress
                case BadgeType.KilledVehicleByInfantryExtended: //Predator
                case BadgeType.BackstabExtended: //Assassin
                case BadgeType.CaptureEnemyUnitExtended: //Cunning
                case BadgeType.HeadshotExtended: //Deadeye
                case BadgeType.Housing:
                case BadgeType.Demolisher:
                    Debug.Log(" + " + type.ToString() + " num: " + badgeNumber + " score: " + baseScore * badgeNumber * 0.03f + "\n");
                    break;
            }
        }
        Debug.Log("Total Score: " + GetTotalScore() + "\n");
    }

    /// <summary>
    /// Local score: base = damageCaused - damageReceived, plus base × min(count, 10) × weight for
    /// each badge type, plus extraScore, clamped at 0 and truncated. Example: 1000 caused and 200
    /// received give a base of 800. Three Headshot badges add 800 × 3 × 0.005 = 12. Twelve
    /// Demolisher badges are capped at 10 and add 800 × 10 × 0.03 = 240, giving 1052 plus
    /// extraScore.
    /// </summary>
    internal int GetTotalScore()
    {
        float baseScore = (damageCaused - damageReceived) * 1.0f;

        // Bonuses scale from the unmodified base, so they don't compound and the order of badge
        // types doesn't matter.
        float tmpBaseScore = baseScore;
        foreach (BadgeType type in StatisticsSystem.badgeTypes)
        {
            // Badge types not listed in this switch add nothing to the score.
            switch (type)
            {
                case BadgeType.SteelWall: //Bulwark
                case BadgeType.CaptureEnemyUnit: //Snatcher
                case BadgeType.Headshot: //Sharpshooter
                case BadgeType.Wounded:
                    baseScore += tmpBaseScore * GetBadgeNumberForScore(type) * 0.005f;
                    break;
                case BadgeType.SteelWallExtended: //Fortress
                case BadgeType.KilledVehicleByInfantry: //Stinger
                case BadgeType.Backstab: //Back Attack
                case BadgeType.CaptureEnemyUnitExtended: //Cunning
                case BadgeType.HeadshotExtended: //Deadeye
                case BadgeType.DestoryAirplane: //Anti Air
                case BadgeType.Housing:
                case BadgeType.AirSupport:
                    baseScore += tmpBaseScore * GetBadgeNumberForScore(type) * 0.01f;
                    break;
                case BadgeType.KilledVehicleByInfantryExtended: //Predator
                case BadgeType.BackstabExtended: //Assassin
                case BadgeType.Demolisher:
                    baseScore += tmpBaseScore * GetBadgeNumberForScore(type) * 0.03f;
                    break;
            }
        }


        baseScore = baseScore + extraScore;
        
        // A negative base also makes every bonus negative; the clamp keeps the returned score at 0
        // or more.
        if(baseScore < 0)
        {
            baseScore = 0;
        }

        return (int)(baseScore);
    }
    //multi ***
    internal int GetMultiplayerTotalScore(PlayerId player)
    {
        // Uses the same weights as GetTotalScore, but from one player's PlayerStats, and the base
        // is only that player's damageCaused. extraScore is the single shared field, so every
        // player receives the same flat bonus.
        float baseScore = (playerStats[(int)player].damageCaused) * 1.0f;

        float tmpBaseScore = baseScore;
        foreach (BadgeType type in StatisticsSystem.badgeTypes)
        {
            switch (type)
            {
                case BadgeType.SteelWall: //Bulwark
                case BadgeType.CaptureEnemyUnit: //Snatcher
                case BadgeType.Headshot: //Sharpshooter
                case BadgeType.Wounded:
                    baseScore += tmpBaseScore * GetBadgeNumberForScore(player,type) * 0.005f;
                    break;
                case BadgeType.SteelWallExtended: //Fortress
                case BadgeType.KilledVehicleByInfantry: //Stinger
                case BadgeType.Backstab: //Back Attack
                case BadgeType.CaptureEnemyUnitExtended: //Cunning
                case BadgeType.HeadshotExtended: //Deadeye
                case BadgeType.DestoryAirplane: //Anti Air
                case BadgeType.Housing:
                case BadgeType.AirSupport:
                    baseScore += tmpBaseScore * GetBadgeNumberForScore(player, type) * 0.01f;
                    break;
                case BadgeType.KilledVehicleByInfantryExtended: //Predator
                case BadgeType.BackstabExtended: //Assassin
                case BadgeType.Demolisher:
                    baseScore += tmpBaseScore * GetBadgeNumberForScore(player, type) * 0.03f;
                    break;
            }
        }


        baseScore = baseScore + extraScore;

        if (baseScore < 0)
        {
            baseScore = 0;
        }

        return (int)(baseScore);
    }

    /// <summary>
    /// Scoring caps each badge count at 10, so further badges of one type raise the raw count but
    /// not the score.
    /// </summary>
    internal int GetBadgeNumberForScore(BadgeType type)
    {
        return Mathf.Min(GetBadgeNumber(type), 10);
    }

    internal int GetBadgeNumber(BadgeType type)
    {
        return badgeStatus[(int)type];
    }

    internal int GetBadgeNumberForScore(PlayerId player, BadgeType type)
    {
        return Mathf.Min(GetBadgeNumber(player,type), 10);
    }

    internal int GetBadgeNumber(PlayerId player, BadgeType type)
    {
        return playerStats[(int)player].badgeStatus[(int)type];
    }

    /// <summary>
    /// Sums the raw, uncapped counts over every badge slot of the local player.
    /// </summary>
    internal int GetAllBadgeNumber()
    {
        int badgeNumber = 0;
        for (int i = 0, c = badgeStatus.Length; i < c; ++i)
        {
            badgeNumber += GetBadgeNumber((BadgeType)i);
        }
        return badgeNumber;
    }

    /// <summary>
    /// Counts the badge and raises an OnBadgeEvent only when the earning unit belongs to the local
    /// player; other units are ignored here.
    /// </summary>
    internal void OnBadgeProgress(BadgeType type, ServerUnit unit)
    {
        if (!IsOwnUnit(unit.state.player))
        {
            return;
        }

        badgeStatus[(int)type]++;

        GameLogic.instance.AddEvent( new OnBadgeEvent(type,unit) );
    }

    /// <summary>
    /// Counts for any player and raises no event; the slot comes from the unit's player ident, not
    /// from state.player.
    /// </summary>
    internal void OnBadgeProgressMultiplayer(BadgeType type, ServerUnit unit)
    {
        int idx = (int)(unit.GetPlayer().ident);
        playerStats[idx].badgeStatus[(int)type]++;
    }

    private bool IsOwnUnit(PlayerId player)
    {
        return player == GameLogic.instance.localPlayer;
    }

    /// <summary>
    /// Returns the player's enemy kill total, followed by the allied kill total in brackets when
    /// there are any. For example, 5 kills and 2 allied kills give "5(2)", and 5 kills with none
    /// give "5".
    /// </summary>
    internal string GetDestroyedUnitsNumber( int player )
    {
        string ret = string.Empty;

        int val = 0;
        for ( int i = 0, c = Enum.GetValues( typeof( DestroyedUnitType ) ).Length; i < c; ++i )
            val += playerStats[player].destroyedUnits[i];

        ret = val.ToString();

        val = 0;
        for (int i = 0, c = Enum.GetValues(typeof(DestroyedUnitType)).Length; i < c; ++i)
            val += playerStats[player].destroyedAlliledUnits[i];
        
        if(val > 0)
            ret += "(" + val.ToString() + ")";
        return ret;
    }

    /// <summary>
    /// Total units this player lost across all categories.
    /// </summary>
    internal int GetLostUnitsNumber( int player )
    {
        int val = 0;
        for ( int i = 0, c = Enum.GetValues( typeof( DestroyedUnitType ) ).Length; i < c; ++i )
            val += playerStats[player].lostUnits[i];
        return val;
    }

    /// <summary>
    /// Groups unit subtypes into the categories that index the kill and loss arrays; any subtype
    /// not listed counts as Other.
    /// </summary>
    private DestroyedUnitType GetDestroyedUnitType(Subtype type)
    {
        switch (type)
        {
            case Subtype.Rifle:
            case Subtype.SMG:
            case Subtype.MG:
            case Subtype.TankCrew:
            case Subtype.Sniper:
            case Subtype.Medic:
            case Subtype.Officer:
            case Subtype.Mortar:
            case Subtype.ATRifle:
            case Subtype.Panzerschreck:
            case Subtype.Pilot:
            case Subtype.Paratrooper:
            case Subtype.Engineer:
                {
                    return DestroyedUnitType.Infantry;
                }
            case Subtype.LightTank:
            case Subtype.MediumTank:
            case Subtype.HeavyTank:
                {
                    return DestroyedUnitType.Tank;
                }
            case Subtype.SPAntiTank:
            case Subtype.TowedAntiTank:
                {
                    return DestroyedUnitType.AntiTank;
                }
            case Subtype.SPArtillery:
            case Subtype.SPAA:
            case Subtype.AA:
                {
                    return DestroyedUnitType.Artillery;
                }
            case Subtype.ReconCar:
            case Subtype.Transporter:
            case Subtype.Repair:
            case Subtype.Supply:
                {
                    return DestroyedUnitType.Vehicle;
                }
            case Subtype.Airplane:
                {
                    return DestroyedUnitType.Aircraft;
                }
            default:
                {
                    return DestroyedUnitType.Other;
                }
        }
    }
}
