
using LOC = GE07LocalizedStrings;


/// <summary>
/// Data for the mission: unit prototypes and the shared convoy counters used by the objective
/// logic.
/// </summary>
public class GE07 : Mission
{
	public bool defeat;
	        
	public UnitPrototype usJackson = null;  //p2
	public UnitPrototype usHellcat = null;
	public UnitPrototype usSherman = null;

	public UnitPrototype gbChurchill = null;//p7
	public UnitPrototype gbFirefly = null;
	public UnitPrototype gbCromwell = null;

	public UnitPrototype geSturmtiger = null;

	public bool obj4started = false;
	public bool atLeastOneEscaped = false;

	/// <summary>
	/// convoy members
	/// </summary>
	public UnitPrototype[] convoy1prototype = { 
		null, null, null, 
		null, null, null,
		null, null, null, 
		null, null, null, 
		null
	};
	public UnitPrototype[] convoy2prototype = {
		null,
		null, null, null, 
		null, null, null,
		null, null, null, 
		null, null, null, 
		null
	};
	/// <summary>
	/// There are 13, 14 and 5 trucks in convoys 1, 2 and 3, making 32 in all. Success also needs
	/// convoyMembers to equal this total.
	/// </summary>
	public UnitPrototype[] convoy3prototype = { 
		null,
		null, null, null, 
		null
	};

	/// <summary>
	/// total number of truck that convoyed
	/// </summary>
	public int convoyMembers = 32;

	/// <summary>
	/// truck destroied by player before reaching to final dstination "L_convoy1-2exit, L_convoy3exit"
	/// </summary>
	public int convoyTruckDied = 0;

	/// <summary>
	/// truck survived to reach final dstination "L_convoy1-2exit, L_convoy3exit"
	/// </summary>
	public int convoyTruckSaved = 0;

	/// <summary>
	/// truck alive both, at destination and on map
	/// </summary>
	public int convoyTruckAlive = 0;

	/// <summary>
	/// how many trucks should survive
	/// </summary>
	public int mustSurviveNumber = 5;

	public UnitPrototype geIGTanks = null;
	int geIGTanksLeft = 50;

	public UnitPrototype geRifle = null;
	public UnitPrototype geConvoyTruck = null;
}
