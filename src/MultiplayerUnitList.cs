/*
 * Defines a ScriptableObject list of units, each with a prototype and count plus optional trailer,
 * crew, price, cooldown and air-support type, and a group offset. Counts can be scaled down for
 * larger games, expanded into a flat prototype array, or turned into factory items with their crew
 * flattened.
 */
using Kite;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "UnitList.asset", menuName = "Kite/Unit List Asset", order = 0)]
public class MultiplayerUnitList : ScriptableObject
{
    [System.Serializable]
    public class UnitData
    {
        public UnitPrototype prototype;
        public int count;

        private const int playerThreshold66 = 4;
        private const int playerThreshold50 = 4;
        private const int playerThreshold33 = 6;

        /// <summary>
        /// Multiples of three drop to a third above 6 players and to two thirds at 5 or 6; other
        /// counts above 1 halve above 4 players, with integer division. E.g. 6 gives 2 at 8 players
        /// and 4 at 5 players; 5 gives 2 at 5 players. Passengers are never scaled.
        /// </summary>
        public int GetLimitedCount(int playerCount, bool passenger = false)
        {
            if(passenger)
            {
                return count;
            }

            if(count > 1)
            {
                if(count % 3 == 0) // 66 - 33
                {
                    if(playerCount > playerThreshold33)
                    {
                        return count / 3;
                    }
                    else if(playerCount > playerThreshold66)
                    {
                        return count / 3 * 2;
                    }
                }
                else // 50
                {
                    if(playerCount > playerThreshold50)
                    {
                        return count / 2;
                    }
                }
            }

            return count;
        }
    }

    [System.Serializable]
    public class UnitListMember : UnitData
    {
        public UnitPrototype trailer;
        public UnitData[] crew;
        public int price;
        public float cooldown;
        public AircraftType airSupport = AircraftType.COUNT;

        internal MultiplayerPrototype.FactoryItem GetAsFactoryItem()
        {
            var item = new MultiplayerPrototype.FactoryItem();
            item.prototype = this.prototype;
            item.price = this.price;
            item.cooldown = this.cooldown;

            List<UnitPrototype> crewPrototypes = new List<UnitPrototype>();
            // Each crew entry is repeated count times, so A×2 and B×1 become [A, A, B]; counts are
            // not scaled by player count.
            foreach(var cm in crew)
            {
                for(int i = 0; i < cm.count; i++)
                {
                    crewPrototypes.Add(cm.prototype);
                }
            }

            item.crewPrototypes = crewPrototypes.ToArray();

            return item;
        }
    }

    public UnitListMember[] units;
    public Vec2 groupOffset;

    /// <summary>
    /// Repeats each prototype count times, ignoring trailers, crew and player scaling.
    /// </summary>
    public UnitPrototype[] GetAsPlainArray()
    {
        List<UnitPrototype> list = new List<UnitPrototype>();
        foreach(var unit in units)
        {
            for(int i = 0; i < unit.count; i++)
            {
                list.Add(unit.prototype);
            }
        }
        return list.ToArray();
    }
}
