/*
 * Runs a scripted mission. OnStart sets up teams, nations, air and naval artillery support,
 * fetches named units, groups and locations from the map, hides reserve groups, and starts three
 * evacuation lanes; each lane has a soldier column walking to a dock and a boat sailing in.
 * OnServerUpdate turns every 20 server updates into one timer step, and each step drives the
 * opening camera, timed bomber raids on the ship, and the spawning, boarding and departure in each
 * lane. The intro is stepped through startState: OnChatterEnded advances it as each chatter line
 * finishes, while OnUnitDied and OnTimerEnded chain the scripted AA gun's death into two TNT
 * blasts, and EndZoomOut then hands the starting units to Player1.
 */
using System.Linq;
using UnityEngine;
using Kite;
using System;
using KiteExternal;

/// <summary>
/// Members marked internal and HideInInspector are kept out of the inspector but stay reachable
/// from other types in the assembly, such as the objective class created at the end of the intro.
/// </summary>
public class Addon1_AL02 : Mission
{
	public UnitPrototype geSmg;
	public UnitPrototype repairProto;

    public UnitPrototype ammoProto;
    public UnitPrototype boforsProto;
    public UnitPrototype barrageCannonProto;
    public UnitPrototype zeroingCannonProto;

    public UnitPrototype eyeProto;

    public Unit[] navalTurrets;

    [HideInInspector]
    internal ulong serverFrameCount = 0;
	/// <summary>
	/// Number of timer steps since the mission began; every delay, timer and period in this class
	/// is counted in these steps, each worth 20 server updates.
	/// </summary>
	ulong missionTimerSec = 0;
	/// <summary>
	/// Intro stage: 1 after OnStart, 2 when the first chatter plays, and up to 12 once the first
	/// objective has been created.
	/// </summary>
	int startState;
    private UnitGroup startGroup;

    private UnitGroup tntGroup1;  //G_tnt1
    private UnitGroup tntGroup2;  //G_tnt2
    private ServerUnit cutsceneBoforsUnit; //unitToDetonate
    private ServerUnit officerUnit;  //officer
    [HideInInspector]
    internal ServerUnit damagedAmmoTruck; //damagedAmmoTruck
    [HideInInspector]
    internal ServerUnit truck; //truck
    [HideInInspector]
    internal ServerUnit aaGun_1A;  //AAobj1a
    [HideInInspector]
    internal ServerUnit aaGun_1B; //AAobj1b
    [HideInInspector]
    internal ServerUnit aaGun_1C;   //AAobj1c
    [HideInInspector]
    internal ServerUnit crew1;      //crew1
    [HideInInspector]
    internal ServerUnit crew2;		//crew2
    private ServerUnit shipAAmg1St; //"12_7mm_AAA_1st"
    private ServerUnit shipAAmg2Nd; //"12_7mm_AAA_2nd"
    private ServerUnit shipAAgun1St;     //"20mm_AAA_1st"
    private ServerUnit shipAAgun2Nd;     //"20mm_AAA_2nd"

    [HideInInspector]
    internal bool completedObj1A;
    [HideInInspector]
    internal bool completedObj1B;
    [HideInInspector]
    internal bool completedObj1C;
    [HideInInspector]
	internal bool battleFailed;

    /// <summary>
    /// Raids still due against the ship. It is set to 6 after the second TNT blast and one is spent
    /// every 15th timer step.
    /// </summary>
    int destroyerHarrassingStukas = 0;
    /// <summary>
    /// 0 means idle. It is set to 1 on reaching stage 7 and then counts up each step, so the
    /// scripted AA gun can be forced dead if it is still alive.
    /// </summary>
    int failsafeCutsceneAAtimer = 0;

    //1st convoy
    const int AeSldTypeN = 10;
    const int AeBoatTypeN = 12;
    [NonSerialized]
    public UnitPrototype[] aeSoldierProto = new UnitPrototype[AeSldTypeN];
    [NonSerialized]
    public UnitPrototype[] aeBoatProto = new UnitPrototype[AeBoatTypeN];

    [HideInInspector]
    internal float oneBarrageCannonAmmo;
    [HideInInspector]
    internal float oneZeroCannonAmmo;

    //1st active convoy
    const float AeBoatConvoyDistance = 30.0f;       //boat CVY distance
    const float AeSldConvoyDistance = 2.0f;       //sld CVY distance
    /// <summary>
    /// Cap on counted soldiers in lane 1. Spawning stops at 15 and resumes as soon as a death or a
    /// boarding lowers the count.
    /// </summary>
    const int Ae1MaxSldN = 15;
    const int Ae1MaxBoatN = 1;
    /// <summary>
    /// Delays are in timer steps. With 3, a soldier appears every 4th step, because the timer
    /// counts 3→2→1→0 and the step that finds 0 spawns and re-arms it.
    /// </summary>
    const int Ae1SldCreateDelay = 3;
    const int Ae1BoatCreateDelay = 40;

    /// <summary>
    /// Raised on each spawn, lowered on each boarding and each death inside the lane's group; it is
    /// compared against the cap.
    /// </summary>
    int ae1ActualSldN = 0;
    int ae1ActualBoatN = 0;
    /// <summary>
    /// -1 until OnStart arms it. A negative timer neither counts down nor spawns.
    /// </summary>
    int ae1SldCreateTimer = -1;
    int ae1BoatCreateTimer = -1;
    string ae1SldPathName;
    string ae1BoatInPathName;
    string ae1BoatOutPathName;

    UnitGroup ae1SldGroup;  //parent
    UnitGroup ae1BoatGroup;
    UnitGroup ae1BoatOutGroup;

    Location ae1SldSpawnLoc;
    Location ae1DockLoc;
    Location ae1BoatSpawnLoc;

    /// <summary>
    /// True from the moment lane 1's boat reaches its path end (LeadArrivedBoat1) until it leaves
    /// full or dies.
    /// </summary>
    bool ae1BoatEvacuating;
	/// <summary>
	/// The boat currently taking soldiers on board in lane 1.
	/// </summary>
	ServerUnit ae1BoatToSendOut;

    //2nd active convoy
    const int Ae2MaxSldN = 13;
    const int Ae2MaxBoatN = 1;
    const int Ae2SldCreateDelay = 3;
    const int Ae2BoatCreateDelay = 50;

    int ae2ActualSldN = 0;
    int ae2ActualBoatN = 0;
    int ae2SldCreateTimer = -1;
    int ae2BoatCreateTimer = -1;
    string ae2SldPathName;
    string ae2BoatInPathName;
    string ae2BoatOutPathName;

    UnitGroup ae2SldGroup;  //parent
    UnitGroup ae2BoatGroup;
    UnitGroup ae2BoatOutGroup;

    Location ae2SldSpawnLoc;
    Location ae2DockLoc;
    Location ae2BoatSpawnLoc;

    bool ae2BoatEvacuating;
	ServerUnit ae2BoatToSendOut;

	//3rd active convoy
	const int Ae3MaxSldN = 12;
	const int Ae3MaxBoatN = 1;
	const int Ae3SldCreateDelay = 3;
	const int Ae3BoatCreateDelay = 50;

	int ae3ActualSldN = 0;
	int ae3ActualBoatN = 0;
	int ae3SldCreateTimer = -1;
	int ae3BoatCreateTimer = -1;
	string ae3SldPathName;
	string ae3BoatInPathName;
	string ae3BoatOutPathName;

	UnitGroup ae3SldGroup;  //parent
	UnitGroup ae3BoatGroup;
	UnitGroup ae3BoatOutGroup;

	Location ae3SldSpawnLoc;
	Location ae3DockLoc;
	Location ae3BoatSpawnLoc;

	bool ae3BoatEvacuating;
	ServerUnit ae3BoatToSendOut;

	//cameras
	ulong cameraStartSec;
    Location camOfficerLoc;
    Location camAAgunLoc;
    Location camPlayerLoc;
    /// <summary>
    /// The first soldier spawned for lane 2; the camera follows it once the officer shot ends.
    /// </summary>
    ServerUnit soldierCamFollowUnit;
    /// <summary>
    /// Stage 8 needs both flags: the scripted AA gun dead and the stage 7 chatter finished, in
    /// either order.
    /// </summary>
    bool cutsceneBoforsDied;
    bool chat7Ended;



    //Constructor
    public Addon1_AL02()
    {
		// Resets counters, timers and references to their pre-start values; OnStart fills the real
		// references in.
		this.serverFrameCount = (ulong)0;
		this.missionTimerSec = (ulong)0;
		this.startGroup = null;
		this.tntGroup1 = null;


		this.cutsceneBoforsUnit = null;

		this.officerUnit = null;

		this.damagedAmmoTruck = null;  //damagedAmmoTruck

		this.aaGun_1A = null;  //AAobj1a

		this.aaGun_1B = null; //AAobj1b

		this.crew1 = null;      //crew1

		this.crew2 = null;      //crew2

		this.shipAAmg1St = null;

		this.shipAAmg2Nd = null;

		this.shipAAgun1St = null;

		this.shipAAgun2Nd = null;

		this.completedObj1A = false;

		this.completedObj1B = false;

		this.completedObj1C = false;

		this.battleFailed = false;

		this.destroyerHarrassingStukas = 0;

		this.failsafeCutsceneAAtimer = 0;

		this.ae1ActualSldN = 0;

		this.ae1ActualBoatN = 0;

		this.ae1SldCreateTimer = -1;

		this.ae1BoatCreateTimer = -1;

		this.ae1SldPathName = null;

		this.ae1BoatInPathName = null;

		this.ae1BoatOutPathName = null;

		this.ae1SldGroup = null;

		this.ae1BoatGroup = null;

		this.ae1BoatOutGroup = null;

		this.ae1SldSpawnLoc = null;

		this.ae1DockLoc = null;

		this.ae1BoatSpawnLoc = null;

		this.ae1BoatEvacuating = false;

		this.ae1BoatToSendOut = null;

		this.ae2ActualSldN = 0;

		this.ae2ActualBoatN = 0;

		this.ae2SldCreateTimer = -1;

		this.ae2BoatCreateTimer = -1;

		this.ae2SldPathName = null;

		this.ae2BoatInPathName = null;

		this.ae2BoatOutPathName = null;

		this.ae2SldGroup = null;

		this.ae2BoatGroup = null;

		this.ae2BoatOutGroup = null;

		this.ae2SldSpawnLoc = null;

		this.ae2DockLoc = null;

		this.ae2BoatSpawnLoc = null;

		this.ae2BoatEvacuating = false;

		this.ae2BoatToSendOut = null;

		this.ae3ActualSldN = 0;

		this.ae3ActualBoatN = 0;

		this.ae3SldCreateTimer = -1;

		this.ae3BoatCreateTimer = -1;

		this.ae3SldPathName = null;

		this.ae3BoatInPathName = null;

		this.ae3BoatOutPathName = null;

		this.ae3SldGroup = null;

		this.ae3BoatGroup = null;

		this.ae3BoatOutGroup = null;

		this.ae3SldSpawnLoc = null;

		this.ae3DockLoc = null;

		this.ae3BoatSpawnLoc = null;

		this.ae3BoatEvacuating = false;

		this.ae3BoatToSendOut = null;

		this.cameraStartSec = 0;

		this.soldierCamFollowUnit = null;

		this.cutsceneBoforsDied = false;

		this.oneBarrageCannonAmmo = 0.0f;

		this.oneZeroCannonAmmo = 0.0f;
	}


    /// <summary>
    /// Called when the mission starts
    /// </summary>
    internal override void OnStart()
    {
        year = 1940;
        month = 5;
        secondStarThreshold = 5000;
        thirdStarThreshold = 10 * 1000; // 10,000 score for achieving three stars

        // Defeat stays off for the whole intro, because EndZoomOut turns it on only after the
        // units pass to Player1.
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;

		// E.g. with a title delay of 3, the camera moves at step 5, and stage 2 with the first
		// chatter comes at step 11.
		cameraStartSec = MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 2;

		startState = 1;

		// Players 1, 3 and 4 are British on Team1; players 2, 5 and 6 are German on Team2. Player4
		// owns the evacuation lanes, Player3 holds the starting units during the intro, and
		// Players 2, 5 and 6 fly the bomber strikes.
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);  //Player
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);  //friendly to Player
		SetPlayerTeam(PlayerId.Player4, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player5, TeamId.Team2);  //stukas
        SetPlayerTeam(PlayerId.Player6, TeamId.Team2);

        SetPlayerNation(PlayerId.Player1, Nation.Allied);
        SetPlayerNation(PlayerId.Player2, Nation.German);
        SetPlayerNation(PlayerId.Player3, Nation.Allied);
        SetPlayerNation(PlayerId.Player4, Nation.Allied);
        SetPlayerNation(PlayerId.Player5, Nation.German);
        SetPlayerNation(PlayerId.Player6, Nation.German);

        SetPlayerCountry(PlayerId.Player1, Country.GreatBritain);
        SetPlayerCountry(PlayerId.Player2, Country.Germany);
        SetPlayerCountry(PlayerId.Player3, Country.GreatBritain);
        SetPlayerCountry(PlayerId.Player4, Country.GreatBritain);
        SetPlayerCountry(PlayerId.Player5, Country.Germany);
        SetPlayerCountry(PlayerId.Player6, Country.Germany);

        SetAirSupport(PlayerId.Player2, AircraftType.TacBomber, 30, 30);
        SetAirSupport(PlayerId.Player5, AircraftType.TacBomber, 30, 30);
        SetAirSupport(PlayerId.Player6, AircraftType.TacBomber, 30, 30);

        // Player1 gets artillery fired from navalTurrets; the lane 1 boat delay, 40, is what is
        // passed as the second argument.
        ConfigureArtillerySupport(
                                    PlayerId.Player1, Ae1BoatCreateDelay, 2, navalTurrets);


        startGroup = GetUnitGroup("G_starting");

        cutsceneBoforsUnit = GetUnitByName("unitToDetonate");
        officerUnit = GetUnitByName("officer");
        damagedAmmoTruck = GetUnitByName("damagedAmmoTruck");
        aaGun_1A = GetUnitByName("AAobj1a");
        aaGun_1B = GetUnitByName("AAobj1b");
        aaGun_1C = GetUnitByName("AAobj1c");

        // Resources are held as a fraction of the prototype's capacity. E.g. with 24 HE shells in
        // the prototype, 1/24 × 6 = 0.25, which leaves the gun six shells.
        aaGun_1A.state.resources.ammoHE = (1.0f / boforsProto.ammoHE) * 6f;     //6shells

        oneBarrageCannonAmmo = (1.0f / barrageCannonProto.ammoHE);
		oneZeroCannonAmmo = (1.0f / zeroingCannonProto.ammoHE);

		// The ship's AA guns, refilled on every raid in OnServerUpdate.
		shipAAmg1St = GetUnitByName("12_7mm_AAA_1st");
        shipAAmg2Nd = GetUnitByName("12_7mm_AAA_2nd");
        shipAAgun1St = GetUnitByName("20mm_AAA_1st");
        shipAAgun2Nd = GetUnitByName("20mm_AAA_2nd");

        tntGroup1 = GetUnitGroup("G_tnt1");
        tntGroup2 = GetUnitGroup("G_tnt2");

        // The TNT stays hidden until OnTimerEnded reveals and detonates it.
        ShowUnitGroup(tntGroup1, false);
        ShowUnitGroup(tntGroup2, false);

        // On the first challenge, Player2's grouped units whose prototype allows it become elite.
        if (GetCurrentChallenge() == ChallengeType.First)
        {
            foreach (ServerUnit ownedUnit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
            {
                if (ownedUnit.state.player == PlayerId.Player2)
                {
                    if (ownedUnit.unitGroup && ownedUnit.prototype.canBeElite)
                    {
                        ownedUnit.state.elite = true;
                    }

                    // For Player2 units where HasOwner is false, every crew member of the geSmg
                    // prototype has its grenade count set to 2.
                    if (!ownedUnit.HasOwner())
                    {
						for (int i = 0, count = ownedUnit.crewManager.units.Count; i < count;i++)
						{
						if (ownedUnit.crewManager.units[i].prototype == geSmg)
                            {
                                ownedUnit.crewManager.units[i].state.resources.grenade = 2;
                            }
                        }
                    }
                }
            }
        }


        //side tweaks -start-----------------

        ShowUnitGroup("G_GE_barage", false);

        // Reserve German groups start hidden.
        ShowUnitGroup("G_geL1-1", false);
        ShowUnitGroup("G_geR1-1", false);

        ShowUnitGroup("G_geL2-1", false);
        ShowUnitGroup("G_geR2-1", false);
        ShowUnitGroup("G_geL3-1", false);
        ShowUnitGroup("G_geR3-1", false);

        ShowUnitGroup("G_geL4-1", false);
        ShowUnitGroup("G_geR4-1", false);


        ShowUnitGroup("G_GEmiddle1_1", false);
        ShowUnitGroup("G_GEmiddle1_2", false);
        ShowUnitGroup("G_GEmiddle1_3", false);
        ShowUnitGroup("G_GEmiddle1_4", false);
        ShowUnitGroup("G_GEmiddle1_5", false);
        ShowUnitGroup("G_GEmiddle1_6", false);
        ShowUnitGroup("G_GEmiddle2_1", false);
        ShowUnitGroup("G_GEmiddle2_2", false);
        ShowUnitGroup("G_GEmiddle2_3", false);
        ShowUnitGroup("G_GEmiddle2_4", false);
        ShowUnitGroup("G_GEmiddle2_5", false);
        ShowUnitGroup("G_GEmiddle2_6", false);
        ShowUnitGroup("G_GEmiddle3_1", false);
        ShowUnitGroup("G_GEmiddle3_2", false);
        ShowUnitGroup("G_GEmiddle3_3", false);
        ShowUnitGroup("G_GEmiddle3_4", false);
        ShowUnitGroup("G_GEmiddle3_5", false);
        ShowUnitGroup("G_GEmiddle3_6", false);
        ShowUnitGroup("G_GEmiddle4_1", false);
        ShowUnitGroup("G_GEmiddle4_2", false);
        ShowUnitGroup("G_GEmiddle4_3", false);
        ShowUnitGroup("G_GEmiddle4_4", false);
        ShowUnitGroup("G_GEmiddle4_5", false);
        ShowUnitGroup("G_GEmiddle4_6", false);
        //side tweaks -end-------------------



        ae1SldGroup = GetUnitGroup("G_AEsldConvoy1");
		// Lane 1 lookups: soldier column, incoming boat group, departing boat group, spawn and
		// dock locations, and the path names used for walking and sailing.
		ae1BoatGroup = GetUnitGroup("G_AEboatConvoy1");     //CVY
        ae1BoatOutGroup = GetUnitGroup("G_AEboatOut1");
        ae1SldSpawnLoc = GetLocation("L_AEsldSpawn1");
        ae1BoatSpawnLoc = GetLocation("L_AEboatSpawn1");
        ae1DockLoc = GetLocation("L_AEdock1");
		ae1SldPathName = "P_AEsoldierEvac1";
		ae1BoatInPathName = "P_AEboatIn1";       //CVY
        ae1BoatOutPathName = "P_AEboatOut1";

		// The first soldier is spawned and counted at once, then the column is started on the
		// evacuation path with KeepArrived. Soldiers spawned later are only put into the group.
		int rndTypeN1st = Kite.ServerRandom.Range(0, Addon1_AL02.AeSldTypeN);
		CreateUnit(aeSoldierProto[rndTypeN1st], ae1SldSpawnLoc.locationName, PlayerId.Player4, ae1SldGroup.name, CreateUnitFlags.None);
		ae1ActualSldN++;
		StartConvoyOnPath(ae1SldGroup.name, ae1SldPathName, AeSldConvoyDistance, AeSldConvoyDistance, MoveMode.EdgeWalk, ConvoyOptions.KeepArrived, null);
        ae1SldCreateTimer = Ae1SldCreateDelay;

        // The first boat sails in along the spline. LeadArrivedBoat1 runs when it arrives and
        // switches the lane to loading.
        int rndType = Kite.ServerRandom.Range(0, Addon1_AL02.AeBoatTypeN);
        CreateUnit(aeBoatProto[rndType], ae1BoatSpawnLoc.locationName, PlayerId.Player4, ae1BoatGroup.name, CreateUnitFlags.None);
		StartConvoyOnPath(ae1BoatGroup.name, ae1BoatInPathName, AeBoatConvoyDistance, AeBoatConvoyDistance, MoveMode.EdgeWalk, ConvoyOptions.KeepArrived | ConvoyOptions.FollowSpline, LeadArrivedBoat1);
        ae1ActualBoatN++;
		ae1BoatCreateTimer = Ae1BoatCreateDelay;



        ae2SldGroup = GetUnitGroup("G_AEsldConvoy2");
        ae2BoatGroup = GetUnitGroup("G_AEboatConvoy2");
        ae2BoatOutGroup = GetUnitGroup("G_AEboatOut2");
        ae2SldSpawnLoc = GetLocation("L_AEsldSpawn2");
        ae2BoatSpawnLoc = GetLocation("L_AEboatSpawn2");
        ae2DockLoc = GetLocation("L_AEdock2");
        ae2SldPathName = "P_AEsoldierEvac2";
        ae2BoatInPathName = "P_AEboatIn2";
        ae2BoatOutPathName = "P_AEboatOut2";

		int rndTypeN2nd = Kite.ServerRandom.Range(0, Addon1_AL02.AeSldTypeN);
		// This soldier is kept as the camera target that EndCamOfficer follows.
		soldierCamFollowUnit = CreateUnit(aeSoldierProto[rndTypeN2nd], ae2SldSpawnLoc.locationName, PlayerId.Player4, ae2SldGroup.name, CreateUnitFlags.None);
		ae2ActualSldN++;
        StartConvoyOnPath(ae2SldGroup.name, ae2SldPathName, AeSldConvoyDistance, AeSldConvoyDistance, MoveMode.EdgeWalk, ConvoyOptions.KeepArrived, null);
        // Arming with delay+1 = 4 puts lane 2's spawn steps one step after lane 1's.
        ae2SldCreateTimer = Ae2SldCreateDelay + 1;

		int rndType2 = Kite.ServerRandom.Range(0, Addon1_AL02.AeBoatTypeN);
		CreateUnit(aeBoatProto[rndType2], ae2BoatSpawnLoc.locationName, PlayerId.Player4, ae2BoatGroup.name, CreateUnitFlags.None);
        ae2ActualBoatN++;
        StartConvoyOnPath(ae2BoatGroup.name, ae2BoatInPathName, AeBoatConvoyDistance, AeBoatConvoyDistance, MoveMode.EdgeWalk, ConvoyOptions.KeepArrived | ConvoyOptions.FollowSpline, LeadArrivedBoat2);
        ae2BoatCreateTimer = Ae2BoatCreateDelay;




        ae3SldGroup = GetUnitGroup("G_AEsldConvoy3");
        ae3BoatGroup = GetUnitGroup("G_AEboatConvoy3");
		ae3BoatOutGroup = GetUnitGroup("G_AEboatOut3");
		ae3SldSpawnLoc = GetLocation("L_AEsldSpawn3");
		ae3BoatSpawnLoc = GetLocation("L_AEboatSpawn3");
		ae3DockLoc = GetLocation("L_AEdock3");
		ae3SldPathName = "P_AEsoldierEvac3";
		ae3BoatInPathName = "P_AEboatIn3";
		ae3BoatOutPathName = "P_AEboatOut3";

		int rndTypeN3rd = Kite.ServerRandom.Range(0, Addon1_AL02.AeSldTypeN);
        CreateUnit(aeSoldierProto[rndTypeN3rd], ae3SldSpawnLoc.locationName, PlayerId.Player4, ae3SldGroup.name, CreateUnitFlags.None);
        ae3ActualSldN++;
        StartConvoyOnPath(ae3SldGroup.name, ae3SldPathName, AeSldConvoyDistance, AeSldConvoyDistance, MoveMode.EdgeWalk, ConvoyOptions.KeepArrived, null);
        // Same one-step offset for lane 3.
        ae3SldCreateTimer = Ae3SldCreateDelay + 1;

        int rndType3 = Kite.ServerRandom.Range(0, Addon1_AL02.AeBoatTypeN);
        CreateUnit(aeBoatProto[rndType3], ae3BoatSpawnLoc.locationName, PlayerId.Player4, ae3BoatGroup.name, CreateUnitFlags.None);
		ae3ActualBoatN++;
        StartConvoyOnPath(ae3BoatGroup.name, ae3BoatInPathName, AeBoatConvoyDistance, AeBoatConvoyDistance, MoveMode.EdgeWalk, ConvoyOptions.KeepArrived | ConvoyOptions.FollowSpline, LeadArrivedBoat3);
        ae3BoatCreateTimer = Ae3BoatCreateDelay;



		camOfficerLoc = GetLocation("L_camOfficer");
		camAAgunLoc = GetLocation("L_camAAgun");
		camPlayerLoc = GetLocation("L_camPlayerUnits");

		// Cutscene mode stays on until EndZoomOut ends it.
		EnableCameraCutsceneMode();
	}

    /// <summary>
    /// Called on every server update
    /// </summary>
    protected override void OnServerUpdate()
    {
        // Every 20th update resets the frame count and advances the timer by one step; everything
        // below runs only on those steps.
        serverFrameCount++;

		if (serverFrameCount % 20 == 0)
        {
            serverFrameCount = 0;
            missionTimerSec++;

			if (missionTimerSec == 1)
			{
				// At step 1 the starting group and the core group pass to Player3 and are hidden;
				// the starting group reappears at stage 7.
				SetPlayerForUnitGroup(startGroup.name, PlayerId.Player3);
				ShowUnitGroup(startGroup.name, false);
				SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
				ShowUnitGroup("G_player1_Core", false);
			}

			// AeSldTypeN is 10 here, so the camera start checks below run only while the stage is
			// under 10.
			if (startState < Addon1_AL02.AeSldTypeN)
			{
				if (missionTimerSec == cameraStartSec)
				{
					// An 8-unit move to the officer, then EndCamOfficer.
					cutsceneCamera.MoveToPoint(camOfficerLoc.position, 8f, EndCamOfficer);
				}
				// Six steps after the camera starts, stage 2 begins; from then on OnChatterEnded
				// advances the stages.
				if (missionTimerSec == cameraStartSec + 6)
				{
					startState = 2;
					MissionChatter(Portrait.GB_Sergeant, "a1_al02_off01", 0f, 2f);
				}

			}

			// While raids remain, every 15th step adds one bomber, strikes the ship's area and
			// refills the four ship AA guns to 1. Six raids span 75 steps from the first to the
			// last.
			if (missionTimerSec % 15	== 0 && 0 < destroyerHarrassingStukas)
			{
				destroyerHarrassingStukas--;
				AddAirSupport(PlayerId.Player6, AircraftType.TacBomber, 1, 1);
				CallAirStrike(AircraftType.TacBomber, "L_ivanhoeAirstrike", PlayerId.Player6);
				shipAAmg1St.state.resources.ammoBullet = 1f;
				shipAAmg2Nd.state.resources.ammoBullet = 1f;
				shipAAgun1St.state.resources.ammoHE = 1f;
				shipAAgun2Nd.state.resources.ammoHE = 1f;
			}

			if (startState == 7 && cutsceneBoforsDied && chat7Ended)
			{
				startState = 8;
				MissionChatter(Portrait.GB_Soldier, "a1_al02_sld01", 0f, 2f);
			}

				// At 0 with the lane at its cap, the timer stays 0, so a spawn is tried again on
				// every step until the count drops.
				if (ae1SldCreateTimer > 0)
            {
                ae1SldCreateTimer--;
            }
            else if (ae1SldCreateTimer == 0 && ae1ActualSldN < Ae1MaxSldN)
            {
                ae1SldCreateTimer = Ae1SldCreateDelay;
                int rndType = Kite.ServerRandom.Range(0, Addon1_AL02.AeSldTypeN);
                ServerUnit tempUnit = CreateUnit(aeSoldierProto[rndType], ae1SldSpawnLoc.locationName, PlayerId.Player4);
                SetUnitGroup(tempUnit, ae1SldGroup.name);
				ae1ActualSldN++;
            }


            // A new lane 1 boat appears only after a departure or a death brings the boat count
            // under 1.
            if (ae1BoatCreateTimer > 0)
            {
                ae1BoatCreateTimer--;
            }
            else if (ae1BoatCreateTimer == 0 && ae1ActualBoatN < Ae1MaxBoatN)
            {
                ae1BoatCreateTimer = Ae1BoatCreateDelay;
                int rndType = Kite.ServerRandom.Range(0, Addon1_AL02.AeBoatTypeN);
                ServerUnit tempUnit = CreateUnit(aeBoatProto[rndType], ae1BoatSpawnLoc.locationName, PlayerId.Player4);
                ae1ActualBoatN++;
                SetUnitGroup(tempUnit, ae1BoatGroup.name);
            }

            // Every even step, the first column soldier found inside the dock is checked against
            // the boat's room.
            if (ae1BoatEvacuating && missionTimerSec % 2 == 0)
            {
                ServerUnit loadInUnit = null;
                foreach (ServerUnit sldUnit in ae1SldGroup.units)
                {
                    if (ae1DockLoc.IsInLocation(sldUnit))
                    {
                        // If there is room the soldier boards. If the boat is full it leaves, and
                        // that happens only while some soldier stands at the dock.
                        if (ae1BoatToSendOut.crewManager.CanStoreUnit(false))
                        {
                            loadInUnit = sldUnit;
                            break;
                        }
                        else
                        {
                            ae1BoatEvacuating = false;
                            // The boat moves to the departure group before that group's convoy
                            // starts, so it sails out with it, and OnUnitDied no longer matches it
                            // to lane 1's boat group, whose count is already lowered here.
                            SetUnitGroup(ae1BoatToSendOut, ae1BoatOutGroup.name);    //Set first
                            ae1ActualBoatN--;
                            // WentOutBoat1 removes the boat when it reaches the end of the
                            // departure path.
                            StartConvoyOnPath(ae1BoatOutGroup.name, ae1BoatOutPathName, MoveMode.EdgeWalk, ConvoyOptions.FollowSpline, WentOutBoat1);
                            break;
                        }
                    }
                }
                // At most one soldier boards per scan, so the dock drains by one every two steps.
                if (loadInUnit != null)
                {
                    // Lowering the count after boarding frees a slot under the cap, so the spawn
                    // timer can refill the column.
                    ae1SldGroup.RemoveUnit(loadInUnit);     //Remove first
                    TeleportUnitInUnit(loadInUnit, ae1BoatToSendOut, false);
                    ae1ActualSldN--;
                }
            }


            // Lanes 2 and 3 below repeat lane 1's spawn, boarding and departure logic with their
            // own fields.
            if (ae2SldCreateTimer > 0)
            {
                ae2SldCreateTimer--;
            }
            else if (ae2SldCreateTimer == 0 && ae2ActualSldN < Ae2MaxSldN)
            {
                ae2SldCreateTimer = Ae2SldCreateDelay;
                int rndType = Kite.ServerRandom.Range(0, Addon1_AL02.AeSldTypeN);
                ServerUnit tempUnit = CreateUnit(aeSoldierProto[rndType], ae2SldSpawnLoc.locationName, PlayerId.Player4);
                SetUnitGroup(tempUnit, ae2SldGroup.name);
				ae2ActualSldN++;
            }


            if (ae2BoatCreateTimer > 0)
            {
                ae2BoatCreateTimer--;
            }
            else if (ae2BoatCreateTimer == 0 && ae2ActualBoatN < Ae2MaxBoatN)
            {
                ae2BoatCreateTimer = Ae2BoatCreateDelay;
                int rndType = Kite.ServerRandom.Range(0, Addon1_AL02.AeBoatTypeN);
                ServerUnit tempUnit = CreateUnit(aeBoatProto[rndType], ae2BoatSpawnLoc.locationName, PlayerId.Player4);
                ae2ActualBoatN++;
                SetUnitGroup(tempUnit, ae2BoatGroup.name);
            }

            if (ae2BoatEvacuating && missionTimerSec % 2 == 0)
            {
                ServerUnit loadInUnit = null;
                foreach (ServerUnit sldUnit in ae2SldGroup.units)
                {
                    if (ae2DockLoc.IsInLocation(sldUnit))
                    {
                        if (ae2BoatToSendOut.crewManager.CanStoreUnit(false))
                        {
                            loadInUnit = sldUnit;
                            break;
                        }
                        else
                        {
                            ae2BoatEvacuating = false;
                            SetUnitGroup(ae2BoatToSendOut, ae2BoatOutGroup.name);    //Set first
                            ae2ActualBoatN--;
                            StartConvoyOnPath(ae2BoatOutGroup.name, ae2BoatOutPathName, MoveMode.EdgeWalk, ConvoyOptions.FollowSpline, WentOutBoat2);
                            break;
                        }
                    }
                }
                if (loadInUnit != null)
                {
                    ae2SldGroup.RemoveUnit(loadInUnit);     //Remove first
                    TeleportUnitInUnit(loadInUnit, ae2BoatToSendOut, false);
                    ae2ActualSldN--;
                }
            }


            if (ae3SldCreateTimer > 0)
            {
                ae3SldCreateTimer--;
            }
            else if (ae3SldCreateTimer == 0 && ae3ActualSldN < Ae3MaxSldN)
            {
                ae3SldCreateTimer = Ae3SldCreateDelay;
                int rndType = Kite.ServerRandom.Range(0, Addon1_AL02.AeSldTypeN);
                ServerUnit tempUnit = CreateUnit(aeSoldierProto[rndType], ae3SldSpawnLoc.locationName, PlayerId.Player4);
                SetUnitGroup(tempUnit, ae3SldGroup.name);
                ae3ActualSldN++;
            }


            if (ae3BoatCreateTimer > 0)
            {
                ae3BoatCreateTimer--;
            }
            else if (ae3BoatCreateTimer == 0 && ae3ActualBoatN < Ae3MaxBoatN)
            {
                ae3BoatCreateTimer = Ae3BoatCreateDelay;
                int rndType = Kite.ServerRandom.Range(0, Addon1_AL02.AeBoatTypeN);
                ServerUnit tempUnit = CreateUnit(aeBoatProto[rndType], ae3BoatSpawnLoc.locationName, PlayerId.Player4);
                ae3ActualBoatN++;
                SetUnitGroup(tempUnit, ae3BoatGroup.name);
            }

            if (ae3BoatEvacuating && missionTimerSec % 2 == 0)
            {
                ServerUnit loadInUnit = null;
                foreach (ServerUnit sldUnit in ae3SldGroup.units)
                {
                    if (ae3DockLoc.IsInLocation(sldUnit))
                    {
                        if (ae3BoatToSendOut.crewManager.CanStoreUnit(false))
                        {
                            loadInUnit = sldUnit;
                            break;
                        }
                        else
                        {
                            ae3BoatEvacuating = false;
                            SetUnitGroup(ae3BoatToSendOut, ae3BoatOutGroup.name);    //Set first
                            ae3ActualBoatN--;
                            StartConvoyOnPath(ae3BoatOutGroup.name, ae3BoatOutPathName, MoveMode.EdgeWalk, ConvoyOptions.FollowSpline, WentOutBoat3);
                            break;
                        }
                    }
                }
                if (loadInUnit != null)
                {
                    ae3SldGroup.RemoveUnit(loadInUnit);     //Remove first
                    TeleportUnitInUnit(loadInUnit, ae3BoatToSendOut, false);
                    ae3ActualSldN--;
                }
            }

			// Once armed at stage 7, the counter climbs by one each step.
			if (failsafeCutsceneAAtimer > 0)
			{
				failsafeCutsceneAAtimer++;
			}
			// The gun's hp is set to zero once the counter passes 4, four steps after it was
			// armed, so stage 7 does not wait forever on a gun still alive.
			if (startState == 7 && cutsceneBoforsUnit.IsAlive() && failsafeCutsceneAAtimer > 4)
			{
				Debug.Log("   ------------failsafe hp nullázás. AA hp-ja: " + cutsceneBoforsUnit.state.hp + "\n");
				cutsceneBoforsUnit.state.hp = 0.0f;
			}
		}
    }


	/// <summary>
	/// Callback of the 8-unit camera move: follows lane 2's first soldier and zooms to 0.2 over 4.
	/// </summary>
	void EndCamOfficer()
	{
		cutsceneCamera.FollowUnit(soldierCamFollowUnit, 2f, null);
		cutsceneCamera.ZoomTo(0.2f, 4f);
	}

	/// <summary>
	/// Convoy arrival callback: marks the lane as loading and records the boat, so the next even
	/// step starts boarding.
	/// </summary>
	void LeadArrivedBoat1(ServerUnit unit, UnitCommand cmd)
    {
        ae1BoatEvacuating = true;
        ae1BoatToSendOut = unit;
    }


    void LeadArrivedBoat2(ServerUnit unit, UnitCommand cmd)
    {
        ae2BoatEvacuating = true;
        ae2BoatToSendOut = unit;
    }

	void LeadArrivedBoat3(ServerUnit unit, UnitCommand cmd)
	{
		ae3BoatEvacuating = true;
		ae3BoatToSendOut = unit;
	}


	/// <summary>
	/// Removes the boat at the end of its departure path; its lane count was already lowered when
	/// it left.
	/// </summary>
	void WentOutBoat1(ServerUnit unit, UnitCommand cmd)
    {
        RemoveUnit(unit);
    }


    void WentOutBoat2(ServerUnit unit, UnitCommand cmd)
    {
        RemoveUnit(unit);
    }

	void WentOutBoat3(ServerUnit unit, UnitCommand cmd)
	{
		RemoveUnit(unit);
	}

	/// <summary>
	/// A death inside a lane's soldier group or boat group lowers that lane's count. The scripted
	/// AA gun is checked only when the dead unit has no group.
	/// </summary>
	internal override void OnUnitDied(ServerUnit unit)
    {
        if (unit.unitGroup)
        {
            if (unit.unitGroup == ae1SldGroup)
            {
                ae1ActualSldN--;
            }
            else if (unit.unitGroup == ae2SldGroup)
            {
                ae2ActualSldN--;
            }
            else if (unit.unitGroup == ae3SldGroup)
            {
                ae3ActualSldN--;
            }
            else if (unit.unitGroup == ae1BoatGroup)
            {
                ae1ActualBoatN--;
                // If the loading boat dies, loading stops, so the scan never uses it again; the
                // boat timer can then spawn a new one.
                if (unit == ae1BoatToSendOut)
                {
                    ae1BoatEvacuating = false;
                }
            }
            else if (unit.unitGroup == ae2BoatGroup)
            {
                ae2ActualBoatN--;
                if (unit == ae2BoatToSendOut)
                {
                    ae2BoatEvacuating = false;
                }
            }
            else if (unit.unitGroup == ae3BoatGroup)
            {
                ae3ActualBoatN--;
                if (unit == ae3BoatToSendOut)
                {
                    ae3BoatEvacuating = false;
                }
            }
        }
        else if (unit == cutsceneBoforsUnit)
        {
			// AA gun death: the camera zooms, the officer drops to 0.7 hp and moves away, and the
			// first blast follows after 0.2.
			cutsceneBoforsDied = true;
			cutsceneCamera.ZoomTo(0.4f, 2.5f);
			officerUnit.state.hp = 0.7f;
			MoveToLocation(officerUnit, "L_officer", MoveMode.Normal);
			StartTimer("TNTexplode1", 0.2f);
        }
    }



	/// <summary>
	/// Two-step blast chain; each blast reveals its TNT group and orders every member to detonate.
	/// </summary>
	internal override void OnTimerEnded(string timerString)
	{
		if (timerString == "TNTexplode1")
		{
			ShowUnitGroup(tntGroup1, true);
			for (int i = 0, count = tntGroup1.units.Count; i < count; i++)
			{
				tntGroup1.units[i].ExecuteCommand(new UnitCommand(UnitCommandType.DetonateTNT), true);
			}
			StartTimer("TNTexplode2", 0.2f);
		}
		else if (timerString == "TNTexplode2")
		{
			ShowUnitGroup(tntGroup2, true);
			for (int i = 0, count = tntGroup2.units.Count; i < count; i++)
			{
				tntGroup2.units[i].ExecuteCommand(new UnitCommand(UnitCommandType.DetonateTNT), true);
			}
			// After the second blast the ammo truck is left damaged with broken tracks, and six
			// raids on the ship are queued.
			damagedAmmoTruck.state.hp = 0.5f;
			damagedAmmoTruck.state.trackDamaged = true;
			destroyerHarrassingStukas = 6;
		}
	}


	/// <summary>
	/// Each finished chatter advances one stage. Stage 7 only records that its line ended;
	/// OnServerUpdate moves on to 8 once the AA gun has also died.
	/// </summary>
	internal override void OnChatterEnded()
    {
		if (startState == 2)
		{
			startState = 3;
			CallAirStrike(AircraftType.TacBomber, "L_stukaStrike", PlayerId.Player2);
			MissionChatter(Portrait.GB_Sergeant, "a1_al02_off02", 0f, 2f);
		}
		else if (startState == 3)
		{
			startState = 4;
			MissionChatter(Portrait.GB_Sergeant, "a1_al02_off03", 0f, 0f);
		}
		else if (startState == 4)
		{
			startState = 5;
			// Both the base and the current stance are set to lying.
			officerUnit.state.baseStance = UnitState.Stance.Lying;
			officerUnit.state.stance = UnitState.Stance.Lying;
			MissionChatter(Portrait.GB_Soldier, "a1_al02_sld02", 0f, 0f);
			cutsceneCamera.ZoomTo(1f, 1f);
			cutsceneCamera.MoveToPoint(camAAgunLoc.position, 1f);
		}
		else if (startState == 5)
		{
			startState = 6;
			MissionChatter(Portrait.GB_Soldier, "a1_al02_sld03", 0f, 0f);
		}
		else if (startState == 6)
		{
			startState = 7;
			// The starting group reappears and walks in, and the AA gun failsafe counter is armed.
			ShowUnitGroup(startGroup, true);
			MoveToLocation("G_starting", "L_P1comesIn", MoveMode.EdgeWalk);
			MissionChatter(Portrait.GB_Soldier, "a1_al02_sld04", 0f, 0f);
			failsafeCutsceneAAtimer = 1;
		}
		else if (startState == 7)
		{
			chat7Ended = true;
		}
		else if (startState == 8)
		{
			startState = 9;
			MissionChatter(Portrait.GB_Soldier, "a1_al02_sld05", 0f, 2f);
			cutsceneCamera.MoveToPoint(camPlayerLoc.position, 5f);
		}
		else if (startState == 9)
		{
			startState = 10;
			MissionChatter(Portrait.GB_Commander, "a1_al02_cmd01", 0f, 0f);
			// When the zoom-out completes, EndZoomOut gives control to the player.
			cutsceneCamera.ZoomTo(1f, 1f, EndZoomOut);
		}
		else if (startState == Addon1_AL02.AeSldTypeN)
		{
			// Stage 10 is matched through AeSldTypeN, whose value is 10.
			startState = 11;
			MissionChatter(Portrait.GB_Commander, "a1_al02_cmd02", 0f, 0f);
		}
		else if (startState == 11)
		{
			// Final stage: a bomber strike and the first objective. No branch exists for stage 12,
			// so later chatter endings change nothing here.
			startState = 12;
			CallAirStrike(AircraftType.TacBomber, "L_stukaStrike1a", PlayerId.Player5);
			this.CreateObjective<Addon1_AL02_Obj1>("a1_al02_obj1main");
		}
    }

	void EndZoomOut()
	{
		// Hands the starting group, the ammo truck with its crew, and the officer to Player1,
		// makes the truck vulnerable, allows defeat and leaves cutscene mode.
		SetPlayerForUnitGroup(startGroup.name, PlayerId.Player1);
		damagedAmmoTruck.state.player = PlayerId.Player1;
		for (int i = 0, count = damagedAmmoTruck.crewManager.units.Count; i < count; i++)
		{
			damagedAmmoTruck.crewManager.units[i].state.player = PlayerId.Player1;
		}
		damagedAmmoTruck.state.isInvulnerable = false;
		officerUnit.state.player = PlayerId.Player1;

		MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;
		DisableCameraCutsceneMode();
	}


    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
		// When a starting-group unit still owned by Player3 reaches the entry point, that location
		// is disabled after the first such arrival.
		if (unit.state.player == PlayerId.Player3 && unit.unitGroup && unit.unitGroup == startGroup && locationName == "L_P1comesIn")
		{
			DisableLocation(locationName);
		}
	}


}
