/*
 * Keeps one participant's server-side match state and turns its support requests into units and
 * commands. ServerUpdate is the per-tick step: it clears the artillery flag when a gun goes idle,
 * counts down the single cooldown shared by air and artillery support, drops expired tracked
 * events, finalizes vehicle captures and recalls aircraft when the weather forbids air support.
 * Air strikes, artillery strikes and barrages, trains and landing craft all create or order units
 * through the GameLogic singleton, and they read and change the shared reserve and supply
 * counters, prestige and the cooldown timer. Budget and event methods depend on the AI behaviour
 * and dominationAirSupport that InitMultiplayer assigns. Unit counts live in two rows that
 * ResetUnitCounts alternates between server writes and client reads.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Kite;
using System.Linq;
using Data.Rework;

public class Player : MonoBehaviour
{
	[KiteSerializer.Transient] private List<TrackedSkirmishEvent> trackedSkirmishEvents = new List<TrackedSkirmishEvent>();
	public AIStrength aiStrength = AIStrength.Normal;

	/// <summary>
	/// Starts at -1 until Start copies the base prestige in a connected game. CallAirStrike spends
	/// it in normal-mode multiplayer, and AddPrestige clamps it between 0 and the cap.
	/// </summary>
	internal int prestige = -1;
	[KiteSerializer.Transient] internal UnitGroup skirmishHelperGroup;
	[KiteSerializer.Transient] public SkirmishTeamRequest currentTeamRequest;
	/// <summary>
	/// InitMultiplayer creates this only when the AI behaviour is a DominationAIBehaviour. In every
	/// other case it stays null, and PrestigeAvailable, AddPrestige and GetSkirmishSummary test for
	/// that.
	/// </summary>
	internal DominationAIBehaviour.DominationModeAirSupport dominationAirSupport;

	/// <summary>
	/// Holds aircraft called by CallAirStrike until they die or return. aircraftsCalledBack is the
	/// subset already ordered home, so UpdateActiveAircrafts recalls each aircraft at most once.
	/// </summary>
	private List<ServerUnit> activeAircrafts = new List<ServerUnit>();
	private List<ServerUnit> aircraftsCalledBack = new List<ServerUnit>();

	/// <summary>
	/// Guns added by both Configure methods. Their order decides which target point each gun gets
	/// in ExecuteArtilleryCommand, and their count decides how many points are laid out.
	/// </summary>
	internal List<ServerUnit> artilleryServerUnits = new List<ServerUnit>();
	/// <summary>
	/// Shots per gun on each call. Both Configure methods overwrite it, so the one that ran last
	/// sets the value.
	/// </summary>
	internal int artilleryShotCount = 1;

	private List<VehicleCapture> pendingVehicleCaptures = new List<VehicleCapture>();

	/// <summary>
	/// Awake sizes both arrays and they are indexed by casting the aircraft type. A call needs both
	/// values above zero. Reserve comes back whenever the aircraft returns, supply only when the
	/// finishing command carries GiveBackAircraftSupply.
	/// </summary>
	internal int[] aircraftReserve;
	internal int[] aircraftSupply;
	/// <summary>
	/// For strikes and for barrages, availability is the smaller of reserve and supply, and each
	/// successful call takes one from both.
	/// </summary>
	internal int artilleryReserve;
	internal int artillerySupply;
	internal int artilleryBarrageReserve;
	internal int artilleryBarrageSupply;
	/// <summary>
	/// One countdown shared by air support and artillery. CallAirStrike, and any artillery strike
	/// still running, reset it to the full time. ServerUpdate lowers it by 0.05 per call, so a full
	/// time of 1.0 reaches zero after 20 calls with no strike running.
	/// </summary>
	internal float airSupportCooldownCurrentTime;
	internal float airSupportCooldownFullTime;
	/// <summary>
	/// Set when a strike or barrage is called. While set it blocks further artillery calls and
	/// holds the cooldown at full, until ServerUpdate finds an idle gun.
	/// </summary>
	private bool artilleryStrikeInProgress;

	internal PlayerId ident;
	public string playerName;
	public ControlType control;
	public TeamId team;

	public int mpGeneralID;
	public int mpGeneralIndex;
	private Nation _nation;

	/// <summary>
	/// Index of the row currently being filled. The other row keeps the last finished totals, which
	/// the client checks read. Example: after ResetUnitCounts moves from 0 to 1, row 1 is zeroed
	/// and RegisterUnits refills it, while row 0 keeps the previous totals.
	/// </summary>
	private int serverUnitCounters;
	private int[,] unitCountersDoubleBuffered = new int[2, (int)UnitLimitType.NumTypes];

	internal int killedVehicleByInfantryCounter;
	internal int backstabCounter;
	internal int headshotCounter;
	internal int captureCounter;
	internal int destoryAirplaneCounter;
	internal int woundedCounter;

	public Nation nation
	{
		get
		{
			return _nation;
		}
		// Setting the nation also replaces country with the profile default for that nation. A
		// caller that wants a specific country must assign it afterwards, as SetMultiplayerGeneral
		// does.
		set
		{
			_nation = value;
			country = PlayerProfile.GetDefaultCountry(_nation); // refresh country when nation changes!
		}
	}

	public Country country;
	public GeneralType generalType;

	/// <summary>
	/// Position where GetParatrooperSquadUnits creates paratroopers before they are loaded aboard
	/// the aircraft.
	/// </summary>
	private Vector3 createPos = new Vector3(-500.0f, 0.0f, -500.0f);

	internal int safeGeneralIndex
	{
		get
		{
			// In SetMultiplayerGeneral, FindIndex gives -1 for an unknown GID. Clamping to 0 makes
			// generals lookups fall back to the first entry instead of indexing at -1.
			return Mathf.Max(mpGeneralIndex, 0);
		}
	}

	public SkirmishAIPrototype SkirmishAIPrototype { get; protected set; }
	/// <summary>
	/// These are assigned by InitMultiplayer. Each cast property is null when the behaviour is not
	/// of that type.
	/// </summary>
	public SkirmishBaseAIBehaviour SkirmishAIBehaviour { get; protected set; }
	public DominationAIBehaviour DominationAIBehaviour { get; protected set; }
	public SkirmishBaseAIBehaviour ClassicAIBehaviour { get; protected set; }
	public SkirmishAI SkirmishAI { get; set; }

	public enum ControlType
	{
		Human = 0,
		Computer,
		Neutral
	}

	public enum AIStrength
	{
		Off = -1,
		Easy = 0,
		Normal,
		Hard,
	}

	/// <summary>
	/// Options for CallTrain and CallLandingCraft. DestroyOnDone queues EraseSelf as the last
	/// command, and TeamShare is passed to cargo storage. FullSpeed gives the landing craft's intro
	/// leg the Cruise flag, while the train's intro leg always cruises.
	/// </summary>
	[Flags]
	public enum DeliveryFlags
	{
		None = 0,
		DestroyOnDone = 1,
		TeamShare = 2,
		FullSpeed = 4
	}

	public List<TrackedSkirmishEvent> TrackedSkirmishEvents
	{
		get { return trackedSkirmishEvents; }
		set { trackedSkirmishEvents = value; }
	}

	/// <summary>
	/// Prestige minus the budget the domination helper holds back when it uses air support.
	/// Example: prestige 500 with a current budget of 120 gives 380.
	/// </summary>
	public int PrestigeAvailable
	{
		get
		{
			int adjustedPrestige = prestige;
			if (dominationAirSupport != null && dominationAirSupport.UsesAirSupport)
			{
				adjustedPrestige -= dominationAirSupport.CurrentBudget;
			}
			return adjustedPrestige;
		}
	}

	public List<VehicleCapture> PendingVehicleCaptures { get { return pendingVehicleCaptures; } }

	void Awake()
	{
		// The length counts every enum value, including Invalid and COUNT. Creating the arrays
		// here, before Start or any server step, gives every later (int)AircraftType index a slot.
		int aircraftTypes = Enum.GetValues(typeof(AircraftType)).Length;
		aircraftReserve = new int[aircraftTypes];
		aircraftSupply = new int[aircraftTypes];
	}

	// Use this for initialization
	void Start()
	{
		// The display name is one-based, so ident 0 becomes "Player 1".
		playerName = "Player " + ((int)ident + 1);
		// Base prestige is applied only when connected. Otherwise prestige keeps whatever value it
		// already had.
		if (Multiplayer.instance.IsConnected)
		{
			prestige = MultiplayerPrototype.instance.captureTheFlag.basePrestige;
		}

		if (Multiplayer.instance != null && Multiplayer.instance.IsMultiplayerGame)
		{
			airSupportCooldownFullTime = MultiplayerPrototype.instance.airSupportCooldownTime;
		}
		else
		{
			airSupportCooldownFullTime = SkillSystemPrototype.instance.airSupportCooldownTime;
		}
	}

	internal void SetMultiplayerGeneral(int gid)
	{
		mpGeneralID = gid;
		// Gives -1 when no general has this gid, and the next line then reads index 0 through
		// safeGeneralIndex.
		mpGeneralIndex = Array.FindIndex(MultiplayerPrototype.instance.generals, g => g.GID == gid);
		MultiplayerGeneral mg = MultiplayerPrototype.instance.generals[safeGeneralIndex];
		// The nation setter overwrites country with a default, so country is assigned again from
		// the general straight afterwards.
		nation = mg.nation;
		country = mg.country;
	}

	//Initialize controllers and skirmish stuff.
	//Called when creating the game from save (CaptureTheFlagBuilder) and when creating a new game (GameSetup).
	public void InitMultiplayer(SkirmishAIPrototype skirmishAIPrototype, SkirmishAI skirmishAI)
	{
		this.SkirmishAI = skirmishAI;
		SkirmishAIPrototype = skirmishAIPrototype;
		//Create the Player incapsulated SkirmishAIBehaviour.
		SkirmishAIBehaviour = skirmishAIPrototype.GetPlayerAIBehaviour<SkirmishBaseAIBehaviour>(this);
		DominationAIBehaviour = SkirmishAIBehaviour as DominationAIBehaviour;
		ClassicAIBehaviour = SkirmishAIBehaviour as ClassicAIBehaviour;

		// Only the domination behaviour gets an air support budget helper. Other behaviours leave
		// dominationAirSupport null.
		if (DominationAIBehaviour != null)
		{
			dominationAirSupport = new DominationAIBehaviour.DominationModeAirSupport(DominationAIBehaviour.dominationAirSupportParams, skirmishAI);
		}
	}

	/// <summary>
	/// Order matters here: the artillery flag is updated before the cooldown step, so a finished
	/// strike stops resetting the timer within the same call.
	/// </summary>
	internal void ServerUpdate()
	{
		// update artillery strike availability
		for (int i = 0; i < artilleryServerUnits.Count; i++)
		{
			var artilleryServerUnit = artilleryServerUnits[i];
			// One gun that IsIdle(AimAtGround) reports as idle clears the flag, whatever the other
			// guns are doing.
			if (artilleryServerUnit.IsIdle(UnitCommandType.AimAtGround))
			{
				artilleryStrikeInProgress = false;
			}
		}

		// update aircraft call cooldown
		if (artilleryStrikeInProgress)
		{
			// While a strike runs the cooldown is held at full, so the countdown begins only after
			// the flag clears.
			StartAirSupportCooldown();
		}
		else if (airSupportCooldownCurrentTime > 0.0f)
		{
			airSupportCooldownCurrentTime -= 0.05f;
			// Clamped so the timer never goes below zero. The availability checks compare it with
			// <= 0.
			if (airSupportCooldownCurrentTime < 0.0f)
			{
				airSupportCooldownCurrentTime = 0.0f;
				artilleryStrikeInProgress = false;
			}
		}

		//update current tracked events
		if (trackedSkirmishEvents.Count > 0)
		{
			// Expired events are copied into a separate list first, because RemoveTrackedEvent
			// removes from trackedSkirmishEvents, which cannot change while it is being
			// enumerated.
			var deprecatedEvents = trackedSkirmishEvents.Where(re => re.DeprecationTime <= GameLogic.serverTime).ToList();
			for (int i = 0; i < deprecatedEvents.Count(); i++)
			{
				RemoveTrackedEvent(deprecatedEvents.ElementAt(i));
			}
		}

		// update vehicle captures
		for (int i = pendingVehicleCaptures.Count - 1; i >= 0; i--)
		{
			// Walking backwards lets entries be removed without skipping the next one. A capture
			// is finalized for this player only when it is no longer valid and it has either moved
			// or is planned to be towed. Otherwise it stays pending.
			VehicleCapture vehiceCapture = pendingVehicleCaptures[i];
			if (!vehiceCapture.IsValid)
			{
				if (vehiceCapture.IsStationary == false || vehiceCapture.IsPlannedToBeTowed)
				{
					vehiceCapture.Finalize(ident);
					pendingVehicleCaptures.Remove(vehiceCapture);
				}
			}
		}

		// update active aircrafts
		UpdateActiveAircrafts();
	}

	/// <summary>
	/// Recalls aircraft only while the current weather disables air support. Dead aircraft are
	/// pruned on every call, whatever the weather.
	/// </summary>
	private void UpdateActiveAircrafts()
	{
		// The backward loop keeps the indices of entries not yet visited valid after RemoveAt.
		for (int i = activeAircrafts.Count - 1; i >= 0; --i)
		{
			ServerUnit aircraft = activeAircrafts[i];
			// A dead aircraft leaves both lists here, so neither list keeps destroyed units.
			if (aircraft.IsDeadOrDestroyed)
			{
				activeAircrafts.RemoveAt(i);
				aircraftsCalledBack.Remove(aircraft);
				continue;
			}

			bool shouldReturn = false;
			var weatherControl = MonoBehaviourSingletonEditMode<WeatherControl>.Instance.currentWeatherSetup;
			// Skips the aircraft when the weather allows air support or when it was already called
			// back.
			if (weatherControl.airSupportDisabled == false || aircraftsCalledBack.Contains(aircraft))
			{
				continue;
			}

			// The recall condition depends on the type. Recon needs any queued command. A tactical
			// bomber also needs a driver without SecondaryFree. Heavy bombers and paratrooper
			// planes also need GiveBackAircraftSupply on the current command. Fighters and any
			// other type are never recalled here.
			switch (aircraft.aircraftType)
			{
				case AircraftType.Recon:
					shouldReturn = aircraft.GetCommandQueueLength() > 0;
					break;
				case AircraftType.TacBomber:
					shouldReturn = aircraft.GetCommandQueueLength() > 0 &&
						(aircraft.currentDriver != null && !aircraft.currentDriver.CheckMovementFlags(MovementFlags.SecondaryFree));
					break;
				case AircraftType.HeavyBomber:
				case AircraftType.ParatrooperPlane:
					shouldReturn = aircraft.GetCommandQueueLength() > 0 &&
						(aircraft.currentCommand != null && Utils.HasFlag(aircraft.currentCommand.flags2, CommandFlags2.GiveBackAircraftSupply));
					break;
			}

			if (shouldReturn)
			{
				// The last queued command is treated as the return leg and executed at once. If
				// the current command refunds supply, its flag is copied so the return command
				// carries it too.
				UnitCommand returnCommand = aircraft.GetCommandQueue()[aircraft.GetCommandQueueLength() - 1];
				if (returnCommand != null)
				{
					if (aircraft.currentCommand != null && Utils.HasFlag(aircraft.currentCommand.flags2, CommandFlags2.GiveBackAircraftSupply))
					{
						returnCommand.flags2 |= CommandFlags2.GiveBackAircraftSupply;
					}

					aircraft.ExecuteCommand(returnCommand, true);
					aircraft.AddEvent(new OnAircraftCalledBackEvent());
				}
				// Added even when returnCommand is null, so that aircraft is not considered again.
				aircraftsCalledBack.Add(aircraft);
				MonoBehaviourSingleton<Mission>.instance.AircraftCalledBack(aircraft);
			}
		}
	}

	/// <summary>
	/// Runs two checks. First, in normal-mode multiplayer the price must be covered: by the AI
	/// budget for a computer player whose domination helper manages air support, otherwise by raw
	/// prestige. Second, in multiplayer or for the local player, the shared cooldown must be over
	/// and the weather must allow air support.
	/// </summary>
	internal bool CanCallAirSupport(AircraftType type, bool canExpandBudget = false)
	{
		if (Multiplayer.instance.IsNormalModeMultiplayerGame())
		{
			int price = GetAirSupportPrice(type);
			if (control == ControlType.Computer && IsHandlingAIAirSupportBudget())
			{
				// Example: prestige 400 and budget 100 give PrestigeAvailable 300. For a price of
				// 150, the budget alone (100) fails. With canExpandBudget the sum is 400, which
				// covers it.
				int availablePrestigeOrBudget = (canExpandBudget) ? PrestigeAvailable + dominationAirSupport.CurrentBudget : dominationAirSupport.CurrentBudget;
				if((availablePrestigeOrBudget) < price)
				{
					return false;
				}
			}
			else if(prestige < price)
			{
				return false;
			}
		}

		// Non-local players outside multiplayer skip the cooldown and weather checks and are
		// always allowed.
		if (Multiplayer.instance.IsMultiplayerGame || MonoBehaviourSingleton<GameLogic>.instance.localPlayer == ident)
		{
			return airSupportCooldownCurrentTime <= 0.0f && !MonoBehaviourSingletonEditMode<WeatherControl>.Instance.currentWeatherSetup.airSupportDisabled;
		}
		else
		{
			return true;
		}
	}

	internal int GetAirSupportPrice(AircraftType type)
	{
		// return -1 for non-mp modes - where prestige is not used for calling in air support --- this signals that this type of ai doesn't use air support
		return (Multiplayer.instance && Multiplayer.instance.IsNormalModeMultiplayerGame()) ? MultiplayerPrototype.instance.GetAirsupportPriceByAircraftType(type) : -1;
	}

	/// <summary>
	/// Used after an air strike and on every server step while artillery fires, so both kinds of
	/// support wait on one timer.
	/// </summary>
	private void StartAirSupportCooldown()
	{
		airSupportCooldownCurrentTime = airSupportCooldownFullTime;
	}

	internal UnitPrototype GetAircraftPrototype(AircraftType type)
	{
		return GetAircraftPrototype(type, country, safeGeneralIndex);
	}

	/// <summary>
	/// Single player picks the mission's table by using country as an index, and multiplayer picks
	/// the general's table. A missing table, a type beyond the table's length or an empty slot logs
	/// an error and returns null, which CallAirStrike treats as failure.
	/// </summary>
	internal static UnitPrototype GetAircraftPrototype(AircraftType type, Country country, int generalIndex)
	{
		UnitPrototype up = null;
		AircraftPrototypes sap = null;

		if (MultiplayerPrototype.instance == null)
		{
			// single player - g.mpGeneralID == 0
			int countryIndex = (int)country;
			AircraftPrototypes[] airplanes = MonoBehaviourSingleton<Mission>.instance.airplanes;
			// A country index beyond the mission table leaves sap null and leads into the error
			// branch.
			if (countryIndex < airplanes.Length)
				sap = airplanes[countryIndex];
		}
		else
		{
			// multiplayer
			sap = MultiplayerPrototype.instance.generals[generalIndex].airplanes;
		}

		//Get the prototype for the type.
		int typeIndex = (int)type;
		if (sap == null || typeIndex >= sap.airplanes.Length || sap.airplanes[typeIndex] == null)
		{
			Debug.LogError("Aircraft setup of type " + type + " is missing for country " + country);
		}
		else
		{
			up = sap.airplanes[typeIndex];
		}

		return up;
	}

	/// <summary>
	/// Multiplayer uses the general's cached squad. Otherwise it uses the mission entry for the
	/// player's country, or null when that table is missing or too short.
	/// </summary>
	private UnitPrototype[] GetParatrooperSquad()
	{
		if (Multiplayer.instance.IsMultiplayerGame)
		{
			MultiplayerGeneral multiplayerGeneral = MultiplayerPrototype.instance.generals[safeGeneralIndex];
			return multiplayerGeneral.GetCachedParatrooperSquad();
		}

		// use mission paratroopers
		AircraftPrototypes[] airplanes = MonoBehaviourSingleton<Mission>.instance.airplanes;
		return (airplanes != null) && ((int)country < airplanes.Length) ? airplanes[(int)country].paratroopers : null;
	}

	/// <summary>
	/// Creates one unit per prototype at createPos, owned by this player. With no squad it returns
	/// an empty list rather than null.
	/// </summary>
	private List<ServerUnit> GetParatrooperSquadUnits()
	{
		List<ServerUnit> dropUnits = new List<ServerUnit>();
		//Squad that drops is always ParatrooperSquad
		UnitPrototype[] paratrooperSquad = GetParatrooperSquad();
		if (paratrooperSquad != null)
		{
			for (int i = 0; i < paratrooperSquad.Length; i++)
			{
				ServerUnit newUnit = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(paratrooperSquad[i], createPos, Quaternion.identity, ident);
				dropUnits.Add(newUnit);
			}
		}

		return dropUnits;
	}

	/// <summary>
	/// Returns 0 when no squad is set up. CallAirStrike uses this count in its unit limit check
	/// before any paratrooper exists.
	/// </summary>
	internal int GetParatrooperSquadSize()
	{
		int squadSize = 0;
		//Squad that drops is always ParatrooperSquad
		UnitPrototype[] paratrooperSquad = GetParatrooperSquad();
		if (paratrooperSquad != null)
		{
			squadSize = paratrooperSquad.Length;
		}

		return squadSize;
	}

	/// <summary>
	/// Appends guns instead of replacing earlier ones, and each gun added raises an
	/// OnAddArtilleryUnitEvent. Null entries and units without a server unit are skipped.
	/// </summary>
	internal void ConfigureArtillerySupport(int reserve, int shotCount, Unit[] units)
	{
		// units shouldn't be null
		artilleryReserve = reserve;
		artilleryShotCount = shotCount;

		for (int i = 0; i < units.Length; i++)
		{
			if (units[i] != null && units[i].serverUnit != null)
			{
				artilleryServerUnits.Add(units[i].serverUnit);
				MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnAddArtilleryUnitEvent(ident, units[i].serverUnit));
			}
		}
	}

	/// <summary>
	/// Works like ConfigureArtillerySupport, but fills the barrage reserve. Both share
	/// artilleryServerUnits and artilleryShotCount, so setting up a barrage also changes the shots
	/// fired by a strike.
	/// </summary>
	internal void ConfigureArtilleryBarrage(int reserve, int shotCount, Unit[] units)
	{
		// units shoud'nt be null
		artilleryBarrageReserve = reserve;
		artilleryShotCount = shotCount;

		// update list of artillery units
		for (int i = 0; i < units.Length; i++)
		{
			if (units[i] != null && units[i].serverUnit != null)
			{
				artilleryServerUnits.Add(units[i].serverUnit);
				// fire update event
				MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnAddArtilleryUnitEvent(ident, units[i].serverUnit));
			}
		}
	}

	/// <summary>
	/// Artillery is refused in any multiplayer game and while a strike is running. After that,
	/// reserve and supply must both be positive, and the local player must also wait for the shared
	/// cooldown.
	/// </summary>
	internal bool CanCallArtilleryStrike()
	{
		if (Multiplayer.instance.IsMultiplayerGame || artilleryStrikeInProgress)
		{
			return false;
		}

		if (!IsArtilleryStrikeAvaliable())
		{
			return false;
		}

		if (Multiplayer.instance.IsMultiplayerGame || MonoBehaviourSingleton<GameLogic>.instance.localPlayer == ident)
		{
			return airSupportCooldownCurrentTime <= 0.0f;
		}
		else
		{
			return true;
		}
	}

	/// <summary>
	/// Example: reserve 3 and supply 1 give 1.
	/// </summary>
	internal int GetAvaliableArtilleryStrike()
	{
		return Mathf.Min(artilleryReserve, artillerySupply);
	}

	internal bool IsArtilleryStrikeAvaliable()
	{
		if (artilleryReserve <= 0 || artillerySupply <= 0)
		{
			return false;
		}
		else
		{
			return true;
		}
	}

	/// <summary>
	/// Same rules as CanCallArtilleryStrike, applied to the barrage counters.
	/// </summary>
	internal bool CanCallArtilleryBarrage()
	{
		if (Multiplayer.instance.IsMultiplayerGame || artilleryStrikeInProgress)
		{
			return false;
		}

		if (!IsArtilleryBarrageAvaliable())
		{
			return false;
		}

		if (Multiplayer.instance.IsMultiplayerGame || MonoBehaviourSingleton<GameLogic>.instance.localPlayer == ident)
		{
			return airSupportCooldownCurrentTime <= 0.0f;
		}
		else
		{
			return true;
		}
	}

	internal int GetAvaliableArtilleryBarrage()
	{
		return Mathf.Min(artilleryBarrageReserve, artilleryBarrageSupply);
	}

	internal bool IsArtilleryBarrageAvaliable()
	{
		if (artilleryBarrageReserve <= 0 || artilleryBarrageSupply <= 0)
		{
			return false;
		}
		else
		{
			return true;
		}
	}

	/// <summary>
	/// Lays pointCount points on a line through centre along the rotated forward axis, spacing
	/// apart, ordered from front to back. Example with spacing 10: 3 points give +10, 0 and -10
	/// along forward, and 4 points give +15, +5, -5 and -15.
	/// </summary>
	internal static Vector3[] GetArtilleryTargetPoints(Vector3 centre, float rotation, float spacing, int pointCount)
	{
		spacing = spacing * 1.0f;
		Vector3[] points = new Vector3[pointCount];
		int mid = pointCount / 2;
		int k = 0;
		float u = 0f;
		Quaternion rot = Quaternion.AngleAxis(rotation, Vector3.up);

		// An odd count puts one point on centre. An even count places two points half a spacing
		// either side, and k = -1 makes the loop run one step less because those two are already
		// set.
		if (pointCount % 2 == 1)
		{
			points[mid] = centre;
		}
		else
		{
			u = spacing * 0.5f;
			points[mid - 1] = centre + rot * Vector3.forward * u;
			points[mid] = centre + rot * Vector3.back * spacing * 0.5f;
			k = -1;
		}

		for (int i = 1; i <= mid + k; i++)
		{
			points[mid + k - i] = centre + rot * Vector3.forward * (i * spacing + u);
			points[mid + i] = centre + rot * Vector3.back * (i * spacing + u);
		}

		return points;
	}

	/// <summary>
	/// Takes the angle from the sample gun, or its owner, to the target. Returns 0 when no gun has
	/// a primary gunner.
	/// </summary>
	internal float GetDefaultArtilleryStrikeDirection(Vec2 targetPoint)
	{
		float direction = 0.0f;

		int pointCount = 0;
		float spacing = 0.0f;
		ServerUnit sampleUnit = GetArtilleryInfo(ref pointCount, ref spacing);
		if (sampleUnit != null)
		{
			// assign general tower rotation
			Vec2 towerPosition = (Vec2)sampleUnit.ServerPosition;
			direction = Angle.FromDir(targetPoint - towerPosition).degrees;
		}

		return direction;
	}

	/// <summary>
	/// Per-gun action run by ExecuteArtilleryCommand. If any gun returns true, the whole call
	/// counts as executed.
	/// </summary>
	private delegate bool ArtilleryOperation(ServerUnit unit, Vector3 point, int shotCount);
	private ArtilleryOperation aimArtilleryOp = new ArtilleryOperation(AimArtilleryOperation);
	private ArtilleryOperation callArtilleryOp = new ArtilleryOperation(CallArtilleryOperation);

	/// <summary>
	/// Only idle guns receive an AimAtGround order, and guns that are busy keep their current
	/// order. It always reports success.
	/// </summary>
	private static bool AimArtilleryOperation(ServerUnit unit, Vector3 point, int shotCount)
	{
		if (unit.IsIdle(UnitCommandType.AimAtGround))
		{
			var cmd = new UnitCommand(UnitCommandType.AimAtGround, point);
			cmd.flags = CommandFlags.SuppressVoice;
			unit.ExecuteCommand(cmd, true);
		}
		return true;
	}

	/// <summary>
	/// The first shot runs as a direct command and decides success. The remaining shotCount - 1
	/// shots are queued, with a duplicate passed each time. Example: shotCount 3 issues one
	/// AttackGround and queues two more.
	/// </summary>
	private static bool CallArtilleryOperation(ServerUnit unit, Vector3 point, int shotCount)
	{
		var cmd = new UnitCommand(UnitCommandType.AttackGround, point);
		cmd.flags = CommandFlags.SingleAction | CommandFlags.SuppressVoice | CommandFlags.ValidateTurretAlignment;

		if (unit.ExecuteCommand(UnitCommand.Duplicate(cmd), true) == ServerUnit.CommandResult.Fail)
		{
			return false;
		}

		cmd.flags |= CommandFlags.QueueCommand;
		for (int i = 1; i < shotCount; i++)
		{
			unit.ExecuteCommand(UnitCommand.Duplicate(cmd), true);
		}

		return true;
	}

	internal void AimArtilleryStrike(Vector3 centre, float orientation)
	{
		ExecuteArtilleryCommand(centre, orientation, aimArtilleryOp);
	}

	/// <summary>
	/// Strike counters are used first, and the barrage is tried only when a strike is not allowed.
	/// The in-progress flag is set before the guns are ordered, while the counters drop only when
	/// at least one gun accepted.
	/// </summary>
	internal void CallArtilleryStrike(Vector3 centre, float orientation)
	{
		if (CanCallArtilleryStrike())
		{
			artilleryStrikeInProgress = true;
			if (ExecuteArtilleryCommand(centre, orientation, callArtilleryOp))
			{
				artillerySupply--;
				artilleryReserve--;
			}
		}
		else if (CanCallArtilleryBarrage())
		{
			artilleryStrikeInProgress = true;
			if (ExecuteArtilleryCommand(centre, orientation, callArtilleryOp))
			{
				artilleryBarrageSupply--;
				artilleryBarrageReserve--;
			}
		}
	}

	/// <summary>
	/// pointCount counts every registered gun, including null ones. weaponsOffset becomes the
	/// largest gunner scatter and serves as the spacing between points. The sample is the owner
	/// unit of the last gun that has one, otherwise the first gun with a gunner.
	/// </summary>
	private ServerUnit GetArtilleryInfo(ref int pointCount, ref float weaponsOffset)
	{
		pointCount = artilleryServerUnits.Count;
		weaponsOffset = 0.0f;

		ServerUnit sampleUnit = null;
		for (int i = 0; i < pointCount; i++)
		{
			ServerUnit serverUnit = artilleryServerUnits[i];
			Gunner gunner = serverUnit == null ? null : serverUnit.primaryGunner;
			if (gunner != null)
			{
				weaponsOffset = Mathf.Max(weaponsOffset, gunner.Scatter);
				if (serverUnit.ownerUnit != null)
				{
					sampleUnit = serverUnit.ownerUnit;
				}
				else if (sampleUnit == null)
				{
					sampleUnit = serverUnit;
				}
			}
		}
		return sampleUnit;
	}

	/// <summary>
	/// Turns the line perpendicular to the requested orientation, adding 90 degrees when the
	/// sample's right axis points against the requested direction and subtracting 90 otherwise.
	/// Returns an empty array when no gun has a gunner.
	/// </summary>
	internal Vector3[] GetArtilleryTargetPoints(Vector3 centre, float orientation)
	{
		int pointCount = 0;
		float spacing = 0.0f;
		ServerUnit sampleUnit = GetArtilleryInfo(ref pointCount, ref spacing);
		if (sampleUnit == null)
		{
			return new Vector3[0];
		}
		Angle yawOrientation = Angle.FromDegrees(orientation);
		Vec2 baseDir = Vec2.Rotate(Vec2.right, sampleUnit.ServerYaw.degrees);
		Vec2 rotDir = Vec2.Rotate(Vec2.forward, yawOrientation.degrees);
		if (Vec2.Dot(baseDir, rotDir) < 0.0f)
		{
			yawOrientation += Angle.FromDegrees(90.0f);
		}
		else
		{
			yawOrientation -= Angle.FromDegrees(90.0f);
		}
		return GetArtilleryTargetPoints(centre, yawOrientation.degrees, spacing, pointCount);
	}

	/// <summary>
	/// Gun i receives point i, which works because the points were built from artilleryServerUnits
	/// in the same order. Returns true when at least one gun's operation succeeded.
	/// </summary>
	private bool ExecuteArtilleryCommand(Vector3 centre, float orientation, ArtilleryOperation aop)
	{
		bool valid = false;
		int count = artilleryServerUnits.Count;
		Vector3[] targetPoints = GetArtilleryTargetPoints(centre, orientation);
		for (int i = 0; i < count; ++i)
		{
			ServerUnit serverUnit = artilleryServerUnits[i];
			if (serverUnit != null && aop(serverUnit, targetPoints[i], artilleryShotCount))
			{
				valid = true;
			}
		}
		return valid;
	}

	/// <summary>
	/// Dispatches a received player command by its type. The aircraft returned by CallAirStrike is
	/// discarded here, and unknown types do nothing.
	/// </summary>
	internal void ExecuteReceivedCommand(CommandQueue.Command cmd)
	{
		switch (cmd.commandType)
		{
			case UnitCommandType.CallFighter:
				CallAirStrike(AircraftType.Fighter, cmd.targetPoint, cmd.direction);
				break;

			case UnitCommandType.CallTacBomber:
				CallAirStrike(AircraftType.TacBomber, cmd.targetPoint, cmd.direction);
				break;

			case UnitCommandType.CallRecon:
				CallAirStrike(AircraftType.Recon, cmd.targetPoint, cmd.direction);
				break;

			case UnitCommandType.CallHeavyBomber:
				CallAirStrike(AircraftType.HeavyBomber, cmd.targetPoint, cmd.direction);
				break;

			case UnitCommandType.CallParatroopers:
				CallAirStrike(AircraftType.ParatrooperPlane, cmd.targetPoint, cmd.direction);
				break;

			case UnitCommandType.AimArtilleryStrike:
				AimArtilleryStrike(cmd.targetPoint, cmd.direction);
				break;

			case UnitCommandType.CallArtilleryStrike:
				CallArtilleryStrike(cmd.targetPoint, cmd.direction);
				break;

			// Adds 1000 prestige and sets reserve and supply to 300 for each aircraft type from
			// index 1 to COUNT - 1, raising an OnAddAirSupportEvent for each. Artillery supply is
			// also set to 300.
			case UnitCommandType.DebugSetAirSupportP1:
				prestige += 1000;
				for (int i = 1; i < (int)AircraftType.COUNT; i++)
				{
					aircraftReserve[i] = 300;
					aircraftSupply[i] = 300;
					artillerySupply = 300;
					MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnAddAirSupportEvent((AircraftType)i, ident));
				}
				break;

			// Moves the live units as a group. Their mean 2D position is found first, then each
			// unit keeps its offset from that mean around the target and is aligned to the ground.
			// Example: units at x 0 and 10 with a target at x 100 end up at 95 and 105.
			case UnitCommandType.DebugTeleportUnits:
				var dest = cmd.targetPoint;
				Vec2 center = Vec2.zero;
				int num = 0;
				ServerUnit serverUnit;
				foreach (int unitIndex in cmd.unitIndices)
				{
					if (MonoBehaviourSingleton<GameLogic>.instance.unitsByIndex.TryGetValue(unitIndex, out serverUnit))
					{
						if (serverUnit.isDestroyed)
						{
							continue;
						}

						center = center + (Vec2)serverUnit.ServerPosition;
						num++;
					}
				}
				var oldCenter = center / (float)num;
				foreach (int unitIndex in cmd.unitIndices)
				{
					if (MonoBehaviourSingleton<GameLogic>.instance.unitsByIndex.TryGetValue(unitIndex, out serverUnit))
					{
						if (serverUnit.isDestroyed)
						{
							continue;
						}

						var newPos = (Vector3)dest + serverUnit.ServerPosition - (Vector3)oldCenter;
						serverUnit.Teleport(TerrainManager.AlignToGround(newPos), true);
					}
				}
				break;

			case UnitCommandType.DebugKillAllEnemies:
				KillAllEnemies();
				break;
			case UnitCommandType.SetIsCountDown:
				return;
			// The team's skirmish AI handles the request, and the result is turned into feedback
			// for this player's team. A missing AI or a request type of None logs an error and
			// stops there.
			case UnitCommandType.TeamRequest:
				SkirmishAI skirmishAI = MonoBehaviourSingleton<GameLogic>.instance.GetSkirmishAIOfTeam(team);
				if (skirmishAI == null)
				{
					Debug.LogError("Trying to issue a team request, but there is no Skirmish AI for player " + this.playerName);
					break;
				}
				if (cmd == null)
				{
					Debug.LogError("Trying to issue a team request, but there is no command for player " + this.playerName);
					break;
				}
				if (cmd.teamRequestType == TeamRequestType.None)
				{
					Debug.LogError("Trying to issue a team request, but the request type is None.");
					break;
				}
				var teamRequestInvocationResult = skirmishAI.IssueTeamRequest(cmd.teamRequestType, this, cmd.targetPoint);
				SkirmishTeamRequest.ProvideTeamResponseFeedback(teamRequestInvocationResult, this.team);
				break;
			case UnitCommandType.CancelTeamRequest:
				// Cancels the request type on the team's skirmish AI, after the same check for a
				// missing AI.
				SkirmishAI skirmishAINotToBeIssued = MonoBehaviourSingleton<GameLogic>.instance.GetSkirmishAIOfTeam(team);
				if (skirmishAINotToBeIssued == null)
				{
					Debug.LogError("Trying to issue a team request, but there is no Skirmish AI for player " + this.playerName);
					break;
				}
				skirmishAINotToBeIssued.CancelTeamRequest(cmd.teamRequestType);
				break;
				default:
					break;
		}
	}

	/// <summary>
	/// Sets hp to zero on every targetable, non-neutral unit whose alignment toward this player is
	/// Enemy. Only hp is changed here.
	/// </summary>
	void KillAllEnemies()
	{
		foreach (var unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
		{
			if (unit.IsTargetable() && !unit.IsNeutral())
			{
				if (unit.GetUnitAlignment(ident) == Unit.UnitAlignment.Enemy)
				{
					unit.state.hp = 0;
				}
			}
		}
	}

	/// <summary>
	/// Example: reserve 2 and supply 5 give 2.
	/// </summary>
	internal int GetAvaliableAircraft(AircraftType type)
	{
		return UnityEngine.Mathf.Min(aircraftReserve[(int)type], aircraftSupply[(int)type]);
	}

	/// <summary>
	/// Skips the Invalid and COUNT markers. A type is listed when it is in stock and
	/// CanCallAirSupport passes without expanding the budget.
	/// </summary>
	internal List<AircraftType> GetAvailableAircrafts()
	{
		List<AircraftType> availableAircrafts = new List<AircraftType>();
		foreach (var aircraftType in Enum.GetValues(typeof(AircraftType)))
		{
			var at = (AircraftType)aircraftType;
			// exclude invalid and count because they are not real aircrafts
			if (at == AircraftType.Invalid || at == AircraftType.COUNT)
			{
				continue;
			}

			if (IsAircraftAvaliable(at) && CanCallAirSupport(at))
			{
				availableAircrafts.Add(at);
			}
		}

		return availableAircrafts;
	}

	/// <summary>
	/// In team deathmatch, which is checked only in multiplayer or skirmish test mode, every type
	/// except fighters counts as available whatever the stock. Otherwise reserve and supply must
	/// both be positive.
	/// </summary>
	internal bool IsAircraftAvaliable(AircraftType type)
	{
		if (Multiplayer.instance.IsMultiplayerGame || MissionHelper.IsSkirmishTestMode())
		{
			// support unlimited use of air support in some multiplayer game modes or when test mode is on
			if (Multiplayer.instance.lobbySettings.gameType == GameType.TeamDeathmatch && type != AircraftType.Fighter)
			{
				// support unlimited use of air support in multiplayer TDM
				return true;
			}
		}

		if (aircraftReserve[(int)type] <= 0 || aircraftSupply[(int)type] <= 0)
		{
			return false;
		}
		else
		{
			return true;
		}
	}

	/// <summary>
	/// Prefers the named air start location. Without one it falls back to the position of this
	/// player's first active unit, or to the zero vector when the player has none.
	/// </summary>
	internal Vector3 GetAirStartPosition()
	{
		Location fsl = ValidateAirSupportLocation();
		Vector3 pos = new Vector3();

		if(fsl == null)
		{
			foreach (ServerUnit serverUnit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
			{
				if (serverUnit.state.player == ident)
				{
					pos = serverUnit.ServerPosition;
					break;
				}
			}
		}
		else
		{
			pos = fsl.position;
		}

		return pos;
	}

	internal float GetDefaultAirstrikeDirection(Vec2 targetPosition)
	{
		Vec2 startPos = (Vec2)GetAirStartPosition();
		return Angle.FromDir(targetPosition - startPos).degrees;
	}

	/// <summary>
	/// Builds a one-based name from ident, so ident 0 gives P1_AirStartLocation.
	/// </summary>
	internal string GetAirStartLocationName()
	{
		return "P" + ((int)ident + 1) + "_AirStartLocation";
	}

	/// <summary>
	/// Same one-based numbering, so ident 0 gives L_p1_Starter.
	/// </summary>
	internal string GetStartLocationName()
	{
		return "L_p" + ((int)ident + 1) + "_Starter";
	}

	/// <summary>
	/// Logs an error when the location is missing and returns null. GetAirStartPosition then uses
	/// its fallback.
	/// </summary>
	internal Location ValidateAirSupportLocation()
	{
		string slName = GetAirStartLocationName();
		Location stl = MonoBehaviourSingleton<GameLogic>.instance.GetLocation(slName);

		if (stl == null)
			Debug.LogError("Player Air-Strike StartLocation doesn't exist: " + slName);

		return stl;
	}

	/// <summary>
	/// Yaw from the air start location toward the target. Without a location it returns the default
	/// quaternion, which is all zeros rather than identity.
	/// </summary>
	private Quaternion GetAirStartDir(Vector3 target)
	{
		string slName = GetAirStartLocationName();
		Location stl = MonoBehaviourSingleton<GameLogic>.instance.GetLocation(slName);
		Quaternion r = new Quaternion();

		if (stl != null)
			r = Quaternion.AngleAxis(Angle.FromDir((Vec2)(target - stl.position)).degrees, Vector3.up);

		return r;
	}

	internal bool IsHandlingAIAirSupportBudget()
	{
		return dominationAirSupport.UsesAirSupport;
	}

	/// <summary>
	/// Checks run in this order: stock, then price and cooldown, then whether the unit limit has
	/// room for the passengers. It then charges prestige, plus the AI budget, in normal-mode
	/// multiplayer, or one reserve and one supply otherwise. Only after that does it fetch the
	/// prototype and create the aircraft.
	/// </summary>
	internal ServerUnit CallAirStrike(AircraftType type, Vector3 targetPosition, float direction, UnitCommand.UnitCommandDelegate completionDelegate = null,
		UnitCommand.UnitCommandDelegate crewLandedDelegate = null, List<ServerUnit> dropUnits = null, bool canExpandBudget = false, Location startLocation = null)
	{
		if (!IsAircraftAvaliable(type))
		{
			Debug.LogError("CallAirStrike: Not enough Airplanes for mission");
			return null;
		}

		if (!CanCallAirSupport(type, canExpandBudget))
		{
			return null;
		}

		// Passengers count toward the unit limit: the given dropUnits, or else the default squad
		// size for a paratrooper plane.
		int numUnits = dropUnits == null ? 0 : dropUnits.Count;
		if (dropUnits == null && type == AircraftType.ParatrooperPlane)
		{
			numUnits = GetParatrooperSquadSize();
		}

		if (!MonoBehaviourSingleton<GameLogic>.instance.ServerCheckAgainstUnitLimit(ident, numUnits))
		{
			return null;
		}

		if (Multiplayer.instance.IsNormalModeMultiplayerGame())
		{
			int price = GetAirSupportPrice(type);
			if (control == ControlType.Computer && IsHandlingAIAirSupportBudget())
			{
				dominationAirSupport.OnAirSupportPurchase(this, price, canExpandBudget);
			}
			this.prestige -= price;
		}
		else
		{
			aircraftReserve[(int)type]--;
			aircraftSupply[(int)type]--;
		}

		UnitPrototype aircraftProto = GetAircraftPrototype(type);
		if (aircraftProto == null)
		{
			return null;
		}

		Vector3 startPosition = new Vector3();
		Quaternion startDirection = new Quaternion();
		// An explicit start location replaces the player's air start point, and the aircraft faces
		// from it toward the target.
		if (startLocation)
		{
			startPosition = startLocation.position;
			startDirection = Quaternion.AngleAxis(Angle.FromDir((Vec2)(targetPosition - startLocation.position)).degrees, Vector3.up);
		}
		else
		{
			startPosition = GetAirStartPosition();
			startDirection = GetAirStartDir(targetPosition);
		}

		ServerUnit aircraft = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(aircraftProto, startPosition, startDirection, ident);
		aircraft.aircraftType = type;
		aircraft.SetAircraftPatrolArea(targetPosition, direction, completionDelegate, crewLandedDelegate);

		// Default paratroopers are created only after the aircraft exists, and they are loaded
		// into its crew.
		if (dropUnits == null && type == AircraftType.ParatrooperPlane)
		{
			dropUnits = GetParatrooperSquadUnits();
		}

		if (dropUnits != null)
		{
			for (int i = 0; i < dropUnits.Count; ++i)
			{
				aircraft.crewManager.LoadUnit(dropUnits[i]);
			}
		}

		MonoBehaviourSingleton<Mission>.instance.AirCalled(aircraft);
		// Restarts the shared cooldown, which also blocks the local player's artillery until it
		// runs out.
		StartAirSupportCooldown();

		if (Multiplayer.instance.IsMultiplayerGame)
		{
			MonoBehaviourSingleton<MissionHelper>.instance.CheckTeamDefeat(team);
		}

		// Registered so UpdateActiveAircrafts can recall it and OnAircraftReturned can release it.
		activeAircrafts.Add(aircraft);
		return aircraft;
	}

	/// <summary>
	/// Creates a locomotive and a coal car at the first point of introPath, facing the second
	/// point. It adds a conflat car whenever the last car cannot take the next cargo unit. The
	/// locomotive follows introPath, then deploys cargo, then follows outroPath if there is one,
	/// and erases itself if DestroyOnDone is set.
	/// </summary>
	internal ServerUnit CallTrain(TrainSetup trainProto, SplineData introPath, SplineData outroPath, DeliveryFlags flags,
		UnitCommand.UnitCommandDelegate arriveDelegate = null, UnitCommand.UnitCommandDelegate unloadDelegate = null, List<ServerUnit> cargoUnits = null)
	{
		//Side effects included
		Vector3 pos = introPath.GetVertebra(0).point;
		Vector3 dir = (introPath.GetVertebra(1).point - pos).normalized;
		bool team = Utils.HasFlag(flags, DeliveryFlags.TeamShare);

		var trainHead = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(trainProto.locomotive, TerrainManager.AlignToGround(pos), Quaternion.FromToRotation(Vector3.forward, dir), ident);
		var firstCar = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(trainProto.coalCar, TerrainManager.AlignToGround(pos), Quaternion.FromToRotation(Vector3.forward, dir), ident);

		AttachTrainSegment(firstCar, trainHead, introPath);

		ServerUnit lastCar = firstCar;

		int numUnits = cargoUnits == null ? 0 : cargoUnits.Count;
		for (int unitID = 0; unitID < numUnits; unitID++)
		{
			// Only one new conflat is tried per unit. If even a fresh car cannot store the unit,
			// an error is logged and the remaining cargo is left out.
			CargoManager cm = lastCar.cargoManager;
			if (!cm.CanStoreThisUnit(cargoUnits[unitID], team))
			{
				Vector3 lastCarPos = lastCar.ServerPosition;
				float lastCarRot = lastCar.ServerYaw.degrees;
				var conflat = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(trainProto.conflat, lastCarPos, Quaternion.AngleAxis(lastCarRot, Vector3.up), ident);
				AttachTrainSegment(conflat, lastCar, introPath);
				lastCar = conflat;
				cm = lastCar.cargoManager;

			}

			if (!cm.CanStoreThisUnit(cargoUnits[unitID], team))
			{
				Debug.LogError("Train trying to deliver invalid unit type " + cargoUnits[unitID].name);
				break;
			}

			cm.StoreUnit(cargoUnits[unitID], team);
		}

		//Order the unit to follow the path
		UnitCommand c = new UnitCommand(UnitCommandType.FollowSpline);
		c.spline = introPath;
		c.flags |= CommandFlags.Cruise;

		trainHead.ExecuteCommand(c, /*notifyClient*/true);

		//Queue deploy cargo command
		c = new UnitCommand(UnitCommandType.DeployCargo);
		c.spline = introPath;	//Need to specify, even if the unit is not used afterwards, because the converor belt script needs it
		// unloadDelegate runs when deployment completes. arriveDelegate is attached only when an
		// outro path exists.
		c.CompletionDelegate += unloadDelegate;
		trainHead.QueueCommand(c);

		//Queue following the outro path
		if (outroPath != null)
		{
			c = new UnitCommand(UnitCommandType.FollowSpline);
			c.spline = outroPath;
			c.CompletionDelegate = arriveDelegate;
			trainHead.QueueCommand(c);
		}

		if (Utils.HasFlag(flags, DeliveryFlags.DestroyOnDone))
		{
			c = new UnitCommand(UnitCommandType.EraseSelf);
			trainHead.QueueCommand(c);
		}
		return trainHead;
	}

	/// <summary>
	/// Places the segment at the towing spot behind prevSegment and refreshes its towing hook when
	/// it has a server skeleton. It then orders the segment to tow along the path and registers it
	/// as the previous segment's trailer.
	/// </summary>
	internal static void AttachTrainSegment(ServerUnit segment, ServerUnit prevSegment, SplineData introPath)
	{
		Vector3 pos = prevSegment.ServerPosition;
		float posYaw = prevSegment.ServerYaw.degrees;

		DriverBase.GetInstantTowingLocation(prevSegment, segment, DriverBase.TowingOptions.TractorAsReference, ref pos, ref posYaw);

		segment.Teleport(TerrainManager.AlignToGround(pos), Angle.FromDegrees(posYaw), false);
		VehicleServerModel trainCarModel = segment.serverModel as VehicleServerModel;
		if (trainCarModel != null && trainCarModel.serverSkeleton)
		{
			trainCarModel.ResetTowingHookPosition();
			trainCarModel.ServerUpdate();
		}

		var attachCommand = new UnitCommand(UnitCommandType.Tow, prevSegment);
		attachCommand.spline = introPath;
		segment.ExecuteCommand(attachCommand, true);

		prevSegment.SetTrailer(segment);
	}

	/// <summary>
	/// Creates a new watercraft at the start of introPath, facing the path's second point, then
	/// loads it and gives it its orders.
	/// </summary>
	internal ServerUnit CallLandingCraft(UnitPrototype watercraftProto, SplineData introPath, SplineData turnPath, SplineData outroPath, DeliveryFlags flags,
		UnitCommand.UnitCommandDelegate arriveDelegate = null, UnitCommand.UnitCommandDelegate unloadDelegate = null, List<ServerUnit> cargoUnits = null)
	{
		//Side effects included
		Vector3 pos = introPath.GetVertebra(0).point;
		Vector3 dir = (introPath.GetVertebra(1).point - pos).normalized;
		ServerUnit watercraft = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(watercraftProto, TerrainManager.AlignToGround(pos), Quaternion.FromToRotation(Vector3.forward, dir), ident);

		InternalCallLandingCraft(watercraft, introPath, turnPath, outroPath, flags, arriveDelegate, unloadDelegate, cargoUnits);
		return watercraft;
	}

	/// <summary>
	/// Works like the overload above, but reuses an existing watercraft by teleporting it to the
	/// start of the path.
	/// </summary>
	internal void CallLandingCraft(ServerUnit watercraft, SplineData introPath, SplineData turnPath, SplineData outroPath, DeliveryFlags flags,
		UnitCommand.UnitCommandDelegate arriveDelegate = null, UnitCommand.UnitCommandDelegate unloadDelegate = null, List<ServerUnit> cargoUnits = null)
	{
		//Side effects included
		Vector3 pos = introPath.GetVertebra(0).point;
		Vector3 dir = (introPath.GetVertebra(1).point - pos).normalized;
		watercraft.Teleport(TerrainManager.AlignToGround(pos), Angle.FromDir(dir), true);

		InternalCallLandingCraft(watercraft, introPath, turnPath, outroPath, flags, arriveDelegate, unloadDelegate, cargoUnits);
	}

	/// <summary>
	/// Loading takes two passes: ground vehicles go to the cargo manager and infantry to the crew
	/// manager. Each pass stops at the first unit of its kind that does not fit, so later units of
	/// that kind are left out. Units of any other kind are ignored.
	/// </summary>
	private void InternalCallLandingCraft(ServerUnit watercraft, SplineData introPath, SplineData turnPath, SplineData outroPath, DeliveryFlags flags,
		UnitCommand.UnitCommandDelegate arriveDelegate, UnitCommand.UnitCommandDelegate unloadDelegate, List<ServerUnit> cargoUnits)
	{
		bool team = Utils.HasFlag(flags, DeliveryFlags.TeamShare);
		int numUnits = cargoUnits == null ? 0 : cargoUnits.Count;
		CargoManager cm = watercraft.cargoManager;
		CrewManager crm = watercraft.crewManager;

		for (int unitID = 0; unitID < numUnits; unitID++)
		{
			if (!cargoUnits[unitID].IsGroundVehicle())
				continue;

			if (!cm.CanStoreThisUnit(cargoUnits[unitID], team))
				break;

			cm.StoreUnit(cargoUnits[unitID], team);
		}

		for (int unitID = 0; unitID < numUnits; unitID++)
		{
			if (!cargoUnits[unitID].IsInfantry())
				continue;

			if (!crm.CanStoreThisUnit(cargoUnits[unitID]))
				break;

			crm.LoadUnit(cargoUnits[unitID], -1, true);
		}

		//Order the unit to follow the path
		UnitCommand c = new UnitCommand(UnitCommandType.FollowSpline);
		c.spline = introPath;
		if (Utils.HasFlag(flags, DeliveryFlags.FullSpeed))
			c.flags |= CommandFlags.Cruise;
		// arriveDelegate ends up only on the last leg that exists, in the order intro, turn,
		// outro. It is removed from the earlier commands each time a later leg is added.
		c.CompletionDelegate = arriveDelegate;
		watercraft.ExecuteCommand(c, /*notifyClient*/true);

		//Queue deploy cargo command
		UnitCommand deployCommand = new UnitCommand(UnitCommandType.DeployCargo);
		deployCommand.spline = introPath;	//Need to specify, even if the unit is not used afterwards, because the converor belt script needs it
		deployCommand.CompletionDelegate += unloadDelegate;
		watercraft.QueueCommand(deployCommand);

		//Queue moving to the turn path
		UnitCommand lastc = null;
		if (turnPath != null)
		{
			lastc = new UnitCommand(UnitCommandType.FollowSpline);
			lastc.spline = turnPath;
			// The turn leg is driven in forced reverse and carries the Deploy flag.
			lastc.reverseMode = ReverseMode.ForceReverse;
			lastc.flags = CommandFlags.Deploy;
			c.CompletionDelegate -= arriveDelegate;
			lastc.CompletionDelegate += arriveDelegate;
			watercraft.QueueCommand(lastc);
		}

		//Queue following the outro path
		if (outroPath != null)
		{
			UnitCommand outroCommand = new UnitCommand(UnitCommandType.FollowSpline);
			outroCommand.spline = outroPath;
			c.CompletionDelegate -= arriveDelegate;
			if (lastc != null)
				lastc.CompletionDelegate -= arriveDelegate;
			outroCommand.CompletionDelegate += arriveDelegate;
			watercraft.QueueCommand(outroCommand);
		}

		if (Utils.HasFlag(flags, DeliveryFlags.DestroyOnDone))
		{
			c = new UnitCommand(UnitCommandType.EraseSelf);
			watercraft.QueueCommand(c);
		}
	}

	/// <summary>
	/// Static completion handler that finds the aircraft's owning player and passes control to it.
	/// Nothing happens when no player matches.
	/// </summary>
	internal static void OnAirstrikeComplete(ServerUnit executor, UnitCommand command)
	{
		Player player = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(executor.state.player);
		if (player)
		{
			player.OnAircraftReturned(executor, command);
		}
	}

	/// <summary>
	/// Returns one aircraft to reserve, and also to supply when the finishing command carries
	/// GiveBackAircraftSupply. It then destroys the aircraft and rechecks its team for defeat.
	/// </summary>
	internal void OnAircraftReturned(ServerUnit unit, UnitCommand command)
	{
		activeAircrafts.Remove(unit);
		aircraftsCalledBack.Remove(unit);
		AircraftType aircraftType = unit.aircraftType;
		aircraftReserve[(int)aircraftType]++;
		// return supply
		if (Utils.HasFlag(command.flags2, CommandFlags2.GiveBackAircraftSupply))
		{
			aircraftSupply[(int)aircraftType]++;
		}
		unit.DestroyUnit(false);
		MonoBehaviourSingleton<MissionHelper>.instance.CheckTeamDefeat(unit.team);
	}

	/// <summary>
	/// The cap is the capture-the-flag maximum, lowered by the domination budget threshold when
	/// that helper exists. Prestige is clamped between 0 and the cap, and any overflow goes to the
	/// helper. Example: 1000 minus 200 gives a cap of 800, so 750 plus 100 stores 800 and passes an
	/// excess of 50.
	/// </summary>
	internal void AddPrestige(int value)
	{
		int maxAllowedPrestige = this.dominationAirSupport != null
			? MultiplayerPrototype.instance.captureTheFlag.maxPrestige - this.dominationAirSupport.CurrentBudgetThreshold
			: MultiplayerPrototype.instance.captureTheFlag.maxPrestige;

		int excess = this.prestige + value - maxAllowedPrestige;
		this.prestige = Mathf.Clamp(this.prestige + value, 0, maxAllowedPrestige);

		if (this.dominationAirSupport != null)
		{
			this.dominationAirSupport.AddPrestige(value, excess > 0 ? excess : 0);
		}
	}

	/// <summary>
	/// Moves the server to the other row and zeroes it, leaving the previous row's totals for
	/// client reads until the next switch.
	/// </summary>
	internal void ResetUnitCounts()
	{
		serverUnitCounters = (serverUnitCounters + 1) % 2;

		for (int i = 0; i < (int)UnitLimitType.NumTypes; i++)
		{
			unitCountersDoubleBuffered[serverUnitCounters, i] = 0;
		}
	}

	internal void RegisterUnits(UnitLimitType type, int count)
	{
		unitCountersDoubleBuffered[serverUnitCounters, (int)type] += count;
	}

	internal int GetAllUnitCount()
	{
		return unitCountersDoubleBuffered[0, (int)UnitLimitType.AllUnits];
	}

	/// <summary>
	/// The room left is the limit minus the AllUnits total in that row. Example: a limit of 100
	/// with 95 counted allows a count of 5 but not 6.
	/// </summary>
	private bool CheckAgainstUnitLimit(int bufferIdx, int count, int countLimit)
	{
		int actualCountLimit = countLimit - unitCountersDoubleBuffered[bufferIdx, (int)UnitLimitType.AllUnits];
		return count <= actualCountLimit;
	}

	internal bool ServerCheckAgainstUnitLimit(int count, int countLimit)
	{
		return CheckAgainstUnitLimit(serverUnitCounters, count, countLimit);
	}

	internal bool ClientCheckAgainstUnitLimit(int count, int countLimit)
	{
		// Clients read the row the server is not currently filling, so they see a finished total.
		int bufferIdx = (serverUnitCounters + 1) % 2;
		return CheckAgainstUnitLimit(bufferIdx, count, countLimit);
	}

	internal int ClientGetUnitCount()
	{
		int bufferIdx = (serverUnitCounters + 1) % 2;
		return unitCountersDoubleBuffered[bufferIdx, (int)UnitLimitType.AllUnits];
	}

	/// <summary>
	/// Retrieve a summary object for display in debug dialogs.
	/// </summary>
	public object[] GetSkirmishSummary()
	{
		return new object[]
		{
			this.ident, this.control, string.Format("{0} / {1}", GetAllUnitCount(), MonoBehaviourSingleton<GameLogic>.instance.unitCountLimit),
			this.PrestigeAvailable, dominationAirSupport != null ? dominationAirSupport.CurrentBudget.ToString() : "-",				
			this.SkirmishAI is NormalSkirmishAI ? (this.SkirmishAI as NormalSkirmishAI).GetCurrentTierIndexForPlayer(this).ToString(): "-"
		};
	}

	/// <summary>
	/// Does nothing when the AI's event list has no parameters for the event type. Otherwise every
	/// call adds a new tracking entry and raises the event's tracking count, even if this player
	/// already tracks that event.
	/// </summary>
	public void TryAddTrackedEvent(SkirmishEvent skirmishEvent)
	{
		// add the event params to the player
		SkirmishEventParams eventParams = SkirmishAIBehaviour.eventList.GetEventParamsByType(skirmishEvent.EventType);
		// the Skirmish AI must have the event params for such a type added in it's event list (through inspector or C#) - otherwise the debug will result in a null return
		if(eventParams == null)
		{
			return;
		}

		TrackedSkirmishEvent newTrackedEvent = new TrackedSkirmishEvent (this, skirmishEvent, eventParams);
		TrackedSkirmishEvents.Add(newTrackedEvent);
		skirmishEvent.TrackingPlayerCount++;
	}

	/// <summary>
	/// The decrement matches the increment in TryAddTrackedEvent. When the last tracking player
	/// lets go, the event is removed from the global event manager.
	/// </summary>
	public void RemoveTrackedEvent(TrackedSkirmishEvent trackedEvent)
	{
		trackedSkirmishEvents.Remove(trackedEvent);
		trackedEvent.Event.TrackingPlayerCount--;

		if (trackedEvent.Event.TrackingPlayerCount == 0)
		{
			MonoBehaviourSingleton<GameLogic>.instance.skirmishEventManager.RemoveEvent(trackedEvent.Event);
		}
	}

	/// <summary>
	/// Weighted pick: a random value between 0 and the total weight selects the first event whose
	/// running sum reaches it, and the last event catches any rounding overshoot. Example: with
	/// weights 1 and 3, a draw of 2.5 passes the first and picks the second. An empty list returns
	/// null.
	/// </summary>
	public T GetRandomTrackedEvent<T>(List<T> events) where T : TrackedSkirmishEvent
	{
		T randomTrackedEvent = null;

		float eventWeightSum = events.Sum(e => e.CurrentWeight);
		float randomWeight = ServerRandom.Range(0.0f, eventWeightSum);
		float currentWeight = 0.0f;
		for (int i = 0; i < events.Count; i++)
		{
			currentWeight += events[i].CurrentWeight;

			if (randomWeight <= currentWeight || i == events.Count-1)
			{
				randomTrackedEvent = events[i];
				break;
			}
		}

		if (randomTrackedEvent == null)
		{
			randomTrackedEvent = events.FirstOrDefault();
		}

		return randomTrackedEvent;
	}

	/// <summary>
	/// Returns unhandled events that some aircraft type can handle, limited to the given types. A
	/// null list allows any type.
	/// </summary>
	internal List<TrackedSkirmishEvent> GetUnhandledAircraftEvents(Player player, List<AircraftType> aircraftTypes = null)
	{
		return trackedSkirmishEvents.Where(te => te.Event.IsBeingHandled == false &&
			te.Event.HandledByAircraftType != AircraftType.Invalid &&
			(aircraftTypes == null || aircraftTypes.Contains(te.Event.HandledByAircraftType))).ToList();
	}

	/// <summary>
	/// Keeps only the events whose aircraft type can be called right now without expanding the
	/// budget, checking each distinct type once. It then picks one by weight, or returns null when
	/// none remain.
	/// </summary>
	public SkirmishEvent GetRandomAircraftEvent(List<AircraftType> availableAircrafts)
	{
		var airTrackedEvents = GetUnhandledAircraftEvents(this, availableAircrafts);
		if (airTrackedEvents.Count == 0)
		{
			return null;
		}

		var eventAircraftTypes = airTrackedEvents.Select(ae => ae.Event.HandledByAircraftType).Distinct();
		var eventsToRemove = new List<TrackedSkirmishEvent>();

		foreach (var eventAircraftType in eventAircraftTypes)
		{
			if (global::SkirmishAI.CheckAirSupportAvailability(this, eventAircraftType, canExpandBudget: false) == false)
			{
				eventsToRemove.AddRange(airTrackedEvents.Where(ae => ae.Event.HandledByAircraftType == eventAircraftType));
			}
		}

		// remove events that require not available air supports
		airTrackedEvents.RemoveAll(ae => eventsToRemove.Contains(ae));

		var trackedEvent = GetRandomTrackedEvent(airTrackedEvents);

		return trackedEvent == null ? null : trackedEvent.Event;
	}
}
