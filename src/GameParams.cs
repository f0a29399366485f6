using System.Collections.Generic;
using System;
using System.Globalization;
using UnityEngine;

public static class GameParams
{
    /// <summary>
    /// The numeric representation of the KM version.
    /// </summary>
    public const float versionNumber = 1.15f;

    /// <summary>
    /// Built once when the class initialises, from BuildInfo.buildNumber.
    /// </summary>
    public static readonly string versionText = "Build " + BuildInfo.buildNumber;

    /// <summary>
    /// Invariant culture keeps the decimal separator a dot on every locale, so 1.15 with build 42
    /// is formatted as "v1.15.42"; "0.00" always prints two decimals, so 1.1 would appear as
    /// "v1.10".
    /// </summary>
    public static readonly string finalVersionText = String.Format(CultureInfo.InvariantCulture,"v{0:0.00}.{1}", versionNumber, BuildInfo.buildNumber);

    //SECTION: Missions collections

    public static readonly Missions[] multiplayerMissions = new Missions[]
    {
        Missions.MP01,
        Missions.MP02,
        Missions.MP03,
        Missions.MP04,
        Missions.MP06,
        Missions.MP07,
        Missions.MP08,
        Missions.MP09,
        Missions.MP31,
        Missions.MP32,
        Missions.MP41,
        Missions.MP42,
        Missions.MP23,
        Missions.MP24,
        Missions.MP45,
    };


    /// <summary>
    /// Unlike multiplayerMissions, this list also includes MP05, MP21, MP22, MP43 and MP44;
    /// missionAvailability ties several of these to campaign packs.
    /// </summary>
    public static readonly Missions[] skirmishMissions = new Missions[]
     {
        Missions.MP01,
        Missions.MP02,
        Missions.MP03,
        Missions.MP04,
        Missions.MP05,
        Missions.MP06,
        Missions.MP07,
        Missions.MP08,
        Missions.MP09,
        Missions.MP31,
        Missions.MP32,
        Missions.MP41,
        Missions.MP42,
        Missions.MP43,
        Missions.MP44,
        Missions.MP45,
        Missions.MP21,
        Missions.MP22,
        Missions.MP23,
        Missions.MP24
     };

    public static bool IsBonusMission(Missions mission)
    {
        // Linear search over the bonusMissions array; it returns false for any mission not listed,
        // including multiplayer ones. bonusMissions is declared further down, but static field
        // initialisers run in textual order and this method is only called after type
        // initialisation, so the array is already set.
        return Array.IndexOf(bonusMissions, mission) >= 0;
    }


    //SECTION: skirmish map descriptions

    public struct MissionParams
    {
        //if badge score is below this threshold, gold badge is given
        public const float minBadgeScore = 0.005f;

        //if badge score is below this threshold, silver badge is given
        public const float mediumBadgeScore = 0.01f;

        //if badge score is above this threshold, no badge is given
        public const float maxBadgeScore = 0.03f;

        //Multiplier of the damage received by a unit
        public const float damageReceivedMultiplier = 1f;

        //maximum time to be on critical health after reaching it at least once without being surrendered, in seconds
        public const float steelWallTimeOutTimer = 15f;

        //minimum damage for the badge
        public const float minimumDamageForSteelWall = 20f;

        //Maximum value to multiply single badge score
        public const int maxBadgeCountMultiplier = 10;

        /// <summary>
        /// Values are per-badge counts; maxBadgeCountMultiplier caps how far a single badge score
        /// may be multiplied.
        /// </summary>
        public static readonly Dictionary<BadgeType, int> badgeParams = new Dictionary<BadgeType, int>
        {
            //war of destruction badges: destroy single unit then extended

            {BadgeType.SteelWall, 3},
            {BadgeType.SteelWallExtended, 12},

            {BadgeType.KilledVehicleByInfantry, 1},
            {BadgeType.KilledVehicleByInfantryExtended, 5},

            {BadgeType.Backstab, 1},
            {BadgeType.BackstabExtended, 3},

            {BadgeType.CaptureEnemyUnit, 1},
            {BadgeType.CaptureEnemyUnitExtended, 10},

            {BadgeType.Headshot, 1},
            {BadgeType.HeadshotExtended, 10},

            {BadgeType.DestoryAirplane, 1},

            //Loss badge is not included here, since it works in a different way

            {BadgeType.Wounded, 3},
            {BadgeType.Housing,1},

            {BadgeType.Demolisher,1},

            //support badges
            {BadgeType.AirSupport,1}
        };

        /// <summary>
        /// Each entry is an object array whose length varies by skill, from zero elements for
        /// ATEquipments to three for entries such as SmokeGrenadeTank; readers must know the
        /// expected length and cast each element, since the integers are boxed.
        /// </summary>
        public static readonly Dictionary<SkillType, object[]> skillParams = new Dictionary<SkillType, object[]>
            //integers, where lower value is better!
        { 
            {SkillType.InfantryTraining, new object[] {20 }},
            {SkillType.ExtraMagazine, new object[]{20}},
            {SkillType.Resistance, new object[]{10}},
            {SkillType.ArmyTelemeter, new object[]{10}},
            {SkillType.FastLoading, new object[]{50}},
            {SkillType.FirePower, new object[]{20}},

            {SkillType.APCRAmmo, new object[]{3,50}},
            {SkillType.ImprovedHEAmmo, new object[]{20}},
            {SkillType.ATEquipments, new object[]{}},

            {SkillType.HandGrenade, new object[]{2}},
            {SkillType.Mine, new object[]{2}},
            {SkillType.SmokeGrenadeTank, new object[]{3,8,10}},
            {SkillType.SmokeGrenadeSoldier, new object[]{3,25,10}},
            {SkillType.HandheldWeaponTraining, new object[]{45,45}},

            {SkillType.Sprint, new object[]{15}},
            {SkillType.HighQualityFuel, new object[]{10}},
            {SkillType.SandbagCover, new object[]{25,25}},
            {SkillType.SandbagBunker, new object[]{40,40,40}},
            {SkillType.ExtraShield, new object[]{5}},
            {SkillType.CamouflageOnVehicle, new object[]{22,35}},
            {SkillType.Periscope, new object[]{34}},
            {SkillType.Repair, new object[]{50}},
            {SkillType.UseHatch, new object[]{38}},
            {SkillType.TravelOnVehicles, new object[]{4}},
            {SkillType.ExtendedCamouflage, new object[]{22,35}},
            {SkillType.ToughGuy, new object[]{10}},
            {SkillType.ExplosiveEquipmentsUpgrade, new object[]{2,1,1}},
            {SkillType.PrecisionAttack, new object[]{50}},

            //variable effect
            {SkillType.Backpack, new object[]{1}},

            {SkillType.ExtraShield2, new object[]{25}},
            {SkillType.BattlefieldPillager, new object[]{20}},
            {SkillType.FragGrenades, new object[]{2}},
            {SkillType.FieldMedic, new object[]{50}},
            {SkillType.Reinforce, new object[]{3,50}},
            {SkillType.ExplosiveEquipmentsUpgrade2, new object[]{2,1,1}},
            {SkillType.ExplosiveUpgrade, new object[]{1,1,1}},
            {SkillType.ExtraPayload, new object[]{25}},
            {SkillType.RepairPacific, new object[]{50,50}},
            {SkillType.AdvancedCombustion, new object[]{50}}
        };
    }

    /// <summary>
    /// Maps each mission to its player slot count; a mission absent here, such as MP06 to MP09, has
    /// no entry, so a plain indexer lookup for it would throw KeyNotFoundException.
    /// </summary>
    public readonly static Dictionary<Missions,int> multiplayerSlotLimits = new Dictionary<Missions,int>
    {
        { Missions.MP01, 6 },

        //four player
        { Missions.MP02, 4 },
        { Missions.MP03, 4 },
        { Missions.MP04, 4 },
        { Missions.MP05, 4 },

        { Missions.MP31, 6 },
        { Missions.MP33, 4 },
        { Missions.MP34, 4 },
        { Missions.MP35, 4 },
        { Missions.MP36, 4 },
        { Missions.MP37, 4 },
        { Missions.MP41, 6 },
        { Missions.MP42, 6 },
        { Missions.MP43, 6 },
        { Missions.MP44, 4 },
        { Missions.MP45, 4 },

        { Missions.MP21, 4 },
        { Missions.MP22, 4 },
        { Missions.MP23, 4 },
        { Missions.MP24, 4 },
    };


    /// <summary>
    /// This classic table also includes MP06 to MP09, with up to 8 slots, which the normal table
    /// leaves out.
    /// </summary>
    public readonly static Dictionary<Missions,int> classicMultiplayerSlotLimits = new Dictionary<Missions,int>
    {
        { Missions.MP01, 6 },

        //four player
        { Missions.MP02, 4 },
        { Missions.MP03, 4 },
        { Missions.MP04, 4 },
        { Missions.MP05, 4 },

        { Missions.MP06, 8 },
        { Missions.MP07, 8 },
        { Missions.MP08, 4 },
        { Missions.MP09, 6 },

        { Missions.MP31, 6 },
        { Missions.MP33, 4 },
        { Missions.MP34, 4 },
        { Missions.MP35, 4 },
        { Missions.MP36, 4 },
        { Missions.MP37, 4 },
        { Missions.MP41, 6 },
        { Missions.MP42, 6 },
        { Missions.MP43, 6 },
        { Missions.MP44, 4 },
        { Missions.MP45, 4 },

        { Missions.MP21, 4 },
        { Missions.MP22, 4 },
        { Missions.MP23, 4 },
        { Missions.MP24, 4 },
    };

    /// <summary>
    /// Only missions listed here are tied to a pack; CampaignPack.COUNT marks a mission treated as
    /// unavailable.
    /// </summary>
    public readonly static Dictionary<Missions, CampaignPack> missionAvailability = new Dictionary<Missions, CampaignPack>
    {
        //Counter implies no availability or not yet implemented
        {Missions.MP05, CampaignPack.COUNT},
        {Missions.MP43, CampaignPack.Addon4},
        {Missions.MP44, CampaignPack.Addon4},
        {Missions.MP21, CampaignPack.Addon2},
        {Missions.MP22, CampaignPack.Addon2}
    };

    /// <summary>
    /// Multiplayer delays before victory / defeat triggers. The earlier unit is defeated, the more coops are disabled.
    /// Indice[0] - to be defined, if needed
    /// Indice[1] - not enough units
    /// Indice[2] - critical loss of territory
    /// Indice[3] - for future
    /// Indice[4] - for future
    /// Indice[5] - classic mode
    /// </summary>
    public static readonly float[] multiplayerTimeUntilDefeat = new float[]{0f/*undefined*/,1f,3f,5f,10f,20f};
    /// <summary>
    /// Parallel to multiplayerTimeUntilDefeat, index for index, with shorter delays; for example
    /// index 2 is 3 seconds to defeat but 1 second here.
    /// </summary>
    public static readonly float[] multiplayerTimeUntilCaptureZeppelin = new float[]{0f/*undefined*/,.5f,1f,2f,5f,10f};

    /// <summary>
    /// Read by IsBonusMission; adding a mission here makes it count as a bonus mission everywhere
    /// that check is used.
    /// </summary>
    public readonly static Missions[] bonusMissions = new Missions[]
    {
        Missions.B01_Falais, 
        Missions.B02_BEL,
        Missions.B03_DesertRaid
    };

    /// <summary>
    /// Grouped movement, perception, terrain and destruction tuning; the terrain tables below are
    /// flattened into arrays by the static constructor.
    /// </summary>
    public struct UnitParams
    {
        //The distance which a movin unit starts the load animation
	    public const float LoadDistance = 3f;

        //The distance which a a moniutn unit starts brake
	    public const float BrakeDistance = 1.5f;	//constraint that this distance is higher than the arrivalRange.

        //Brake time
	    public const float BrakeTime = 0.5f;

	    //The multiplier of a unit speed when it is driving in reverse 
	    public const float ReverseMultiplier = 0.7f;

	    //Maximum sped of a damaged vehicle will not exceed this percentage.
	    public const float DamagedMultiplier = 0.5f;

        //Speed multiplier when a unit is rushing
        public const float RushMultiplier = 1.6f;

        //Perception ranges
        public const float ProximityRange = 100f;
        /// <summary>
        /// The naval proximity range is 3.5 times the ground proximity range of 100.
        /// </summary>
        public const float NavalProximityRange = 350f;
        /// <summary>
        /// Hearing range equals proximity range.
        /// </summary>
        public const float HearingRange = 100f;

        //Idle timers
        public const float idleTimerMin = 10f;
        /// <summary>
        /// The idle timer is bounded between the 10 second minimum and this 15 second maximum.
        /// </summary>
        public const float idleTimerMax = 15f;
        /// <summary>
        /// Suffering units idle for a shorter 4 to 5 second window.
        /// </summary>
        public const float sufferingIdleTimerMin = 4f;
        public const float sufferingIdleTimerMax = 5f;

        /// <summary>
        /// Surrender time is in seconds.
        /// </summary>
        public const float surrenderingTime = 1f;

        //Optimum range multipliers
        public const float fightingOptimumMultiplierMax = 0.9f;
        /// <summary>
        /// Fighting optimum ranges between 10% and 90% of range; this minimum of 0.1 also sets the
        /// three HUD low-resource thresholds below.
        /// </summary>
        public const float fightingOptimumMultiplierMin = 0.1f;
        /// <summary>
        /// Approach minimum is also used as the APC-towing-APC speed factor in
        /// towingSpeedMultipliers.
        /// </summary>
        public const float approachMultiplierMin = 0.35f;
        /// <summary>
        /// The approach multiplier sits above approachMultiplierMin.
        /// </summary>
        public const float approachMultiplier = 0.5f;
        /// <summary>
        /// The supply optimum is capped at 80% of range.
        /// </summary>
        public const float supplyingOptimumMultiplierMax = 0.8f;

        /// <summary>
        /// Fleeing doubles speed.
        /// </summary>
        public const float speedMultiplierFlee = 2f;

        //Multipliers for vehicles without a complete crew
        public const float speedMultiplierWhenNotCompletelyCrewed = 0.8f;
        /// <summary>
        /// Without a complete crew, turrets turn at 80% speed.
        /// </summary>
        public const float turretSpeedMultiplierWhenNotCompletelyCrewed = 0.8f;
        /// <summary>
        /// Without a complete crew, reshot time grows by 10%; for example a 5 second reload becomes
        /// 5.5 seconds.
        /// </summary>
        public const float reshotTimeMultiplierWhenNotCompletelyCrewed = 1.1f;

        //Idle turret behaviour
        public const float turretSpeedMultiplierWhenIdle = 0.5f;
        /// <summary>
        /// The idle turret sweeps within a 20 degree limit.
        /// </summary>
        public const float turretIdleAngleLimit = 20f;
        /// <summary>
        /// The idle turret waits between 5 and 10 seconds between turns.
        /// </summary>
        public const float turretIdleTimeBetweenTurnsMin = 5f;
        /// <summary>
        /// This is the upper bound of the idle turn wait.
        /// </summary>
        public const float turretIdleTimeBetweenTurnsMax = 10f;

        //Highlight colors
        public static readonly Color debugHighlightColor = Color.magenta; 
        /// <summary>
        /// Orange, given as RGBA components in the 0..1 range.
        /// </summary>
        public static readonly Color coopHighlightColor = new Color(1.0f,0.645f,0.0f,1.0f);

        //Terrain type that affects unit movement
        static readonly Dictionary <SurfaceTypes.TerrainType, float[]> speedMultipliers
        = new Dictionary <SurfaceTypes.TerrainType,float[]> ()
        {
            //solid ground
            {SurfaceTypes.TerrainType.Field, 	        new []  {1f,   1f,   1f,  ReverseMultiplier, 1f}},
            {SurfaceTypes.TerrainType.WheatField, 		new []  {0.75f,0.75f,0.75f,  ReverseMultiplier, 1f}},	
            {SurfaceTypes.TerrainType.LightVegetation, 	new []  {0.75f,0.75f,0.75f,  ReverseMultiplier, 1f}},
            {SurfaceTypes.TerrainType.DenseVegetation, 	new []  {0.75f,   1f,   1f,  ReverseMultiplier, 1f}},
            {SurfaceTypes.TerrainType.DirtRoad,  		new []  {1f,   1.1f,   1.1f,  ReverseMultiplier, 1f}},
            {SurfaceTypes.TerrainType.SolidRoad, 		new []  {1f,   1.2f,   1.2f,  ReverseMultiplier, 1f}},
            {SurfaceTypes.TerrainType.Mud,  			new []  {0.5f, 0.5f, 0.5f,  ReverseMultiplier, 1f}},
            {SurfaceTypes.TerrainType.Snow,  		    new []  {0.5f, 0.75f, 0.75f,  ReverseMultiplier, 1f}},

            //bridges come before riverbed to correctly overlap effects of two surfaces
            {SurfaceTypes.TerrainType.Ford,  		new []  {0.5f, 0.5f, 0.5f,  ReverseMultiplier, 1f}},
            {SurfaceTypes.TerrainType.Bridge, 	new []  {1f,   1.2f,   1.2f,  ReverseMultiplier, 1f}},

            //Destroyed Ressources
            {SurfaceTypes.TerrainType.DestroyedVegetation, 	new []  {0.75f,   0.75f,   0.75f,  ReverseMultiplier, 1f}},

            //terrain which makes sailing impossible
            {SurfaceTypes.TerrainType.Riverbed,  		new []  {0.5f, 0.5f,  0.5f,   1f, 1f}},
            
            //ruin fields
            {SurfaceTypes.TerrainType.LightRuin,  	    new []  {1f,   0.5f, 0.5f,  ReverseMultiplier, 1f}},
            {SurfaceTypes.TerrainType.DenseRuin,  	    new []  {0.75f,   1f, 1f,  ReverseMultiplier, 1f}},
            {SurfaceTypes.TerrainType.RestrictingRuin,	new []  {0.75f,   1f, 1f,  ReverseMultiplier, 1f}},

            //impassables
            {SurfaceTypes.TerrainType.InfantryOnlyField,new []  {1f, 1f,1f,  ReverseMultiplier, 1f}},	
            {SurfaceTypes.TerrainType.ShallowMud,  		new []  {0.75f, 0.75f, 0.75f,  ReverseMultiplier, 1f}},
            {SurfaceTypes.TerrainType.Ice,  		    new []  {0.75f, 0.75f, 0.75f,  ReverseMultiplier, 1f}},

            //DLC combos
            {SurfaceTypes.TerrainType.MudWithLightVegetation,  	        new []  {0.5f, 0.5f, 0.5f,  ReverseMultiplier, 1f}},
            {SurfaceTypes.TerrainType.ShallowMudWithLightVegetation,  	new []  {0.75f, 0.75f,0.75f,  ReverseMultiplier, 1f}},
            {SurfaceTypes.TerrainType.InfantryOnlyFord,  		        new []  {0.5f, 0.5f, 0.5f,  ReverseMultiplier, 1f}},
            {SurfaceTypes.TerrainType.Swamp, 	                        new []  {0.5f,   0.5f,   0.5f,  ReverseMultiplier, 1f}},	
            {SurfaceTypes.TerrainType.SwampWithLightVegetation,	        new []  {0.5f,   0.5f,   0.5f,  ReverseMultiplier, 1f}},
            {SurfaceTypes.TerrainType.InfantryOnlyLightVegetation,	    new []  {0.75f,   0.75f,   0.75f,  ReverseMultiplier, 1f}},
            {SurfaceTypes.TerrainType.FordWithLightVegetation,	        new []  {0.5f,   0.5f,   0.5f,  ReverseMultiplier, 1f}},
            {SurfaceTypes.TerrainType.RoughTerrain,	                    new []  {1f, 0.5f,   0.5f,  ReverseMultiplier, 1f}},	
            {SurfaceTypes.TerrainType.DeepSand,	                        new []  {0.75f, 0.75f,   0.75f,  ReverseMultiplier, 1f}},

            // there has to be visual difference between ocean deep water and deep water, so just give te same multiplier.
            {SurfaceTypes.TerrainType.OceanFord,                        new []  {0.5f, 0.5f,   0.5f,  ReverseMultiplier, 1f}},	
            {SurfaceTypes.TerrainType.OceanDeepWater,                   new []  {0.5f, 0.5f,   0.5f,  1f, 1f}},	
            {SurfaceTypes.TerrainType.OceanInfantryOnlyFord,            new []  {0.5f, 0.5f,   0.5f,  ReverseMultiplier, 1f}},
            {SurfaceTypes.TerrainType.SailableFord,                     new []  {0.5f, 0.5f,   0.5f,  ReverseMultiplier, 1f}},
            {SurfaceTypes.TerrainType.SailableDeepWater,                new []  {0.5f, 0.5f,   0.5f,  1f, 1f}},	
            {SurfaceTypes.TerrainType.SailableOceanFord,                new []  {0.5f, 0.5f,   0.5f,  ReverseMultiplier, 1f}},
            {SurfaceTypes.TerrainType.SailableOceanDeepWater,           new []  {0.5f, 0.5f,   0.5f,  1f, 1f}},	  
        };     

        /// <summary>
        /// Trampling is intended to be used when preparing pathfinding, but
        /// has no actual meaning for now.
        /// </summary>
        public const float stuckWheelPercentage = 0.5f; //stuck if this percentange wheels are stuck
        /// <summary>
        /// The trample factor is a multiple of the deviation epsilon; for example a factor of 2
        /// means twice that epsilon.
        /// </summary>
        public const float trampleVerticalFactor = 2f; //trample if vertical distance is higher than x times the deviation epsilon
        /// <summary>
        /// Ice trample modifier; at 1 it leaves the value unchanged.
        /// </summary>
        public const float iceTrampleFactor = 1f; //modifier
        /// <summary>
        /// Units on ice use a 1.5 trample modifier.
        /// </summary>
        public const float iceUnitTrampleFactor = 1.5f; //modifier
        /// <summary>
        /// Vehicles use a 1.5 ice crack factor.
        /// </summary>
        public const float iceVehicleCrackFactor = 1.5f; 
        /// <summary>
        /// Armor uses a larger ice crack factor of 2.
        /// </summary>
        public const float iceArmorCrackFactor = 2f; 

        //Towed vehicle speed multplier matrix
        public static readonly float[,] towingSpeedMultipliers = new float[,]
        {
            //rows: towed vehicle type
            //columns: towing vehicle type

            //								Towing: APC ,	Truck,	Tank
            /* Towed: APC*/	            {approachMultiplierMin,		0f,     0f},
            /* Towed: Truck*/	        {0.75f,				0.5f,   0f},
            /* Towed: Tank*/  	        {1f,				1f,     1f}
        };

        //ground contact
        static readonly Dictionary <SurfaceTypes.TerrainType, float[]> detectionRanges = 
            new Dictionary <SurfaceTypes.TerrainType,float[]> ()
        {
            //OBS: vehicle, infantry, infantry prone, vehicle camo, infantry camo

            //surface types:

            //solid ground
            {SurfaceTypes.TerrainType.Field, 	        new []{-1f, -1f, -1f, -1f	, 100f}},
            {SurfaceTypes.TerrainType.WheatField, 		new []{18, -1, 22, 22 		, 100f}},
            {SurfaceTypes.TerrainType.LightVegetation, 	new []{18, -1, 22, 22		, 100f}},
            {SurfaceTypes.TerrainType.DenseVegetation, 	new []{18, -1, -1, -1		, 100f}},
            {SurfaceTypes.TerrainType.DirtRoad,  		new []{-1, -1, -1, -1		, 100f}},
            {SurfaceTypes.TerrainType.SolidRoad, 		new []{-1, -1, -1, -1		, 100f}},
            {SurfaceTypes.TerrainType.Mud,  			new []{-1, -1, -1, -1		, 100f}},
            {SurfaceTypes.TerrainType.Snow,  			new []{-1, -1, -1, -1		, 100f}},

            //bridges come before riverbed to correctly overlap effects of two surfaces
            {SurfaceTypes.TerrainType.Ford,  			new []{-1, -1, -1, -1		, 100f}},
            {SurfaceTypes.TerrainType.Bridge, 			new []{-1, -1, -1, -1		, 100f}},

            //Destroyed Ressources
            {SurfaceTypes.TerrainType.DestroyedVegetation, 	new []  {-1, -1, 22, 22, 100f}},

            //terrain which makes sailing impossible
            {SurfaceTypes.TerrainType.Riverbed,  		new []{-1, -1, -1, -1		, 100f}},

            //ruin fields
            {SurfaceTypes.TerrainType.LightRuin,  		new []{-1, -1, -1, -1		, 100f}},
            {SurfaceTypes.TerrainType.DenseRuin,  		new []{18, -1, -1, -1		, 100f}},
            {SurfaceTypes.TerrainType.RestrictingRuin,	new []{18, -1, -1, -1		, 100f}},

            //impassables
            {SurfaceTypes.TerrainType.InfantryOnlyField,new []{-1, -1, -1, -1		, 100f}},	
            {SurfaceTypes.TerrainType.ShallowMud,  		new []{-1, -1, -1, -1		, 100f}},
            {SurfaceTypes.TerrainType.Ice,  			new []{-1, -1, -1, -1		, 100f}},

            //DLC combos
            {SurfaceTypes.TerrainType.MudWithLightVegetation,  	        new []  {18, -1, 22, 22	, 100f}},
            {SurfaceTypes.TerrainType.ShallowMudWithLightVegetation,  	new []  {18, -1, 22, 22	, 100f}},
            {SurfaceTypes.TerrainType.InfantryOnlyFord,  		        new []  {-1, -1, -1, -1	, 100f}},
            {SurfaceTypes.TerrainType.Swamp, 	                        new []  {-1, -1, -1, -1	, 100f}},	
            {SurfaceTypes.TerrainType.SwampWithLightVegetation,	        new []  {18, -1, 22, 22	, 100f}},
            {SurfaceTypes.TerrainType.InfantryOnlyLightVegetation,	    new []  {18, -1, 22, 22	, 100f}},
            {SurfaceTypes.TerrainType.FordWithLightVegetation,	        new []  {18, -1, 22, 22	, 100f}},
            {SurfaceTypes.TerrainType.RoughTerrain,	                    new []  {-1, -1, -1, -1	, 100f}},	
            {SurfaceTypes.TerrainType.DeepSand,	                        new []  {-1, -1, -1, -1	, 100f}},

            // there has to be visual difference between ocean deep water and deep water, so just give te same multiplier.
            {SurfaceTypes.TerrainType.OceanFord,                        new []  {-1, -1,   -1,     -1	, 100f}},	
            {SurfaceTypes.TerrainType.OceanDeepWater,                   new []  {-1, -1,   -1,     -1	, 100f}},	
            {SurfaceTypes.TerrainType.OceanInfantryOnlyFord,            new []  {-1, -1,   -1,     -1	, 100f}},
            {SurfaceTypes.TerrainType.SailableFord,                     new []  {-1, -1,   -1,     -1	, 100f}},
            {SurfaceTypes.TerrainType.SailableDeepWater,                new []  {-1, -1,   -1,     -1	, 100f}},	
            {SurfaceTypes.TerrainType.SailableOceanFord,                new []  {-1, -1,   -1,     -1	, 100f}},
            {SurfaceTypes.TerrainType.SailableOceanDeepWater,           new []  {-1, -1,   -1,     -1	, 100f}},	
        };

        //Explosive attack damage reduction bonus for the soldiers when they are in cover and stationary
        public const float vehicleCoverRange = 10f;

        //Terrain type that affects explosive surface damage 
        internal const float denseVegetationDensity = 1.8181819f;
        /// <summary>
        /// Light vegetation currently uses the same density value as dense vegetation.
        /// </summary>
        internal const float lightVegetationDensity = 1.8181819f;

        //Infantry targets got harder to detect on different surface types
        internal const float snowyProneInfantryDetectionRange = 18f;
        /// <summary>
        /// Prone infantry detection range is 22, and 18 on snow; the same values appear in the
        /// detectionRanges rows.
        /// </summary>
        internal const float proneInfantryDetectionRange = 22f;

        //Vehicles in these terrain tyeps got harder to detect at the same distance
        internal const float snowyVehicleDetectionRange = 35f;

        //Hidden reserve cave behavior
        internal const float hiddenReserveCaveDetectionRange = 10f;
        /// <summary>
        /// The cave spotting radius matches its detection range of 10.
        /// </summary>
        internal const float hiddenReserveCaveSpottingRadius = 10f;
        /// <summary>
        /// Cave timer is in seconds.
        /// </summary>
        internal const float hiddenReserveCaveTimer = 1f;

        /// <summary>
        /// Damage reduction values as whole numbers per terrain; for example vegetation is 10 and
        /// dense vegetation or dense ruin is 20.
        /// </summary>
        static readonly Dictionary<SurfaceTypes.TerrainType, int> surfaceDamageReductions =
            new Dictionary<SurfaceTypes.TerrainType, Int32>
        {
            //souid ground
            {SurfaceTypes.TerrainType.Field,            0  },
            {SurfaceTypes.TerrainType.WheatField,       10 },
            {SurfaceTypes.TerrainType.LightVegetation, 	10 },
            {SurfaceTypes.TerrainType.DenseVegetation,  20 },
            {SurfaceTypes.TerrainType.DirtRoad,         0  },
            {SurfaceTypes.TerrainType.SolidRoad,        0  },
            {SurfaceTypes.TerrainType.Mud,              0  },
            {SurfaceTypes.TerrainType.Snow,             0  },

            //bridges come before riverbed to correctly overlap effects of two surfaces
            {SurfaceTypes.TerrainType.Ford,             0  },
            {SurfaceTypes.TerrainType.Bridge,           0  },

            //Destroyed Ressources
            {SurfaceTypes.TerrainType.DestroyedVegetation, 0 },

            //terrain which makes sailing impossible
            {SurfaceTypes.TerrainType.Riverbed,         0  },

            //ruin fields
            {SurfaceTypes.TerrainType.LightRuin,        0  },
            {SurfaceTypes.TerrainType.DenseRuin,        20 },
            {SurfaceTypes.TerrainType.RestrictingRuin,  0  },

            //impassables
            {SurfaceTypes.TerrainType.InfantryOnlyField,0  },	
            {SurfaceTypes.TerrainType.ShallowMud,       0  },
            {SurfaceTypes.TerrainType.Ice,              0  },

            //DLC combos
            {SurfaceTypes.TerrainType.MudWithLightVegetation,  	        10 },
            {SurfaceTypes.TerrainType.ShallowMudWithLightVegetation,  	10 },
            {SurfaceTypes.TerrainType.InfantryOnlyFord,  		        0  },
            {SurfaceTypes.TerrainType.Swamp, 	                        0  },	
            {SurfaceTypes.TerrainType.SwampWithLightVegetation,	        10 },
            {SurfaceTypes.TerrainType.InfantryOnlyLightVegetation,	    10 },
            {SurfaceTypes.TerrainType.FordWithLightVegetation,	        10 },
            {SurfaceTypes.TerrainType.RoughTerrain,	                    0  },	
            {SurfaceTypes.TerrainType.DeepSand,	                        0  },

            // there has to be visual difference between ocean deep water and deep water, so just give te same multiplier.
            {SurfaceTypes.TerrainType.OceanFord,                        0  },	
            {SurfaceTypes.TerrainType.OceanDeepWater,                   0  },	
            {SurfaceTypes.TerrainType.OceanInfantryOnlyFord,            0  },
            {SurfaceTypes.TerrainType.SailableFord,                     0  },
            {SurfaceTypes.TerrainType.SailableDeepWater,                0  },	
            {SurfaceTypes.TerrainType.SailableOceanFord,                0  },
            {SurfaceTypes.TerrainType.SailableOceanDeepWater,           0  },	  
        };

        /// <summary>
        /// A second reduction table used with resistance; it gives lower or equal values compared
        /// with surfaceDamageReductions, except RestrictingRuin, which is 10 here but 0 there.
        /// </summary>
        static readonly Dictionary<SurfaceTypes.TerrainType, int> resistanceSurfaceDamageReductions =
            new Dictionary<SurfaceTypes.TerrainType, Int32>
        {
            //souid ground
            {SurfaceTypes.TerrainType.Field,            0  },
            {SurfaceTypes.TerrainType.WheatField,       0  },
            {SurfaceTypes.TerrainType.LightVegetation, 	0  },
            {SurfaceTypes.TerrainType.DenseVegetation,  10 },
            {SurfaceTypes.TerrainType.DirtRoad,         0  },
            {SurfaceTypes.TerrainType.SolidRoad,        0  },
            {SurfaceTypes.TerrainType.Mud,              0  },
            {SurfaceTypes.TerrainType.Snow,             0  },

            //bridges come before riverbed to correctly overlap effects of two surfaces
            {SurfaceTypes.TerrainType.Ford,             0  },
            {SurfaceTypes.TerrainType.Bridge,           0  },

            //Destroyed Ressources
            {SurfaceTypes.TerrainType.DestroyedVegetation, 0  },

            //terrain which makes sailing impossible
            {SurfaceTypes.TerrainType.Riverbed,         0  },

            //ruin fields
            {SurfaceTypes.TerrainType.LightRuin,        0  },
            {SurfaceTypes.TerrainType.DenseRuin,        10 },
            {SurfaceTypes.TerrainType.RestrictingRuin,  10 },

            //impassables
            {SurfaceTypes.TerrainType.InfantryOnlyField,0  },	
            {SurfaceTypes.TerrainType.ShallowMud,       0  },
            {SurfaceTypes.TerrainType.Ice,              0  },

            //DLC combos
            {SurfaceTypes.TerrainType.MudWithLightVegetation,  	        0  },
            {SurfaceTypes.TerrainType.ShallowMudWithLightVegetation,  	0  },
            {SurfaceTypes.TerrainType.InfantryOnlyFord,  		        0  },
            {SurfaceTypes.TerrainType.Swamp, 	                        0  },	
            {SurfaceTypes.TerrainType.SwampWithLightVegetation,	        0  },
            {SurfaceTypes.TerrainType.InfantryOnlyLightVegetation,	    0  },
            {SurfaceTypes.TerrainType.FordWithLightVegetation,	        0  },
            {SurfaceTypes.TerrainType.RoughTerrain,	                    0  },	
            {SurfaceTypes.TerrainType.DeepSand,	                        0  },

            // there has to be visual difference between ocean deep water and deep water, so just give te same multiplier.
            {SurfaceTypes.TerrainType.OceanFord,                        0  },	
            {SurfaceTypes.TerrainType.OceanDeepWater,                   0  },	
            {SurfaceTypes.TerrainType.OceanInfantryOnlyFord,            0  },
            {SurfaceTypes.TerrainType.SailableFord,                     0  },
            {SurfaceTypes.TerrainType.SailableDeepWater,                0  },	
            {SurfaceTypes.TerrainType.SailableOceanFord,                0  },
            {SurfaceTypes.TerrainType.SailableOceanDeepWater,           0  },	  
        };

        /// <summary>
        /// Time of rear hatches to stay open after taking squad off the vehicle
        /// </summary>
        public const float hideTimeout = 5f;

        //DIE
        //Infantry
        public const float walkingDeadChance = 1f;
        /// <summary>
        /// The walking-dead delay is drawn between 0.5 and 3 seconds; with walkingDeadChance at 1
        /// this always happens.
        /// </summary>
        public const float walkingDeadMinTime = 0.5f;
        /// <summary>
        /// This is the upper bound of that delay.
        /// </summary>
        public const float walkingDeadMaxTime = 3f;

        //Infantry Attack
        public const float ramDistance = 5f;
        /// <summary>
        /// Banzai charge begins within 2.5 of its target.
        /// </summary>
        public const float banzaiChargeDistance = 2.5f;
        /// <summary>
        /// A charging unit moves 30% faster.
        /// </summary>
        public const float banzaiChargeSpeedMultiplier = 1.3f;
        /// <summary>
        /// The charge is limited to a maximum range of 30.
        /// </summary>
        public const float banzaiChargeMaxRange = 30f;

        //Vehicle
        public const float dieTurretOffChance = 0.5f;
        /// <summary>
        /// Walking-dead vehicles never turn their turret off, since the chance is 0.
        /// </summary>
        public const float walkingDieTurretOffChance = 0f;

        //Time of the unit to be visible after destruction. 
        public const Int32 DestroyUnitTime = 60;

        /// <summary>
        /// When destroyed with its owner, the unit stays visible for 5 seconds instead of 60.
        /// </summary>
        public const Int32 DestroyUnitWithOwnerTime = 5;

        /// <summary>
        /// A surrendered unit stays visible for 30 seconds.
        /// </summary>
        public const Int32 DestroySurrendredUnitTime = 30;

        /// <summary>
        /// An engineer unit is removed after 1 second.
        /// </summary>
        public const Int32 DestroyEngineerUnitTime = 1;

        //Fading times of different actions
        public const float FadeDuration =  0.5f;

        /// <summary>
        /// These are filled by the static constructor and indexed by (int)TerrainType.
        /// </summary>
        public static readonly float[][] speedMultipliersArray;
        /// <summary>
        /// Each entry holds the five-element detection row for that terrain.
        /// </summary>
        public static readonly float[][] detectionRangesArray;
        /// <summary>
        /// These are the surface damage reductions, indexed by terrain value.
        /// </summary>
        public static readonly Int32[] surfaceDamageReductionsArray;
        /// <summary>
        /// These are the resistance damage reductions, indexed by terrain value.
        /// </summary>
        public static readonly Int32[] resistanceSurfaceDamageReductionsArray;

        /// <summary>
        /// The constructor goes over all possible types and sets the global array for referencing.
        /// </summary>
        static UnitParams()
        {
            // The loop indexes all four surface dictionaries by casting 0..33 to TerrainType, so
            // each dictionary must hold an entry for every one of those 34 values or the static
            // constructor throws KeyNotFoundException and the whole UnitParams type fails to
            // initialise. Adding a terrain type means raising this count and adding a row to all
            // four tables.
            var numTypes = 34; 

            // Arrays are sized once here; readers index them directly by terrain value, so a value
            // of 34 or higher would be out of range.
            speedMultipliersArray = new float[numTypes][];
            detectionRangesArray = new float[numTypes][];
            surfaceDamageReductionsArray = new Int32[numTypes];
            resistanceSurfaceDamageReductionsArray = new Int32[numTypes];

            for(Int32 i = 0; i < numTypes; i++)
            {
                // Rows are looked up by the enum's numeric value, not by their position in the
                // initialiser, so the order of entries in the dictionaries does not affect these
                // arrays; only the enum numbering does.
                speedMultipliersArray[i] = speedMultipliers[(SurfaceTypes.TerrainType) i]; 
                // Each detection row holds five values in the order vehicle, infantry, infantry
                // prone, vehicle camo, infantry camo; -1 appears to be used where no
                // terrain-specific value applies.
                detectionRangesArray[i] = detectionRanges[(SurfaceTypes.TerrainType) i]; 
                // Values here are whole numbers, such as 10 or 20, kept as Int32 in the flat
                // array.
                surfaceDamageReductionsArray[i] = surfaceDamageReductions[(SurfaceTypes.TerrainType) i];
                resistanceSurfaceDamageReductionsArray[i] =  resistanceSurfaceDamageReductions[(SurfaceTypes.TerrainType) i];
            }
        }

        /// <summary>
        /// Threshold values to display indactors on HUD
        /// </summary>
        public static readonly float lowFuelIndicator = fightingOptimumMultiplierMin;
        /// <summary>
        /// The low-ammo threshold is the same 0.1 as fightingOptimumMultiplierMin.
        /// </summary>
        public static readonly float lowAmmoIndicator = fightingOptimumMultiplierMin;
        /// <summary>
        /// The low-cargo threshold is also 0.1.
        /// </summary>
        public static readonly float lowCargoIndicator = fightingOptimumMultiplierMin;
    }

    /// <summary>
    /// Tuning for AI timing, targeting, grouping and support requests.
    /// </summary>
    public struct AIParams
    {
        /// <summary>
        /// Minimum refresh rate of each AI workers
        /// </summary>
        public const float updateFrequency = 2f;

        /// <summary>
        /// Minimum skirmish refresh rate of each AI workers
        /// </summary>
        public const float skirmishUpdateFrequency = 2f;

        /// <summary>
        /// Skirmish delay before giving orders.
        /// </summary>
        public const float skirmishInitialDelay = 6f;

        //BEHAVIOUR TUNING

        /// <summary>
        ///     Ratios relevant to the decision to display surrender button to a unit.
        ///     
        ///     Last value is override and is infinity anyways. 
        /// </summary>
        public static readonly float[] surrenderPowerRatios = {
            1f,
            2f,
            5f,
            float.PositiveInfinity
        };
        
        /// <summary>
        ///     Ratios relevant to the decision to reset morale value of a unit after it reaches a position.
        ///     
        ///     Last value is override and is infinity anyways. 
        /// </summary>
        public static readonly float[] couragePowerRatios = {
            0.5f,
            1f,
            2f,
            float.PositiveInfinity
        };

        /// <summary>
        /// Target memory is in seconds.
        /// </summary>
        public const float TargetMemory = 3f;
        /// <summary>
        /// The default defense radius is 50.
        /// </summary>
        public const float defaultDefenseRadius = 50f;
        /// <summary>
        /// The help-giving and help-asking radii are equal at 200.
        /// </summary>
        public const float defaultHelpGivingRadius = 200f;
        /// <summary>
        /// This is the help-asking radius of 200.
        /// </summary>
        public const float defaultHelpAskingRadius = 200f;
        /// <summary>
        /// The AI calls for help from at most one unit by default.
        /// </summary>
        public const Int32 defaultMaxHelpToCall = 1;
        /// <summary>
        /// Up to four units engage in parallel.
        /// </summary>
        public const Int32 defaultMaxParallelEngager = 4;

        ///Higher the weight is, further the enemies tend to be neglected for closer enemies in battle.
        public const float threatWeightInComparison = 2f;

        ///Higher the ratio is, the range of the unit compared to the distance of unit is more effective comparing enemies.
        public const float isInRangeFactorInComparison = 1.2f;

        //Time to forget about the order received from the player
        public const float timeToForgetCommand = 16f;

        //During a game, this time decreases to achieve more responsive action

        public const float timeToForgetCommandInSkirmish = 6f;
    
        //Time to forget a sustained attack
        public const float damageMemoryTime = 20f;

        //Time to wait after sustaining a damage
        public const float damageReactionTime = 2f;

        //Time to turn towards a new sustained artillery attack
        public const float artilleryDamageMemoryTime = 5f;

        /// <summary>
        /// AI priority modifier factors applied to certain targets
        ///</summary>

        public const float nonShootableTargetMultiplier = 0.5f;
        /// <summary>
        /// The previous target gets a 10% priority bonus; non-shootable targets are halved.
        /// </summary>
        public const float previousTargetMultiplier = 1.1f;

        //joining range when retreating to an area.
        public const float retreatJoiningRange = 50f;

        //default group area formation in contrast with groupFormationDist that is used when marching.
        public const float groupJoiningRange = 10f;
        /// <summary>
        /// Skirmish uses a joining range twice the default of 10.
        /// </summary>
        public const float skirmishJoiningRange = 20f;

        //maximal distance to conclude that unit has assembled.
        public const float groupArrivalRange = 6f;

        /// <summary>
        /// Time before AI removes a location that is considered to be unreachable
        /// </summary>
        public const float arrivalGiveUpTime = 10f;

        //HP threshold of commanding unit to induce support
        public const float supportCallingHPLossLimit = 1f;

        //Morale threshold of commanding unit to induce support
        public const float supportCallingDamageLimit = 1f;

        //Ammo rarity tolerance
        public const Int32 supportCallingOutOfAmmoCount = 1;

        //Fuel rarity tolerance
        public const Int32 supportCallingOutOfFuelCount = 1;

        /// <summary>
        /// Time to check if air support is still possible to call.
        /// </summary>
        public const float airSupportCallDelay = 4f;
        
        /// <summary>
        ///     Number of infantry needed to make an appropriate response to a target group coordinated by AI.
        /// </summary>
        public const Int32 defenderGroupOptimalInfantryCount = 8;

        /// <summary>
        /// Minimum time interval between successive call for air supports by AI
        /// </summary>
        public const float minTimeBetweenDuplicateAirSupportCalls = 30f;

        /// <summary>
        /// This power value is a reference for a calculation of expected aircraft performance.
        /// This value is normalized to rate different aircraft.
        /// </summary>
        public const float aircraftPowerCalculationScale = 0.1f;

        //Skirmish:
        //Default skirmish event lifetime in seconds
        public const float skirmishEventDefaultLifetime = 30f;

        //Default random orientation angle for skirmish airstrikes called via UI,
        //summing with the player oriented direction.
        public const float skirmishAirstrikeOrientationRandom = 60f;

        //more intelligent mode:
        public const Int32 findUsefulVehiclesMinCrewSize = 2;
        /// <summary>
        /// A capturing unit stays within 50 of its group.
        /// </summary>
        public const float maxDistanceFromGroupWhenCapturingStationaryVehicle = 50f;
        /// <summary>
        /// Support groups follow at an offset of 50.
        /// </summary>
        public const float supportGroupFollowOffset = 50f;      
        /// <summary>
        /// Normal support arrival range is 10.
        /// </summary>
        public const float normalSupportArrivalRange = 10f;

        /// <summary>
        /// This is a squared distance, so 2500 equals 50 units and can be compared against
        /// sqrMagnitude without a square root.
        /// </summary>
        public const float skirmishAPCTowingReconsiderMinSqrDistance = 2500f; //50f

        /// <summary>
        /// The coop request cooldown is in seconds.
        /// </summary>
        public const float skirmishAICoopRequestCooldown = 10f;

        /// <summary>
        /// Squared value: 2500 equals 50 meters.
        /// </summary>
        public const float helpRequestProximityRangeSqr = 2500f; //50m

        //Formation line offsets
        public const float firstFormationLinePosOffset = 10f;
        /// <summary>
        /// Formation lines step back from +10 down to -10.
        /// </summary>
        public const float secondFormationLinePosOffset = 5f;
        /// <summary>
        /// The third line sits at offset 0.
        /// </summary>
        public const float thirdFormationLinePosOffset = 0f;
        /// <summary>
        /// The fourth line sits at offset -10, behind the centre.
        /// </summary>
        public const float fourthFormationLinePosOffset = -10f;

        //Group following
        public const float followGroupMaxSqrDistance = 2500f; //50m
        /// <summary>
        /// Squared value: 625 equals 25 meters, half of the 50 meter maximum.
        /// </summary>
        public const float followGroupMinSqrDistance = 625f; //25m
        /// <summary>
        /// The group is followed 4 behind its centre.
        /// </summary>
        public const float followGroupBehindCenterOffset = 4f;
    }

    /// <summary>
    /// Shooting height and limits for the shootability calculations.
    /// </summary>
    public struct ObstructionParams
    {
        /// <summary>
        /// Shooting height of tanks relative to terrain.
        /// Should better be determined by unit prototype.
        /// </summary>
        public const float shootingHeight = 1f;

        /// <summary>
        /// Life time of obstruction, after shootability is calculated, in seconds.
        /// </summary>
        public const Int32 shootabilityLifetime = 20;

        /// <summary>
        /// Obstruction raycast operations upper limit that is being executed on a frame.
        /// </summary>
        public const Int32 numOfShootabilityCalculationsPerFrame = 6;
    }

    /// <summary>
    /// Thresholds for when a unit's path is changed.
    /// </summary>
    public struct Pathfinding
    {
        //Path change thresholds
        public const float PathChangeThresholdMin = 2.5f;
        /// <summary>
        /// Path change thresholds range from 2.5 to 20.
        /// </summary>
        public const float PathChangeThresholdMax = 20f;
        /// <summary>
        /// With a range factor of 0.005, a range of 1000 gives 5.
        /// </summary>
        public const float PathChangeRangeFactor = 0.005f;
        /// <summary>
        /// This base threshold of 5 sits inside the 2.5 to 20 range.
        /// </summary>
        public const float PathChangeThreshold = 5f;
        /// <summary>
        /// Alignment uses the same threshold of 5.
        /// </summary>
        public const float AlignmentChangeThreshold = 5f;

        /// <summary>
        /// Path cleanup is limited to a length of 10.
        /// </summary>
        public const float maxPathCleanupLength = 10f;
    }

    /// <summary>
    /// HUD timing, button placement and selection order.
    /// </summary>
    public struct UIParams
    {
        //in percentage
        public const float barSpeed = 0.06f;
        /// <summary>
        /// The ghost command lifetime is in seconds.
        /// </summary>
        public const float ghostCommandLifetime = 0.5f;

        //HUD blinking and feedback
        public const float repairKitBlinkFrequency = 2f;
        /// <summary>
        /// Low ammo, fuel, cargo and sink all blink at 0.5.
        /// </summary>
        public const float lowAmmoBlinkFrequency = 0.5f;
        /// <summary>
        /// Low fuel blinks at the same rate.
        /// </summary>
        public const float lowFuelBlinkFrequency = 0.5f;
        /// <summary>
        /// Low cargo blinks at the same rate.
        /// </summary>
        public const float lowCargoBlinkFrequency = 0.5f;
        /// <summary>
        /// Sinking blinks at the same rate.
        /// </summary>
        public const float sinkBlinkFrequency = 0.5f;
        /// <summary>
        /// The damage feedback lasts 2.5 seconds, with a 2 second fade.
        /// </summary>
        public const float damagedFeedbackDuration = 2.5f;
        /// <summary>
        /// This is the fade part of that feedback.
        /// </summary>
        public const float damagedFeedbackFadeDuration = 2f;
        /// <summary>
        /// The units-received blink runs at 1 for 3 seconds.
        /// </summary>
        public const float unitsRecievedBlinkFrequency = 1f;
        /// <summary>
        /// This is the 3 second duration of that blink.
        /// </summary>
        public const float unitsRecievedBlinkDuration = 3f;

        // maps sprites to commands to achieve specific sorting
        public static readonly Dictionary<InGameUI.CommandButtonType, Int32> commandUIPositions =    
        new Dictionary<InGameUI.CommandButtonType, Int32>()
        {   
            { InGameUI.CommandButtonType.NONE,                      -1 }, 

            //Top row commands
            { InGameUI.CommandButtonType.StopButton,                0	},
            { InGameUI.CommandButtonType.MoveButton,                1	},
            { InGameUI.CommandButtonType.RotateButton,              2	},
            { InGameUI.CommandButtonType.AttackGroundButton,        3	},
            
            //Target commands
            { InGameUI.CommandButtonType.AttackButton,              4	},
            { InGameUI.CommandButtonType.FocusTargetButton,         4	},

            //Status commands
            { InGameUI.CommandButtonType.LayButton,                 5	},
            { InGameUI.CommandButtonType.StandButton,               5	},
            { InGameUI.CommandButtonType.BackMoveButton,            5	},

            //Multi-type commands
            { InGameUI.CommandButtonType.UnloadAllButton,           6   },
            { InGameUI.CommandButtonType.UnloadPassengersButton,    6   },
            { InGameUI.CommandButtonType.LoadButton,                6   },
            { InGameUI.CommandButtonType.UnloadToPointButton,       6   },
            { InGameUI.CommandButtonType.FlakBarrageButton,         6   },
            
            //Hatch commands / Qualifier commands
            { InGameUI.CommandButtonType.OpenHatchButton,           7   }, 
            { InGameUI.CommandButtonType.CloseHatchButton,          7   }, 
            { InGameUI.CommandButtonType.DetonateTNTButton,         7   }, 
            { InGameUI.CommandButtonType.SatchelChargeButton,       7   }, 
            { InGameUI.CommandButtonType.DisarmMineButton,          7   }, 
            { InGameUI.CommandButtonType.SeaMineButton,             7   }, 

            //Maintenance commands
            { InGameUI.CommandButtonType.DeployHeavyGunButton,      8   },
            { InGameUI.CommandButtonType.UndeployHeavyGunButton,    8   },
            { InGameUI.CommandButtonType.RequestRescueTowButton,    8   },
            { InGameUI.CommandButtonType.RAMButton,                 8   },
            { InGameUI.CommandButtonType.LaunchTorpedoButton,       8   },

            //Posture commands
            { InGameUI.CommandButtonType.FortifiedButton,           9   },
            { InGameUI.CommandButtonType.DigInButton,               9   },
            { InGameUI.CommandButtonType.ScatterButton,             9   }, 
            
            //Mode commands
            { InGameUI.CommandButtonType.OffensiveButton,           10  },
            { InGameUI.CommandButtonType.DefensiveButton,           10  },
            
            //Crew/Maintenance Commands
            { InGameUI.CommandButtonType.SmokeGrenadeTank,          11  },
            { InGameUI.CommandButtonType.SmokeGrenadeSoldier,       11  },

            { InGameUI.CommandButtonType.AmmoResupplyButton,        11  },
            { InGameUI.CommandButtonType.HealingButton,             11  },
            { InGameUI.CommandButtonType.MedicineHealButton,        11  },
            { InGameUI.CommandButtonType.RepairButton,              11  },
            { InGameUI.CommandButtonType.DeployFighterButton,       11  },

            //Target behaviour commands
            { InGameUI.CommandButtonType.BanzaiChargeButton,        12  },
            { InGameUI.CommandButtonType.FuelResupplyButton,        12  },
            { InGameUI.CommandButtonType.BridgeDeployButton,        12  },

            { InGameUI.CommandButtonType.PanzerfaustButton,         12  },
            { InGameUI.CommandButtonType.GrenadeATButton,           12  },
            { InGameUI.CommandButtonType.LayTNTButton,              12  },
            { InGameUI.CommandButtonType.LayMineButton,             12  },
            { InGameUI.CommandButtonType.LayMine2Button,            12  },
            { InGameUI.CommandButtonType.DemolishButton,            12  },

            { InGameUI.CommandButtonType.RescueTowButton,           12  },
            { InGameUI.CommandButtonType.RequestTowButton,          12  },
            { InGameUI.CommandButtonType.TowButton,                 12  },

            { InGameUI.CommandButtonType.DeployBomberButton,        12  },
            
            //Ammo Handling
            { InGameUI.CommandButtonType.AttackWithAPCRButton,      13  },
            { InGameUI.CommandButtonType.AttackWithImprovedHEButton,13  },
            { InGameUI.CommandButtonType.AttackWithFirepower2Button,13  },

            { InGameUI.CommandButtonType.GrenadeButton,             13  },
            { InGameUI.CommandButtonType.FragGrenadesButton,        13  },

            { InGameUI.CommandButtonType.ReinforceButton,           13  },
            { InGameUI.CommandButtonType.DeployTorpedoBomberButton, 13  },
            

            //Item handling
            { InGameUI.CommandButtonType.MedkitButton,              14  },
            { InGameUI.CommandButtonType.RepairkitButton,           14  },
            { InGameUI.CommandButtonType.TransferSupplyButton,      14  },
            { InGameUI.CommandButtonType.EmergencySuppliesButton,   14  },

            //FactoryScreen
            { InGameUI.CommandButtonType.FactoryButton01,           0   },
            { InGameUI.CommandButtonType.FactoryButton02,           1   },
            { InGameUI.CommandButtonType.FactoryButton03,           2   },
            { InGameUI.CommandButtonType.FactoryButton04,           3   },
            { InGameUI.CommandButtonType.FactoryButton05,           4   },
            { InGameUI.CommandButtonType.FactoryButton06,           5   },
            { InGameUI.CommandButtonType.FactoryButton07,           6   },
            { InGameUI.CommandButtonType.FactoryButton08,           7   },
            { InGameUI.CommandButtonType.FactoryButton09,           8   },
            { InGameUI.CommandButtonType.FactoryButton10,           9   },
            { InGameUI.CommandButtonType.FactoryButton11,           10  },
            { InGameUI.CommandButtonType.FactoryButton12,           11  },
            { InGameUI.CommandButtonType.FactoryButton13,           12  },
            { InGameUI.CommandButtonType.FactoryCancelButton,       13  },
            { InGameUI.CommandButtonType.FactoryConfirmButton,      14  },

            //All air combat types share the same button place.
            { InGameUI.CommandButtonType.ArtilleryButton,           15  },
            { InGameUI.CommandButtonType.FighterButton,             15  },
            { InGameUI.CommandButtonType.ArtilleryBarrageButton,    15 },

            { InGameUI.CommandButtonType.TacBomberButton,           16  },
            { InGameUI.CommandButtonType.ReconButton,               17  },
            { InGameUI.CommandButtonType.HeavyBomberButton,         18  },
            { InGameUI.CommandButtonType.ParatrooperPlaneButton,    19  },
        };

        //specific PS4 sprites for some buttons because of space restrictions on PS4
        public static readonly Dictionary<InGameUI.CommandButtonType, Int32> commandUIPS4Positions =    
        new Dictionary<InGameUI.CommandButtonType, Int32>()
        {   
            { InGameUI.CommandButtonType.AttackGroundButton,        0	},
            { InGameUI.CommandButtonType.SeaMineButton,             0   }, 

            { InGameUI.CommandButtonType.BanzaiChargeButton,        2   },
            { InGameUI.CommandButtonType.PanzerfaustButton,         2   },
            { InGameUI.CommandButtonType.GrenadeATButton,           2   },
            { InGameUI.CommandButtonType.LayTNTButton,              2   },
            { InGameUI.CommandButtonType.LayMineButton,             2   },
            { InGameUI.CommandButtonType.LayMine2Button,            2   },
            { InGameUI.CommandButtonType.LaunchTorpedoButton,       2   },
            { InGameUI.CommandButtonType.DemolishButton,            2   },
            { InGameUI.CommandButtonType.RAMButton,                 2   },
            { InGameUI.CommandButtonType.RescueTowButton,           2   },
            { InGameUI.CommandButtonType.RequestTowButton,          2   },
            { InGameUI.CommandButtonType.TowButton,                 2   },
            { InGameUI.CommandButtonType.FuelResupplyButton,        2   },

            { InGameUI.CommandButtonType.SmokeGrenadeTank,          4   },
            { InGameUI.CommandButtonType.SmokeGrenadeSoldier,       4   },
            { InGameUI.CommandButtonType.AmmoResupplyButton,        4   },
            { InGameUI.CommandButtonType.HealingButton,             4   },
            { InGameUI.CommandButtonType.MedicineHealButton,        4   },
            { InGameUI.CommandButtonType.RepairButton,              4   },
            { InGameUI.CommandButtonType.DisarmMineButton,          4   }, 
            { InGameUI.CommandButtonType.BackMoveButton,            4	},

            { InGameUI.CommandButtonType.AttackWithAPCRButton,      6   },
            { InGameUI.CommandButtonType.AttackWithImprovedHEButton,6   },
            { InGameUI.CommandButtonType.AttackWithFirepower2Button,6   },
            { InGameUI.CommandButtonType.GrenadeButton,             6   },
            { InGameUI.CommandButtonType.FragGrenadesButton,        6   },
            { InGameUI.CommandButtonType.ReinforceButton,           6   },
            { InGameUI.CommandButtonType.DeployTorpedoBomberButton, 6   },

            { InGameUI.CommandButtonType.OpenHatchButton,           8   }, 
            { InGameUI.CommandButtonType.CloseHatchButton,          8   }, 
            { InGameUI.CommandButtonType.DeployHeavyGunButton,      8   },
            { InGameUI.CommandButtonType.UndeployHeavyGunButton,    8   },
            { InGameUI.CommandButtonType.UnloadToPointButton,       8   },
            { InGameUI.CommandButtonType.BridgeDeployButton,        8   },
            { InGameUI.CommandButtonType.DeployBomberButton,        8   },
 
            { InGameUI.CommandButtonType.FortifiedButton,           10   },
            { InGameUI.CommandButtonType.DigInButton,               10   },
            { InGameUI.CommandButtonType.ScatterButton,             10   }, 
            { InGameUI.CommandButtonType.DeployFighterButton,       10   },

            { InGameUI.CommandButtonType.UnloadPassengersButton,    12   },
            { InGameUI.CommandButtonType.UnloadAllButton,           12   },
            { InGameUI.CommandButtonType.LoadButton,                12   },
            { InGameUI.CommandButtonType.FocusTargetButton,         12	},

            { InGameUI.CommandButtonType.MedkitButton,              14  },
            { InGameUI.CommandButtonType.RepairkitButton,           14  },
            { InGameUI.CommandButtonType.DetonateTNTButton,         14  }, 
            { InGameUI.CommandButtonType.SatchelChargeButton,       14  }, 
            { InGameUI.CommandButtonType.TransferSupplyButton,      14  },
            { InGameUI.CommandButtonType.EmergencySuppliesButton,   14  },
            { InGameUI.CommandButtonType.RequestRescueTowButton,    14  },
            { InGameUI.CommandButtonType.FlakBarrageButton,         14  },
    
            { InGameUI.CommandButtonType.OffensiveButton,           1  },
            { InGameUI.CommandButtonType.DefensiveButton,           3  },
            { InGameUI.CommandButtonType.LayButton,                 5  },
            { InGameUI.CommandButtonType.StandButton,               7  },
            
            //FactoryScreen
            { InGameUI.CommandButtonType.FactoryButton01,           0   },
            { InGameUI.CommandButtonType.FactoryButton02,           1   },
            { InGameUI.CommandButtonType.FactoryButton03,           2   },
            { InGameUI.CommandButtonType.FactoryButton04,           3   },
            { InGameUI.CommandButtonType.FactoryButton05,           4   },
            { InGameUI.CommandButtonType.FactoryButton06,           5   },
            { InGameUI.CommandButtonType.FactoryButton07,           6   },
            { InGameUI.CommandButtonType.FactoryButton08,           7   },
            { InGameUI.CommandButtonType.FactoryButton09,           8   },
            { InGameUI.CommandButtonType.FactoryButton10,           9   },
            { InGameUI.CommandButtonType.FactoryButton11,           10  },
            { InGameUI.CommandButtonType.FactoryButton12,           11  },
            { InGameUI.CommandButtonType.FactoryButton13,           12  },
            { InGameUI.CommandButtonType.FactoryCancelButton,       14  },
            { InGameUI.CommandButtonType.FactoryConfirmButton,      13  },

            { InGameUI.CommandButtonType.FighterButton,             15  },
            { InGameUI.CommandButtonType.ArtilleryButton,           15  },
            { InGameUI.CommandButtonType.ArtilleryBarrageButton,    15  },

            { InGameUI.CommandButtonType.TacBomberButton,           16  },
            { InGameUI.CommandButtonType.ReconButton,               17  },
            { InGameUI.CommandButtonType.HeavyBomberButton,         18  },
            { InGameUI.CommandButtonType.ParatrooperPlaneButton,    19  },
        };

        /// <summary>
        /// Order of subtypes used when cycling selection by type; None is first.
        /// </summary>
        public static readonly Subtype[] groupSelectionOrder = 
        {
            //sort order for "finding unit of the selected type in an ordered manner"
            Subtype.None, //no specific type
            Subtype.HeavyTank, 
            Subtype.MediumTank,
            Subtype.LightTank,
            Subtype.SPAntiTank,
            Subtype.Rifle,
            Subtype.SMG,                              
            Subtype.ATRifle,
            Subtype.Sniper,  
            Subtype.TowedAntiTank,
            Subtype.TowedArtillery,
            Subtype.SPArtillery,                     
            Subtype.ReconCar,
            Subtype.MG,
            Subtype.Panzerschreck,
            Subtype.Medic,
            Subtype.Officer,

            Subtype.Mortar,           
            Subtype.SPAA, 
            Subtype.AA,    
            
            Subtype.Transporter,
            Subtype.Repair, 
            Subtype.Supply,
            Subtype.MedicalTruck,
            
            Subtype.Captureable,
            Subtype.TankCrew,

            Subtype.Pilot,
            Subtype.Paratrooper,

            Subtype.Engineer,
   
            Subtype.CivilCar,
            Subtype.Airplane,     

            Subtype.SandbagInstallation
         };
    }
    
    /// <summary>
    /// Mine laying parameters for planes and ships.
    /// </summary>
    public struct ShipParams
    {
        /// <summary>
        /// Maximum deviation possible from the supposed location
        /// in an attempt to lay the mine.
        /// </summary>
        public const float mineLayingDistance = 50f;

        /// <summary>
        /// Mine laying height.
        /// </summary>
        public const float mineLayingHeight = 3f;

        /// <summary>
        /// Time between mine landings on plane's attack.
        /// </summary>
        public const float mineLayingTimer = 3f;
        
        /// <summary>
        /// Number of mines dropped when a plane attacks a point.
        /// </summary>
        public const Int32 mineLayingCounter = 3;
    }

    /// <summary>
    /// Weights that decide whether a group merits air support.
    /// </summary>
    public struct UnitGroupAirSupportParams
    {
        //importance of unit in a certain group in terms of deciding if important enough for an air support
        public const float weightMin = 0.2f;
        /// <summary>
        /// Unit weight ranges from 0.2 to 2.5.
        /// </summary>
        public const float weightMax = 2.5f;

        /// <summary>
        /// Delay between sequential requests for air support.
        /// </summary>
        public const float airRequestTimeMin = 10f;

        /// <summary>
        /// Modifier for unit weight task checker.
        /// </summary>
        public const float hasInvincibleUnitModifier = 0.4f;
    }

    /// <summary>
    /// Cannon recoil, impulse and ice tuning for vehicles.
    /// </summary>
    public struct VehicleParams
    {
        //CANNON EFFECTS
        public const float cannonOscillation = 1.5f;//amount of bouncing
        /// <summary>
        /// Damping equals oscillation at 1.5.
        /// </summary>
        public const float cannonDamping = 1.5f;//how fast it stops oscillating
        /// <summary>
        /// Recoil is capped at 1.
        /// </summary>
        public const float cannonMaxRecoil = 1f;//how much at maximum the cannon recoils

        //Impulses:
        //basic general impulse force that is applied to exploding objects,
        public const float shootImpulse = 3f;
        /// <summary>
        /// The impact impulse matches the shoot impulse of 3; the ram impulse is twice that, at 6.
        /// </summary>
        public const float impactImpulse = 3f;
        //For grounded
        public const float ramImpulse = VehicleParams.shootImpulse * (2f);
        //time amount to break ice - heavy:
        public const float timeToHeavyIceBreak = 5f;
    }

    /// <summary>
    /// Scale and timing values for infantry.
    /// </summary>
    public struct InfantryParams
    {
        /// <summary>
        /// scale of infantry units
        /// </summary>
        public const float modelScale = 0.78f;
        /// <summary>
        /// Crew Scale
        /// </summary>
        public const float crewModelScale = 0.78f;

        /// <summary>
        /// time the unit has to get in line with its expected position when he has returned back into formation.
        /// </summary>
        public const float returnMaxTime = 3f;
        /// <summary>
        /// duration of "Animation" of infantry stance between standing/crouching/lying, cannot be 0.
        /// </summary>
        public const float stanceTransitionTime = 1f;
        /// <summary>
        /// time spent with the weapon "holstered" when changing to a different weapon (switch back and switch put away anim) 
        /// </summary>
        public const float weaponChangeTime = 2.5f;

        /// <summary>
        /// Range at which a unit decides on its own that it should prepare its weapon/put it down.
        /// </summary>
        public const float autoChangeStanceRange = 45f;

        //animation params

        public const float repairFinishingTime = 1f;

        //laydown setter params
        public const float mineLayingDistanceWhenLying = 0.6f;

        //SpeedMultiplier seat telefrag multiplier. Transporter + unit speed is multiplied by this value to determine the time delays for seat shuffling,
        //needs to be modifiable to be more useful in the editor
        public const float seatTeleportFactor = 10f;
    }

    /// <summary>
    /// Thresholds for reverse movement, double-click timing and selection size.
    /// </summary>
    public struct InputParams
    {
        /// <summary>
        /// The reverse threshold is 15, rising to 30 when aligned.
        /// </summary>
        public const float reverseBaseThreshold = 15f;
        /// <summary>
        /// This is the aligned reverse threshold of 30.
        /// </summary>
        public const float reverseAlignedThreshold = 30f;

        /// <summary>
        /// Units are suggested to re-arrange their movement type according to account the ongoing formation after a double-click.
        /// </summary>
        public const float doubleClickTimeThreshold = 0.3f;

        /// <summary>
        /// When velocity vector is mismatched in 2D with the nose vector by this angle or more, then units starts to turn for direction matching.
        /// </summary>
        public const float autoReverseAngleThreshold = 90f; 

        /// <summary>
        /// Angle of turning the unit mismatching with the velocity vector does not matter.
        /// </summary>
        public const float strictReverseAngleThreshold = 120f;

        /// <summary>
        /// UI Selection diameter in pixels
        /// </summary>
        public const float minimumSelectionDiameter = 2.0f;
        /// <summary>
        /// The selection circle threshold of 0.01 is proportional to screen size.
        /// </summary>
        public const float selectionCircleThreshold = 0.01f; //proportional to drawn round selection circle size over the screen.
        /// <summary>
        /// The large selection circle is capped at 2.
        /// </summary>
        public const float selectionCircleLargeMax = 2.0f;
        /// <summary>
        /// Below this screensize of selection area make selection area smaller.
        /// </summary>
        public const float selectionCircleSmallMax = 0.85f;
        /// <summary>
        /// Small selection circles are clamped between 0.4 and 0.85.
        /// </summary>
        public const float selectionCircleSmallMin = 0.4f;

        /// <summary>
        /// At 1.0 the strike offset is unscaled.
        /// </summary>
        public const float artilleryStrikeOffsetFactor = 1.0f;
    }

    /// <summary>
    /// Towing rod lengths chosen by the parent unit's prototype.
    /// </summary>
    public struct RescueTowingRodLength
    {
        /// <summary>
        /// Heavy tanks use a longer rod of 2.5; every other case uses 2.
        /// </summary>
        private static readonly float heavyArmor = 2.5f;
        /// <summary>
        /// Light and normal armor use a rod of 2.
        /// </summary>
        private static readonly float lightNormalArmor = 2f;
        /// <summary>
        /// Non-armor vehicles also use a rod of 2.
        /// </summary>
        private static readonly float vehicle = 2f;

        /// <summary>
        /// Returns the distance between the parent unit and the attached unit, depending on the type/subtype
        /// of the parent vehicle.
        /// </summary>
        public static float GetLengthByUnitProto(UnitPrototype proto)
        {
            //It's useful to get a single method to determine these lengths,
            //because this way it is easier to determine the length independently.
            var length = 0.0f;

            //We don't need to distinguish between vehicles and infantry, because it's only used by normal towing (tank cable)
            //Vehicle types:
            if(proto.type == UnitType.Armor)
            {
                // Only HeavyTank gets the longer rod; every other Armor subtype falls through to
                // the normal length.
                if(proto.subtype == Subtype.HeavyTank)
                {
                    // Heavy tank rod length is 2.5.
                    length = heavyArmor;
                }
                else //light/medium/SP(A)T/Recon
                {
                    // Other armor uses 2.
                    length = lightNormalArmor;
                }
            }
            else //Vehicle
            {
                // Any non-Armor type, including infantry types, lands here and gets 2.
                length = vehicle;
            }

            // The result is never 0, because every branch assigns a length.
            return length;
        }
    }

    /// <summary>
    /// Radius and factor values for compression.
    /// </summary>
    public struct Compression
    {
        /// <summary>
        /// The minimum max radius is 17.
        /// </summary>
        public const float minimalMaxRadius = 17f;
        /// <summary>
        /// The max radius factor is 0.3.
        /// </summary>
        public const float maxRadiusFactor = 0.3f;
        /// <summary>
        /// The inner compression factor is 0.35.
        /// </summary>
        public const float innerCompressionFactor = 0.35f;
    }
    /// <summary>
    /// Effect lifetimes chosen by the graphics effectLifeTime setting.
    /// </summary>
    public struct EffectParams
    {
        /// <summary>
        /// Track marks last 20, 60 or 120 seconds depending on the setting.
        /// </summary>
        public static float trackMarkLifeTime {
            get {
                // GraphicsSettings.effectLifeTime is used directly as an index into a
                // three-element array, so it must stay within 0..2 or this getter throws
                // IndexOutOfRangeException; for example index 1 gives 60 seconds.
                return trackMarkLifeTimes[GraphicsSettings.effectLifeTime];
            }
        }

        /// <summary>
        /// Impact decals last 20, 60 or 120 seconds depending on the setting.
        /// </summary>
        public static float impactDecalLifeTime {
            get {
                // Same indexing rule as track marks: index 0, 1, 2 gives 20, 60 or 120 seconds.
                return impactDecalLifeTimes[GraphicsSettings.effectLifeTime];
            }
        }

        /// <summary>
        /// Prop decals last 10, 30 or 60 seconds depending on the setting.
        /// </summary>
        public static float propDecalLifeTime {
            get {
                // Prop decals last half as long as impact decals at each setting: 10, 30 or 60
                // seconds for index 0, 1, 2.
                return propDecalLifeTimes[GraphicsSettings.effectLifeTime];
            }
        }

        /// <summary>
        /// All three lifetime arrays must keep the same length so that any valid effectLifeTime
        /// index works for each getter.
        /// </summary>
        private static readonly float[] trackMarkLifeTimes = new float[3] {20f, 60f, 120f};

        /// <summary>
        /// These values match the track mark lifetimes.
        /// </summary>
        private static readonly float[] impactDecalLifeTimes = new float[3] {20f, 60f, 120f};

        /// <summary>
        /// These values are half of the other two tables.
        /// </summary>
        private static readonly float[] propDecalLifeTimes = new float[3] {10f, 30f, 60f};
    }
}
