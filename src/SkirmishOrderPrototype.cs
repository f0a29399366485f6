/*
 * Skirmish AI order configuration asset that sorts unit prototypes into skirmish roles. For the
 * tank, infantry and support commanders it also holds how many units of each role go into their
 * main, scout and defender groups. The shared asset is reached through GameLogic's
 * skirmishOrderPrototype field.
 */
using System;
using UnityEngine;

public class SkirmishOrderPrototype : ScriptableObject
{
    public enum SkirmishUnitType
    {
        /// <summary>
        /// COUNT equals the number of roles before it (12) and doubles as the no-role result of
        /// GetSkirmishUnitTypeByProto.
        /// </summary>
        HeavyTank = 0, MediumTank, LightTank, Artillery, AA, Infantry, Repair, Supply, RandomScout, MediumSPAntiTank, HeavySPAntiTank, MedicalTruck,
        COUNT
    }

    public enum SkirmishUnitQuality
    {
        Normal = 0, Expensive
    }

    internal static SkirmishOrderPrototype instance
    {
        get
        {
            return MonoBehaviourSingleton<GameLogic>.instance.skirmishOrderPrototype;
        }
    }

    /// <summary>
    /// Infantry is tested before the subtype switch, so an infantry prototype maps to Infantry
    /// whatever its subtype. Transporters also count as Infantry, recon cars as light tanks and
    /// both AA subtypes as AA. RandomScout is never returned, and any subtype not listed gives
    /// COUNT.
    /// </summary>
    public static SkirmishOrderPrototype.SkirmishUnitType GetSkirmishUnitTypeByProto(UnitPrototype unitProto)
    {
        SkirmishOrderPrototype.SkirmishUnitType type = SkirmishOrderPrototype.SkirmishUnitType.COUNT;

        if (unitProto.IsInfantry())
        {
            type = SkirmishOrderPrototype.SkirmishUnitType.Infantry;
        }
        else
        {
            switch (unitProto.subtype)
            {
                case Subtype.HeavyTank:
                    type = SkirmishOrderPrototype.SkirmishUnitType.HeavyTank;
                    break;

                case Subtype.MediumTank:
                    type = SkirmishOrderPrototype.SkirmishUnitType.MediumTank;
                    break;

                case Subtype.LightTank:
                case Subtype.ReconCar:
                    type = SkirmishOrderPrototype.SkirmishUnitType.LightTank;
                    break;

                case Subtype.SPArtillery:
                    type = SkirmishOrderPrototype.SkirmishUnitType.Artillery;
                    break;

                case Subtype.SPAA:
                case Subtype.AA:
                    type = SkirmishOrderPrototype.SkirmishUnitType.AA;
                    break;

                case Subtype.Transporter:
                    type = SkirmishOrderPrototype.SkirmishUnitType.Infantry;
                    break;

                case Subtype.Repair:
                    type = SkirmishOrderPrototype.SkirmishUnitType.Repair;
                    break;

                case Subtype.Supply:
                    type = SkirmishOrderPrototype.SkirmishUnitType.Supply;
                    break;

                case Subtype.SPAntiTank:
                    // relativePower is compared as an int: any value above 0 marks a heavy
                    // self-propelled anti-tank, and 0 or below a medium one.
                    if ((int)unitProto.relativePower > 0)
                    {
                        type = SkirmishOrderPrototype.SkirmishUnitType.HeavySPAntiTank;
                    }
                    else
                    {
                        type = SkirmishOrderPrototype.SkirmishUnitType.MediumSPAntiTank;
                    }
                    break;

                case Subtype.MedicalTruck:
                    type = SkirmishOrderPrototype.SkirmishUnitType.MedicalTruck;
                    break;
            }
        }

        return type;
    }

    /// <summary>
    /// Unit counts per role for one group; fields left unset stay 0.
    /// </summary>
    [Serializable]
    public class GroupDistribution
    {
        public int heavyTank = 0;
        public int mediumTank = 0;
        public int lightTank = 0;
        public int artillery = 0;
        public int antiAircraft = 0;
        public int infantry = 0;
    }

    /// <summary>
    /// Five group layouts for one commander: a main group, three scout groups and a defender group.
    /// </summary>
    [Serializable]
    public class CommanderOrderSetup
    {
        public GroupDistribution mainGroupDistribution;
        public GroupDistribution scoutGroup1Distribution;
        public GroupDistribution scoutGroup2Distribution;
        public GroupDistribution scoutGroup3Distribution;
        public GroupDistribution defenderGroupDistribution;
    }

    public CommanderOrderSetup tankCommanderSetup;
    public CommanderOrderSetup infantryCommanderSetup;
    public CommanderOrderSetup supportCommanderSetup;
}
