/*
 * Defines a ScriptableObject asset describing one multiplayer general: its nation and country,
 * display data and skirmish AI. It also holds the unit lists used for starting forces,
 * paratroopers, the domination factory and classic-mode reinforcements. Lists that are read often
 * are turned into derived forms on first request and kept in internal fields: a flat paratrooper
 * array, a list of factory items, and per-difficulty display lists for reinforcements.
 * GetReinforcementUIList uses GetReinforcement to pick the source list and
 * UnitData.GetLimitedCount to scale counts, so its cache is discarded whenever the requested
 * player count changes.
 */
using UnityEngine;
using System.Collections.Generic;
using Kite;

[CreateAssetMenu(fileName = "General.asset", menuName = "Kite/Multiplayer General Asset", order = 0)]
public class MultiplayerGeneral : ScriptableObject
{
    [SerializeField, ReadOnly]
    public int GID;

    [Header("Reference")]
    public Nation nation;
    public Country country;

    [System.Serializable]
    public class UIData
    {
        public string nameBase;
        public string shortName;
        public string nationName;
        public string roleName;
        public string shortRoleName;

        public Sprite portrait;
        public Sprite smallPortrait;
        public Sprite disabledPortrait;

        public CampaignPack availability;
    }

    public UIData uiInfo = new UIData();

    [Header("AI")]
    public SkirmishAIPrototype skirmishAI;

    [Header("Starting Units")]
    public MultiplayerUnitList startingUnits;
    public MultiplayerUnitList startingSpecialUnits;
    public MultiplayerUnitList[] startingScoutGroups;

    [Header("Air Support")]
    public AircraftPrototypes airplanes;

    [Header("Paratroopers")]
    public MultiplayerUnitList paratrooperSquad;
    internal UnitPrototype[] paratrooperSquadCache;

    [Header("Domination")]
    public MultiplayerUnitList factoryBase;
    public MultiplayerUnitList factorySpecial;
    internal List<MultiplayerPrototype.FactoryItem> factoryCache;

    [Header("Classic Mode")]
    public MultiplayerUnitList[] zeppelinReinforcementsInfantry;
    public MultiplayerUnitList[] zeppelinReinforcementsSupport;
    public MultiplayerUnitList[] zeppelinReinforcementsTank;

    [HideInInspector]
    public int[] skills;

    /// <summary>
    /// Builds the flat array only on the first call; edits to paratrooperSquad after that are not
    /// reflected while the cache field stays set.
    /// </summary>
    internal UnitPrototype[] GetCachedParatrooperSquad()
    {
        if(paratrooperSquadCache == null)
        {
            paratrooperSquadCache = paratrooperSquad.GetAsPlainArray();
        }

        return paratrooperSquadCache;
    }

    /// <summary>
    /// Rebuilds when the cache is null or empty, so if both factory lists have no units the empty
    /// list is rebuilt on every call. Base items come before special items in the result.
    /// </summary>
    internal List<MultiplayerPrototype.FactoryItem> GetCachedFactory()
    {
        if(factoryCache == null || factoryCache.Count == 0)
        {
            factoryCache = new List<MultiplayerPrototype.FactoryItem>();
            foreach(var u in factoryBase.units)
            {
                factoryCache.Add(u.GetAsFactoryItem());
            }
            foreach(var u in factorySpecial.units)
            {
                factoryCache.Add(u.GetAsFactoryItem());
            }
        }

        return factoryCache;
    }

    /// <summary>
    /// Maps a reinforcement level and general category to one entry of the matching zeppelin
    /// reinforcement array. The enum value minus one is the array slot, so a type with value 1
    /// reads element 0 and value 3 reads element 2. Returns null for None, for a category without a
    /// case, or for a slot outside the array.
    /// </summary>
    internal MultiplayerUnitList GetReinforcement(ReinforcementType type, GeneralType category)
    {
        if(type == ReinforcementType.None)
        {
            return null;
        }

        int index = (int)type - 1;
        MultiplayerUnitList[] toReinforce = null;
        switch (category)
        {
            case GeneralType.Infantry:
                toReinforce = zeppelinReinforcementsInfantry;
                break;
            case GeneralType.Tank:
                toReinforce = zeppelinReinforcementsTank;
                break;
            case GeneralType.Support:
                toReinforce = zeppelinReinforcementsSupport;
                break;
        }

        if (toReinforce == null || index < 0 || index >= toReinforce.Length)
        {
            return null;
        }

        return toReinforce[index];
    }

    /// <summary>
    /// One row of the reinforcement display: a unit prototype with its count, or, with unit left
    /// null, an air strike of type airSupport; COUNT marks a row that is not an air strike.
    /// </summary>
    internal class ReinforcementUIElement
    {
        internal UnitPrototype unit;
        internal int count;
        internal AircraftType airSupport = AircraftType.COUNT;
    }

    internal class ReinforcementUIList
    {
        internal List<ReinforcementUIElement> infantry;
        internal List<ReinforcementUIElement> tank;
        internal List<ReinforcementUIElement> support;
    }

    /// <summary>
    /// Display lists per classic difficulty, valid only for cachedPlayerCount; each category list
    /// stays null until first requested.
    /// </summary>
    internal class ReinforcementUICache
    {
        /// <summary>
        /// Starts at 0, so a first request with player count 0 reuses this instance without
        /// resetting it.
        /// </summary>
        internal int cachedPlayerCount = 0;
        internal ReinforcementUIList classicEasy = new ReinforcementUIList();
        internal ReinforcementUIList classicMedium = new ReinforcementUIList();
        internal ReinforcementUIList classicHard = new ReinforcementUIList();
    }

    internal ReinforcementUICache reinforcementUICache = new ReinforcementUICache();

    /// <summary>
    /// Returns the display rows for one classic difficulty and category, building the category list
    /// on first request. Counts depend on the player count through GetLimitedCount, so a call with
    /// a different player count replaces the whole cache first. Types other than the three classic
    /// levels, and categories without a case, return null.
    /// </summary>
    internal List<ReinforcementUIElement> GetReinforcementUIList(ReinforcementType type, GeneralType category, int playerCount)
    {
        ReinforcementUIList cachedList = null;
        if(playerCount != reinforcementUICache.cachedPlayerCount)
        {
            reinforcementUICache = new ReinforcementUICache();
            reinforcementUICache.cachedPlayerCount = playerCount;
        }

        switch (type)
        {
            case ReinforcementType.ClassicEasy:
                cachedList = reinforcementUICache.classicEasy;
                break;
            case ReinforcementType.ClassicMedium:
                cachedList = reinforcementUICache.classicMedium;
                break;
            case ReinforcementType.ClassicHard:
                cachedList = reinforcementUICache.classicHard;
                break;
        }

        if(cachedList == null)
        {
            return null;
        }

        // Each result is stored back so later calls with the same player count return the same
        // list instance.
        switch(category)
        {
            case GeneralType.Infantry:
                cachedList.infantry = GetCachedUIList(cachedList.infantry, type, category, playerCount);
                return cachedList.infantry;
            case GeneralType.Support:
                cachedList.support = GetCachedUIList(cachedList.support, type, category, playerCount);
                return cachedList.support;
            case GeneralType.Tank:
                cachedList.tank = GetCachedUIList(cachedList.tank, type, category, playerCount);
                return cachedList.tank;
        }

        return null;
    }

    /// <summary>
    /// Builds only when list is null; a non-null list, even an empty one, is returned unchanged.
    /// When GetReinforcement finds nothing, an empty list comes back and is cached by the caller,
    /// so it is not retried.
    /// </summary>
    private List<ReinforcementUIElement> GetCachedUIList(List<ReinforcementUIElement> list, ReinforcementType type, GeneralType category, int playerCount)
    {
        if(list == null)
        {
            list = new List<ReinforcementUIElement>();

            MultiplayerUnitList toReinforce = GetReinforcement(type, category);
            if(toReinforce != null)
            {
                // Sums counts per prototype across all members, so a unit listed twice, or
                // appearing both as a member and as crew, shows as one row.
                Dictionary<UnitPrototype, int> unitDict = new Dictionary<UnitPrototype, int>();
                int[] strikeCount = new int[(int)AircraftType.COUNT];
                foreach(var unit in toReinforce.units)
                {
                    // A member with no prototype and an air-support value between 0 and COUNT-1
                    // counts as an air strike.
                    if(unit.prototype == null && (int)unit.airSupport < (int)AircraftType.COUNT && (int)unit.airSupport >= 0)
                    {
                        strikeCount[(int)unit.airSupport] += unit.GetLimitedCount(playerCount); //isAirSupport
                        continue;
                    }
                    else if(unit.prototype != null)
                    {
                        // The member count is scaled by player count; each trailer adds exactly
                        // one, whatever the member count.
                        AddReinforcementToCache(unitDict, unit.prototype, unit.GetLimitedCount(playerCount));
                        if (unit.trailer != null)
                        {
                            AddReinforcementToCache(unitDict, unit.trailer, 1);
                        }
                        foreach(var passenger in unit.crew)
                        {
                            // Crew counts pass passenger = true, so GetLimitedCount returns them
                            // unscaled.
                            AddReinforcementToCache(unitDict, passenger.prototype, passenger.GetLimitedCount(playerCount, true));
                        }
                    }
                }

                // Rows come in a fixed group order: combat vehicles, then other non-infantry units
                // except aircraft, then infantry, then air strikes by aircraft type index. A
                // prototype of type Aircraft that is neither a combat vehicle nor infantry gets no
                // row.
                foreach(var prototype in unitDict.Keys)
                {
                    if(prototype.IsCombatVehicle())
                    {
                        list.Add(new ReinforcementUIElement { unit = prototype, count = unitDict[prototype] });
                    }
                }

                foreach(var prototype in unitDict.Keys)
                {
                    if(!prototype.IsCombatVehicle() && !prototype.IsInfantry() && prototype.type != UnitType.Aircraft)
                    {
                        list.Add(new ReinforcementUIElement { unit = prototype, count = unitDict[prototype] });
                    }
                }

                foreach(var prototype in unitDict.Keys)
                {
                    if(prototype.IsInfantry())
                    {
                        list.Add(new ReinforcementUIElement { unit = prototype, count = unitDict[prototype] });
                    }
                }

                // Only aircraft types with a positive total produce a row.
                for(int i = 0; i < (int)AircraftType.COUNT; i++)
                {
                    if(strikeCount[i] > 0)
                    {
                        list.Add(new ReinforcementUIElement { airSupport = (AircraftType)i, count = strikeCount[i] });
                    }
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Adds count to the running total for p, creating the entry on first sight; zero counts are
    /// skipped so they produce no row.
    /// </summary>
    private void AddReinforcementToCache(Dictionary<UnitPrototype, int> unitDict, UnitPrototype p, int count)
    {
        if(count == 0)
        {
            return;
        }

        if(unitDict.ContainsKey(p))
        {
            unitDict[p] += count;
        }
        else
        {
            unitDict.Add(p, count);
        }
    }
}
