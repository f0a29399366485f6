/*
 * Holds skill tuning data as one Unity asset: tier cost tables, grouped skill parameters,
 * equipment counts, the skill trees for each campaign and general, default Subtype values per
 * skill, and description keys. Callers get the asset through the static instance property, which
 * reads it from the player profile. They then pick a tree with GetSkillTree or
 * GetBonusMissionSkillTree and ask that tree for its skills. SkillTree lists its skills by
 * reflecting over its own fields, so the names and types of its fields are part of how it works.
 * The nested classes are Serializable, so Unity stores them inline in the asset and shows them in
 * the inspector.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// As a ScriptableObject this is stored as an asset; every caller of the instance property reads
/// the object held by the same profile, so a change made to it at runtime is seen by all of them.
/// </summary>
public class SkillSystemPrototype : ScriptableObject
{
	#region Wrapper classes

	/// <summary>
	/// Six integer costs, one per tier. Several cost tables further down reuse this shape so each
	/// addon can be priced on its own.
	/// </summary>
	[Serializable]
	public class SkillCostTable
	{
		public int tier1Cost;
		public int tier2Cost;
		public int tier3Cost;
		public int tier4Cost;
		public int tier5Cost;
		public int tier6Cost;
	}

	/// <summary>
	/// With the defaults, a repair adds 4 every 1 second, using the tooltip units. The tooltip on
	/// repairThreshold reads it as a percentage of hit points, so 50 means half health.
	/// </summary>
	[Serializable]
	public class Repair
	{
		// state 1
		[Tooltip("% hp")]
		public int repairThreshold = 50;
		[Tooltip("Sec")]
		public float repairTime = 1f;
		[Tooltip("Amount of repair per repair time")]
		public float repairAmount = 4f;

		// state 2
		[Tooltip("Amount of repair part cost")]
		public float repairCost = 5f;
	}

	/// <summary>
	/// Field initializers only set values for a newly created instance. Once the asset is saved,
	/// Unity loads the serialized values instead, so changing a default here does not change an
	/// existing asset.
	/// </summary>
	[Serializable]
	public class SkillParams
	{

		#region Skill Params

		[Tooltip("sec")]
		public int satchelChargeEquipCount;

		[Tooltip("sec")]
		public float repairKitUseDuration;

		[Tooltip("sec")]
		public float repairKitAIUseDelay;

		[Tooltip("sec")]
		public float selfDestructionTime;

		[Tooltip("%")]
		public float smokeGrenadeUsageHPThreshold;

		[Tooltip("sec")]
		public float smokeGrenadeUsageCooldown;

		[Tooltip("Number of military shovel received from Dig in skill (per infantry units)")]
		public int militaryShovelEquipCount;



		/// <summary>
		/// Fields whose tooltip is "%" hold whole-number percentages, so the default 20 stands for
		/// twenty percent and not 0.2.
		/// </summary>
		[Tooltip("%")]
		public int infantryTrainingAimBonus = 20;

		[Tooltip("%")]
		public int infantryTrainingTrackBonus = 20;

		[Tooltip("%")]
		public int extraMagazine = 20;

		[Tooltip("%")]
		public int armyTelemeter = 50;

		[Tooltip("%")]
		public int precisionAttack = 50;

		[Tooltip("%")]
		public int fastLoading = 20;
		
		[Tooltip("%")]
		public int firePower = 20;

		[Tooltip("m")]
		public float periscopeSightRange = 38;

		[Tooltip("m")]
		public float outsideCrewSightRange = 38;

		[Tooltip("m")]
		public int binocularsExtraRange = 20;
		
		/// <summary>
		/// Read with its tooltip, the binocular effect lasts 2 seconds after the unit stops.
		/// </summary>
		[Tooltip("sec after stop")]
		public int binocularsTime = 2;
		
		[Tooltip("reveal cloak")]
		public bool binocularsRevealCloak = true;
		
		/// <summary>
		/// The tooltip says this is added to the base speed, so a unit with base speed 20 would
		/// reach 24 with the default 4.
		/// </summary>
		[Tooltip("base speed + extra KPH")]
		public float sprintExtraMoveSpeed = 4f;

		public float scatterExtraMoveSpeed = 4.5f;
		
		/// <summary>
		/// Both highQualityFuel values are plain multipliers and carry no tooltip, so the unit of
		/// the value they scale is left to the code that reads them.
		/// </summary>
		public float highQualityFuelTurnRadiusMultiplier = .75f;

		public float highQualityFuelTimeToFullSpeedMultiplier = .75f;

		[Tooltip("sec")]
		public int smokeGrenadeTime = 10;
		
		[Tooltip("sec")]
		public int satchelChargeCountDownTime = 10;
		
		public float ramDamageMultiplier = .5f;

		[Tooltip("%")]
		public int medkitExtraHP = 50;

		[Tooltip("extra grenade, tnt, at, mine, smoke count")]
		public int backpack = 1;
		
		// hidden
		[Tooltip("%")]
		public int emergencySuppliesAmmo = 50;
		[Tooltip("%")]
		public int emergencySuppliesFuel = 50;

		[Tooltip("%")]
		public int extraShield2HP = 50;

		[Tooltip("%")]
		public int battlefieldPillagerChance = 50;
		[Tooltip("%")]
		public int battlefieldPillagerCriticalDamageHPLimit = 20;
		[Tooltip("Sec")]
		public float battlefieldPillagerTempInvulnerableTimer = 2;

		[Tooltip("%")]
		public int advancedCombustionBonusTime = 50;

		[Tooltip("%")]
		public int supportGunnerFastLoading = 50;

		#endregion
	}

	/// <summary>
	/// Parameters used only by skills of the second addon. They are kept apart so the base
	/// SkillParams group stays unchanged.
	/// </summary>
	[Serializable]
	public class Addon2SkillParams
	{
		#region Addon 2 Params

		[Tooltip("Number of mine received from SeaMine skill (per units)")]
		public int seaMineEquipCount;

		[Tooltip("%")]
		public int sufferLimitForRepairPacific = 50;

		/// <summary>
		/// repairRegenTime and repairRegenHP share one tooltip and are read as a pair: with the
		/// defaults 5 and 1, that gives 1% hp every 5 seconds.
		/// </summary>
		[Tooltip("y Sec / x% hp")]
		public float repairRegenTime = 5f;

		[Tooltip("y Sec / x% hp")]
		public int repairRegenHP = 1;

		[Tooltip("%")]
		public int improvedExtraPayloadDamageIncrease = 30;
		#endregion
	}

	/// <summary>
	/// Parameters for the fourth addon's skills: equipment counts, a field medic limit, an extra
	/// backpack count and reinforce values.
	/// </summary>
	[Serializable]
	public class Addon4SkillParams
	{
		#region Addon 4 Params

		[Tooltip("Number of reinforce ammo received from reinforce skill")]
		public int reinforceCount;

		[Tooltip("Number of mine received from Mine2 skill (per infantry units)")]
		public int mine2EquipCount;

		[Tooltip("Number of grenades received from Fragrenade skill (per infantry units)")]
		public int fragGrenadeEquipCount;

		[Tooltip("%")]
		public int sufferLimitForFieldMedic = 50;

		[Tooltip("extra frag grenade, tnt, at, mine, smoke count")]
		public int explosiveUpgrade2Backpack = 1;

		[Tooltip("%")]
		public int reinforceHP = 50;

		[Tooltip("Sec")]
		public float reinforceTime = 5f;
		#endregion
	}

	/// <summary>
	/// Store all skill types in serialized trees, with one level per
	/// relative column.
	/// 
	/// NOTE: All names starting in 'base' will be considered
	/// as base skills.
	/// </summary>
	[Serializable]
	public class SkillTree
	{
        /// <summary>
        /// GetBaseSkills selects by field name only. Renaming one of these fields so it no longer
        /// starts with "base" drops it from the result. Giving a tier field such a name would add
        /// that field.
        /// </summary>
        public SkillType base1;
		public SkillType base2;
		public SkillType base3;
		public SkillType base4;

		/// <summary>
		/// Each tier has two slots. Together with the four base slots, a tree holds 14 fields, so
		/// GetAllSkills returns at most 14 entries.
		/// </summary>
		public SkillType tier1Skill1;
		public SkillType tier1Skill2;

		public SkillType tier2Skill1;
		public SkillType tier2Skill2;

		public SkillType tier3Skill1;
		public SkillType tier3Skill2;

		public SkillType tier4Skill1;
		public SkillType tier4Skill2;

		public SkillType tier5Skill1;
		public SkillType tier5Skill2;

		/// <summary>
		/// Returns all the SkillTypes of the tree that start with the word
		/// <b>base</b> and the are not <b>SkillType.Empty</b>.
		/// </summary>
		/// <returns>The base skills.</returns>
		public SkillType[] GetBaseSkills()
		{
			// GetFields with no arguments returns the public fields. Reflection does not promise
			// declaration order, so callers should not rely on the order of the returned skills.
			var typeFields = typeof(SkillTree).GetFields();

			// Example: base1 = X, base2 = Empty, base3 = Y, base4 = Empty gives [X, Y]. The cast
			// unboxes each value, so every field that passes the name filter must be a SkillType.
			return typeFields.Where(f => f.Name.StartsWith("base"))
				.Select(f => (SkillType)f.GetValue(this))
				.Where(s => s != SkillType.Empty).ToArray();
		}

		/// <summary>
		/// Returns all the SkillTypes of the tree that are not
		/// <b>SkillType.Empty</b>.
		/// </summary>
		/// <returns>All skills.</returns>
		public SkillType[] GetAllSkills()
		{
			// Every public field is read here, the base slots included. Adding a public field of
			// any other type would make the SkillType cast throw an InvalidCastException.
			var typeFields = typeof(SkillTree).GetFields();

			// Duplicates are kept: a skill placed in two slots appears twice in the result.
			return typeFields.Select(field => (SkillType)field.GetValue(this))
										   .Where(skill => skill != SkillType.Empty).ToArray();
		}
	}

	/// <summary>
	/// Names here match the SkillsDescription fields one for one. Each field holds a Subtype value
	/// and is marked with the BitMask attribute for the Subtype enum.
	/// </summary>
	[Serializable]
	public class DefaultSkills
	{
		[BitMask(typeof(Subtype))]
		public Subtype Empty;
		[BitMask(typeof(Subtype))]
		public Subtype Survive;
		[BitMask(typeof(Subtype))]
		public Subtype FireExtinguiser;
		[BitMask(typeof(Subtype))]
		public Subtype PerpetumMobile;
		[BitMask(typeof(Subtype))]
		public Subtype InfantryTraining;
		[BitMask(typeof(Subtype))]
		public Subtype ExtraMagazine;
		[BitMask(typeof(Subtype))]
		public Subtype Resistance;
		[BitMask(typeof(Subtype))]
		public Subtype ArmyTelemeter;
		[BitMask(typeof(Subtype))]
		public Subtype FastLoading;
		[BitMask(typeof(Subtype))]
		public Subtype Firepower;
		[BitMask(typeof(Subtype))]
		public Subtype APCRAmmo;
		[BitMask(typeof(Subtype))]
		public Subtype ImprovedHEAmmo;
		[BitMask(typeof(Subtype))]
		public Subtype ATEquipments;
		[BitMask(typeof(Subtype))]
		public Subtype MilitaryShovel;
		[BitMask(typeof(Subtype))]
		public Subtype HandGrenade;
		[BitMask(typeof(Subtype))]
		public Subtype Mine;
		[BitMask(typeof(Subtype))]
		public Subtype TNT;
		[BitMask(typeof(Subtype))]
		public Subtype SmokeGrenadeTank;
		[BitMask(typeof(Subtype))]
		public Subtype SmokeGrenadeSoldier;
		[BitMask(typeof(Subtype))]
		public Subtype HandheldWeaponTraining;
		[BitMask(typeof(Subtype))]
		public Subtype Sprint;
		[BitMask(typeof(Subtype))]
		public Subtype HighQualityFuel;
		[BitMask(typeof(Subtype))]
		public Subtype SandbagCover;
		[BitMask(typeof(Subtype))]
		public Subtype SandbagBunker;
		[BitMask(typeof(Subtype))]
		public Subtype ExtraShield;
		[BitMask(typeof(Subtype))]
		public Subtype CamouflageOnVehicle;
		[BitMask(typeof(Subtype))]
		public Subtype FirstAid;
		[BitMask(typeof(Subtype))]
		public Subtype RepairKit;
		[BitMask(typeof(Subtype))]
		public Subtype Hook;
		[BitMask(typeof(Subtype))]
		public Subtype AAvsGroundAttack;
		[BitMask(typeof(Subtype))]
		public Subtype AssaultGun;
		[BitMask(typeof(Subtype))]
		public Subtype Hiding;
		[BitMask(typeof(Subtype))]
		public Subtype Periscope;
		[BitMask(typeof(Subtype))]
		public Subtype RAM;
		[BitMask(typeof(Subtype))]
		public Subtype Repair;
		[BitMask(typeof(Subtype))]
		public Subtype CallEliteSquad;
		[BitMask(typeof(Subtype))]
		public Subtype UseHatch;
		[BitMask(typeof(Subtype))]
		public Subtype TravelOnVehicles;
		[BitMask(typeof(Subtype))]
		public Subtype ExtendedCamouflage;
		[BitMask(typeof(Subtype))]
		public Subtype Binoculars;
		[BitMask(typeof(Subtype))]
		public Subtype ToughGuy;
		[BitMask(typeof(Subtype))]
		public Subtype ExplosiveEquipmentsUpgrade;
		[BitMask(typeof(Subtype))]
		public Subtype PrecisionAttack;
		[BitMask(typeof(Subtype))]
		public Subtype Backpack;
		[BitMask(typeof(Subtype))]
		public Subtype SupportGunner;

		[BitMask(typeof(Subtype))]
		public Subtype SeaMine;
		[BitMask(typeof(Subtype))]
		public Subtype ExtraPayload;
		[BitMask(typeof(Subtype))]
		public Subtype BanzaiCharge;
		[BitMask(typeof(Subtype))]
		public Subtype ExplosiveUpgrade;
		[BitMask(typeof(Subtype))]
		public Subtype InfantryCamofluage;
		[BitMask(typeof(Subtype))]
		public Subtype SatchelCharge;
		[BitMask(typeof(Subtype))]
		public Subtype AdvancedCombustion;
		[BitMask(typeof(Subtype))]
		public Subtype WarVeterans;
		[BitMask(typeof(Subtype))]
		public Subtype RepairPacific;
		[BitMask(typeof(Subtype))]
		public Subtype PerpetumMobile2;
		[BitMask(typeof(Subtype))]
		public Subtype ExtraShield2;
		[BitMask(typeof(Subtype))]
		public Subtype BattlefieldPillager;
		[BitMask(typeof(Subtype))]
		public Subtype FirePower2;
		[BitMask(typeof(Subtype))]
		public Subtype EmergencySupplies;

		[BitMask(typeof(Subtype))]
		public Subtype FragGrenades;
		[BitMask(typeof(Subtype))]
		public Subtype AmbushTactics;
		[BitMask(typeof(Subtype))]
		public Subtype FieldMedic;
		[BitMask(typeof(Subtype))]
		public Subtype FieldHospital;
		[BitMask(typeof(Subtype))]
		public Subtype Reinforce;
		[BitMask(typeof(Subtype))]
		public Subtype Mine2;
		[BitMask(typeof(Subtype))]
		public Subtype ExplosiveEquipmentsUpgrade2;

	}

	[Serializable]
	public class SkillsDescription
	{
		#region Skills Description
		// NOTE: This has to have the same name of the enumeration SkillTypes exactly

		public string Empty = "Empty_Desc";
		/// <summary>
		/// Each value is the field name followed by "_Desc", so Survive maps to "Survive_Desc". A
		/// new skill field should keep that pattern and also gain a matching field in
		/// DefaultSkills.
		/// </summary>
		public string Survive = "Survive_Desc";
		public string FireExtinguiser = "FireExtinguiser_Desc";
		public string PerpetumMobile = "PerpetumMobile_Desc";
		public string InfantryTraining = "InfantryTraining_Desc";
		public string ExtraMagazine = "ExtraMagazine_Desc";
		public string Resistance = "Resistance_Desc";
		public string ArmyTelemeter = "ArmyTelemeter_Desc";
		public string FastLoading = "FastLoading_Desc";
		public string Firepower = "Firepower_Desc";
		public string APCRAmmo = "APCRAmmo_Desc";
		public string ImprovedHEAmmo = "ImprovedHEAmmo_Desc";
		public string ATEquipments = "ATEquipments_Desc";
		public string MilitaryShovel = "MilitaryShovel_Desc";
		public string HandGrenade = "HandGrenade_Desc";
		public string Mine = "Mine_Desc";
		public string TNT = "TNT_Desc";
		public string SmokeGrenadeTank = "SmokeGrenadeTank_Desc";
		public string SmokeGrenadeSoldier = "SmokeGrenadeSoldier_Desc";
		public string HandheldWeaponTraining = "HandheldWeaponTraining_Desc";
		public string Sprint = "Sprint_Desc";
		public string HighQualityFuel = "HighQualityFuel_Desc";
		public string SandbagCover = "SandbagCover_Desc";
		public string SandbagBunker = "SandbagBunker_Desc";
		public string ExtraShield = "ExtraShield_Desc";
		public string CamouflageOnVehicle = "CamouflageOnVehicle_Desc";
		public string FirstAid = "FirstAid_Desc";
		public string RepairKit = "RepairKit_Desc";
		public string Hook = "Hook_Desc";
		public string AAvsGroundAttack = "AAvsGroundAttack_Desc";
		public string AssaultGun = "AssaultGun_Desc";
		public string Hiding = "Hiding_Desc";
		public string Periscope = "Periscope_Desc";
		public string RAM = "RAM_Desc";
		public string Repair = "Repair_Desc";
		public string CallEliteSquad = "CallEliteSquad_Desc";
		public string UseHatch = "UseHatch_Desc";
		public string TravelOnVehicles = "TravelOnVehicles_Desc";
		public string ExtendedCamouflage = "ExtendedCamouflage_Desc";
		public string Binoculars = "Binoculars_Desc";
		public string ToughGuy = "ToughGuy_Desc";
		public string ExplosiveEquipmentsUpgrade = "ExplosiveEquipmentsUpgrade_Desc";
		public string PrecisionAttack = "PrecisionAttack_Desc";
		public string Backpack = "Backpack_Desc";
		public string SupportGunner = "SupportGunner_Desc";

		public string SeaMine = "SeaMine_Desc";
		public string ExtraPayload = "ExtraPayload_Desc";
		public string BanzaiCharge = "BanzaiCharge_Desc";
		public string ExplosiveUpgrade = "ExplosiveUpgrade_Desc";
		public string InfantryCamofluage = "InfantryCamofluage_Desc";
		public string SatchelCharge = "SatchelCharge_Desc";
		public string AdvancedCombustion = "AdvancedCombustion_Desc";
		public string WarVeterans = "WarVeterans_Desc";
		public string RepairPacific = "RepairPacific_Desc";
		public string PerpetumMobile2 = "PerpetumMobile2_Desc";
		public string ExtraShield2 = "ExtraShield2_Desc";
		public string BattlefieldPillager = "BattlefieldPillager_Desc";
		public string FirePower2 = "FirePower2_Desc";
		public string EmergencySupplies = "EmergencySupplies_Desc";

		public string FragGrenades = "FragGrenades_Desc";
		public string AmbushTactics = "AmbushTactics_Desc";
		public string FieldMedic = "FieldMedic_Desc";
		public string FieldHospital = "FieldHospital_Desc";
		public string Reinforce = "Reinforce_Desc";
		public string Mine2 = "Mine2_Desc";
		public string ExplosiveEquipmentsUpgrade2 = "ExplosiveEquipmentsUpgrade2_Desc";
		#endregion
	}

	#endregion

	/// <summary>
	/// Store all skills costs.
	/// </summary>
	[Tooltip("Costs of the skills of different tiers")]
	public SkillCostTable skillCosts;

	/// <summary>
	/// The addon cost tables have the same six-tier shape as skillCosts. Among these fields only
	/// addons 1, 3 and 4 get a table.
	/// </summary>
	[Tooltip("Addon1: Costs of the skills of different tiers")]
	public SkillCostTable addon1SkillCosts;

    [Tooltip("Addon3: Costs of the skills of different tiers")]
    public SkillCostTable addon3SkillCosts;

	[Tooltip("Addon4: Costs of the skills of different tiers")]
	public SkillCostTable addon4SkillCosts;

	[Tooltip("Repair Skill Params")]
	public Repair repairSkill;

	[Tooltip("Skill Params")]
	public SkillParams skillParams;

	[Tooltip("Addon2 Skill Params")]
	public Addon2SkillParams addon2SkillParams;

	[Tooltip("Addon4 Skill Params")]
	public Addon4SkillParams addon4SkillParams;

	/// <summary>
	/// These counts are per unit: the tooltip names the kind of unit that receives them, such as
	/// infantry, SMG/Rifle units or AP and HE vehicles.
	/// </summary>
	[Tooltip("Number of grenades received from HandGrenade skill (per infantry units)")]
	public int grenadeEquipCount;

	[Tooltip("Number of panzerfausts received from ATEquip skill (per SMG/Rifle units)")]
	public int panzerfaustEquipCount;

	[Tooltip("Number of APCR ammo received from APCRAmmo skill (per AP vehicles)")]
	public int apcrCount;

	[Tooltip("Number of Improved HE ammo received from ImprovedHEAmmo skill (per HE vehicles)")]
	public int improvedHECount;

	[Tooltip("Number of FirePower2 ammo received from FirePower2 skill (per HE vehicles)")]
	public int improvedFirePower2Count;

	[Tooltip("Number of smoke grenade received from SmokeGrenadeSoldier/SmokeGrenadeTank skill (per SMG/Rifle units)")]
	public int smokeEquipCount;

	[Tooltip("Number of mine received from Mine skill (per infantry units)")]
	public int mineEquipCount;

	// cool down time bewteen support calls

	public float airSupportCooldownTime;
	public float equipmentUsageEasyPlayerDelay;
	public float equipmentUsageNormalPlayerDelay;

	// all skill trees per campaigns too
	#region Skill Trees

	#region Free

	public SkillTree germanInfantrySkillTree;
	public SkillTree germanTankSkillTree;
	public SkillTree germanSupportSkillTree;

	public SkillTree alliedInfantrySkillTree;
	public SkillTree alliedTankSkillTree;
	public SkillTree alliedSupportSkillTree;

	public SkillTree russianInfantrySkillTree;
	public SkillTree russianTankSkillTree;
	public SkillTree russianSupportSkillTree;

	#endregion

	#region DLC1

	/// <summary>
	/// GetSkillTree returns these trees for the DunkirkGerman and DunkirkAllied campaigns.
	/// </summary>
	public SkillTree addon1GermanInfantrySkillTree;
	public SkillTree addon1GermanTankSkillTree;
	public SkillTree addon1GermanSupportSkillTree;

	public SkillTree addon1AlliedInfantrySkillTree;
	public SkillTree addon1AlliedTankSkillTree;
	public SkillTree addon1AlliedSupportSkillTree;
	#endregion

	#region DLC2
	/// <summary>
	/// The Pacific trees are named Navy, Army and Support. GetSkillTree maps Infantry generals to
	/// the Navy tree and Tank generals to the Army tree.
	/// </summary>
	public SkillTree addon2JapanNavySkillTree;
	public SkillTree addon2JapanArmySkillTree;
	public SkillTree addon2JapanSupportSkillTree;

	public SkillTree addon2USNavySkillTree;
	public SkillTree addon2USArmySkillTree;
	public SkillTree addon2USSupportSkillTree;
	#endregion

	#region DLC3

    /// <summary>
    /// Returned for FinlandFinn. The addon3Russian trees below are returned for FinlandSoviet.
    /// </summary>
    public SkillTree addon3FinnInfantrySkillTree;
    public SkillTree addon3FinnTankSkillTree;
    public SkillTree addon3FinnSupportSupportSkillTree;

	public SkillTree addon3RussianInfantrySkillTree;
	public SkillTree addon3RussianTankSkillTree;
	public SkillTree addon3RussianSupportSupportSkillTree;

    #endregion

    #region DLC4
    /// <summary>
    /// Returned for AfricaAxis, and the addon4Allied trees below for AfricaAllied.
    /// </summary>
    public SkillTree addon4AxisInfantrySkillTree;
	public SkillTree addon4AxisTankSkillTree;
	public SkillTree addon4AxisSupportSupportSkillTree;

	public SkillTree addon4AlliedInfantrySkillTree;
	public SkillTree addon4AlliedTankSkillTree;
	public SkillTree addon4AlliedSupportSupportSkillTree;

	#endregion

	#region Bonus Mission

	/// <summary>
	/// GetSkillTree never returns these; they are reached only through GetBonusMissionSkillTree.
	/// </summary>
	public SkillTree b01SkillTree;
	public SkillTree b02SkillTree;
	public SkillTree b03SkillTree;
	#endregion

	#endregion

	/// <summary>
	/// Stores all default SkillTypes of the skin pool on the selection
	/// tab screen when a unit is not yet unlocked.
	/// </summary>
	public DefaultSkills defaultSkills;

	/// <summary>
	/// Each skill has a description to be used on
	/// "The skill system" module of skirmish mode
	/// </summary>
	public SkillsDescription skillsDescription;

	/// <summary>
	/// Gets the skill tree by campaign and general. There is no
	/// skill tree for Raider General on this game.
	/// </summary>
	/// <returns>The skill tree by campaign and general.</returns>
	/// <param name="campaign">Campaign.</param>
	/// <param name="general">General.</param>
	public SkillTree GetSkillTree(Campaign campaign, GeneralType general)
	{
		// The outer switch picks the campaign and the inner switch picks the general. Example:
		// Campaign.Soviet with GeneralType.Support returns russianSupportSkillTree.
		switch (campaign)
		{
			case Campaign.German:
				switch (general)
				{
					case GeneralType.Infantry:
						return germanInfantrySkillTree;
					case GeneralType.Tank:
						return germanTankSkillTree;
					case GeneralType.Support:
						return germanSupportSkillTree;
				}
				// Each inner switch has no default, so a general other than Infantry, Tank or
				// Support reaches this break. It then falls through to the error log below and
				// null is returned.
				break;

			case Campaign.Allied:
				switch (general)
				{
					case GeneralType.Infantry:
						return alliedInfantrySkillTree;
					case GeneralType.Tank:
						return alliedTankSkillTree;
					case GeneralType.Support:
						return alliedSupportSkillTree;
				}
				break;

			// The Soviet campaign reads the fields prefixed "russian"; the field names and the
			// enum names differ here on purpose of mapping only.
			case Campaign.Soviet:
				switch (general)
				{
					case GeneralType.Infantry:
						return russianInfantrySkillTree;
					case GeneralType.Tank:
						return russianTankSkillTree;
					case GeneralType.Support:
						return russianSupportSkillTree;
				}
				break;

			case Campaign.DunkirkGerman:
				switch (general)
				{
					case GeneralType.Infantry:
						return addon1GermanInfantrySkillTree;
					case GeneralType.Tank:
						return addon1GermanTankSkillTree;
					case GeneralType.Support:
						return addon1GermanSupportSkillTree;
				}
				break;

			case Campaign.DunkirkAllied:
				switch (general)
				{
					case GeneralType.Infantry:
						return addon1AlliedInfantrySkillTree;
					case GeneralType.Tank:
						return addon1AlliedTankSkillTree;
					case GeneralType.Support:
						return addon1AlliedSupportSkillTree;
				}
				break;

			// Example: PacificJapan with GeneralType.Tank returns addon2JapanArmySkillTree.
			case Campaign.PacificJapan:
				switch (general)
				{
					case GeneralType.Infantry:
						return addon2JapanNavySkillTree;
					case GeneralType.Tank:
						return addon2JapanArmySkillTree;
					case GeneralType.Support:
						return addon2JapanSupportSkillTree;
				}
				break;

			case Campaign.PacificUs:
				switch (general)
				{
					case GeneralType.Infantry:
						return addon2USNavySkillTree;
					case GeneralType.Tank:
						return addon2USArmySkillTree;
					case GeneralType.Support:
						return addon2USSupportSkillTree;
				}
				break;

			case Campaign.FinlandFinn:
				switch (general)
				{
					case GeneralType.Infantry:
						return addon3FinnInfantrySkillTree;
					case GeneralType.Tank:
						return addon3FinnTankSkillTree;
					case GeneralType.Support:
						return addon3FinnSupportSupportSkillTree;
				}
				break;

            case Campaign.FinlandSoviet:
                switch (general)
                {
                    case GeneralType.Infantry:
                        return addon3RussianInfantrySkillTree;
                    case GeneralType.Tank:
                        return addon3RussianTankSkillTree;
                    case GeneralType.Support:
                        return addon3RussianSupportSupportSkillTree;
                }
                break;

			case Campaign.AfricaAxis:
                switch (general)
                {
                    case GeneralType.Infantry:
                        return addon4AxisInfantrySkillTree;
                    case GeneralType.Tank:
                        return addon4AxisTankSkillTree;
                    case GeneralType.Support:
                        return addon4AxisSupportSupportSkillTree;
                }
                break;

			case Campaign.AfricaAllied:
                switch (general)
                {
                    case GeneralType.Infantry:
                        return addon4AlliedInfantrySkillTree;
                    case GeneralType.Tank:
                        return addon4AlliedTankSkillTree;
                    case GeneralType.Support:
                        return addon4AlliedSupportSupportSkillTree;
                }
                break;
		}

		// Reached for any campaign missing from the outer switch and for any unmatched general.
		// Debug.LogError only logs and does not throw, so callers must handle the null that
		// follows.
		Debug.LogError("Could not find SkillTree for Campaign: " + campaign + ", General: " + general);
		return null;
	}

	/// <summary>
	/// Maps the three bonus missions to the b01 to b03 trees. Any other mission logs an error and
	/// returns null.
	/// </summary>
	public SkillTree GetBonusMissionSkillTree(Missions mission)
	{
		// Example: Missions.B03_DesertRaid returns b03SkillTree.
		switch (mission) {
		case Missions.B01_Falais:
			return b01SkillTree;
		case Missions.B02_BEL:
			return b02SkillTree;
		case Missions.B03_DesertRaid:
			return b03SkillTree;
		}

		// As in GetSkillTree, this logs without throwing, so callers receive null and must check
		// it.
		Debug.LogError("Could not find SkillTree for Bonus mission: " + mission);
		return null;
	}

	/// <summary>
	/// Nothing is cached here: each read looks the profile up again and returns the
	/// skillSystemPrototype it holds.
	/// </summary>
	public static SkillSystemPrototype instance
	{
		get
		{
			// Because FindObjectOfType is used below with the same type, PlayerProfile is a
			// UnityEngine.Object. The ! test therefore uses Unity's check, which counts a
			// destroyed object as missing as well as null.
			var profile = MetaGameSingleton<PlayerProfile>.instance;

			// The fallback searches the loaded scene objects, which costs more than the singleton
			// read. It runs only when the singleton gives no live profile.
			if (!profile) profile = FindObjectOfType<PlayerProfile>();

			// If FindObjectOfType also finds no profile it returns null, and this access then
			// throws a NullReferenceException.
			return profile.skillSystemPrototype;
		}
	}
}
