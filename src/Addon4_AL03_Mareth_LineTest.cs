/*
 * Scripts a player-side test run of a mission by reacting to game callbacks instead of taking
 * input. OnServerStart caches five named unit groups and switches on the test locations. Each
 * later handler then sends those cached groups between locations. Objective creation starts each
 * leg of the route, reinforcement arrival unloads transports, and units entering locations move
 * the groups on to the next point. Timed air strikes and TNT blasts run through DelayCall. Each
 * handler uses the cached lists, so OnServerStart must run before any of them.
 */
using System.Collections.Generic;
using UnityEngine;

public class Addon4_AL03_Mareth_LineTest : MissionTest
{
	/// <summary>
	/// The unit lists of the five player groups, looked up by group name once in OnServerStart and
	/// then reused by every move order below.
	/// </summary>
	List<ServerUnit> testCoreUnits;
	List<ServerUnit> testReinf1AUnits;
	List<ServerUnit> testReinf1BUnits;
	List<ServerUnit> testReinf0Units;
	List<ServerUnit> testReinf2Units;
	/// <summary>
	/// Counts ticks of OnServerUpdate's twenty-frame timer.
	/// </summary>
	int timerMission = 0;

	// Use this for initialization
	protected override void OnServerStart()
	{
		testCoreUnits = GetUnitGroup ("G_player1_Core").units;
		testReinf1AUnits = GetUnitGroup ("G_player1_reinf1A").units;
		testReinf1BUnits = GetUnitGroup ("G_player1_reinf1B").units;
		testReinf0Units = GetUnitGroup ("G_player1_reinf0").units;
		testReinf2Units = GetUnitGroup ("G_player1_reinf2").units;
		// All test locations start active, and each branch in OnUnitEnteredLocation turns its own
		// location off on the first qualifying entry.
		GetLocation ("Loc_Test_1").activeLocation = true;
		GetLocation ("Loc_Test_2").activeLocation = true;
		GetLocation ("Loc_Test_1a").activeLocation = true;
		GetLocation ("Loc_Test_2a").activeLocation = true;
		GetLocation ("Loc_Test_3").activeLocation = true;
		GetLocation ("Loc_Test_4").activeLocation = true;
		GetLocation ("Loc_Test_5").activeLocation = true;
		GetLocation ("Loc_Test_6").activeLocation = true;
		GetLocation ("Loc_Test_7").activeLocation = true;
		GetLocation ("Loc_Test_8").activeLocation = true;
		GetLocation ("Loc_Test_9").activeLocation = true;
		GetLocation ("Loc_Test_10").activeLocation = true;
		GetLocation ("Loc_Test_11").activeLocation = true;
	}

	/// <summary>
	/// The frame count is tested modulo 20, so the counter rises by one on every twentieth frame;
	/// frames 0, 20 and 40, for example, give three ticks.
	/// </summary>
	protected override void OnServerUpdate()
	{
		// Little timer for team (use for timed-based events)
		if (MonoBehaviourSingleton<GameLogic>.instance.frameCount % 20 != 0) {
			return;
		} else {
			timerMission += 1;
		}
	}

	internal override void OnObjectiveCreated(Objective obj)
	{
		// Objectives are told apart by the runtime type name of their logic object, so each branch
		// below fires only when that string matches the class name exactly.
		string objName = obj.objectiveLogic.GetType().ToString();
		if (objName=="Addon4_AL03_Mareth_Line_Obj1") {
			// The core group moves to a staging point while a named sniper walks onto Loc_Test_1,
			// and that entry lays the TNT in OnUnitEnteredLocation.
			MoveToPoint(testCoreUnits, GetLocation ("Loc_Test_1a").position);
			MoveToPoint(GetUnitByName("GB_sniper_desert (1)"), GetLocation ("Loc_Test_1").position);
		}
		if (objName=="Addon4_AL03_Mareth_Line_Obj2") {
			MoveToPoint(testCoreUnits, GetLocation ("Loc_Test_2a").position);
			MoveToPoint(GetUnitByName("GB_sniper_desert (2)"), GetLocation ("Loc_Test_2").position);
		}
		if (objName=="Addon4_AL03_Mareth_Line_Obj3") {
			AttackMoveToPoint(testCoreUnits, GetLocation ("Loc_Test_3").position);
		}
		if (objName=="Addon4_AL03_Mareth_Line_Obj4") {
			// Air strikes are staggered from the moment the objective is created: recon at 30 s,
			// tactical bomber at 45 s and recon again at 60 s. Each location is looked up only
			// when its delayed call runs.
			DelayCall (30f, () => CallAirStrike (AircraftType.Recon, GetLocation ("Loc_Obj4_1")));
			DelayCall (45f, () => CallAirStrike (AircraftType.TacBomber, GetLocation ("Loc_Obj4_2")));
			DelayCall (60f, () => CallAirStrike (AircraftType.Recon, GetLocation ("Loc_Obj4_2")));
			AttackMoveToPoint(testCoreUnits, GetLocation ("Loc_Test_4").position);
			AttackMoveToPoint(testReinf1AUnits, GetLocation ("Loc_Test_4").position);
			AttackMoveToPoint(testReinf1BUnits, GetLocation ("Loc_Test_4").position);
		}
		if (objName=="Addon4_AL03_Mareth_Line_Obj5") {
			// Four groups head for Loc_Test_7 while reinf2 goes to Loc_Test_8, and both of those
			// entry triggers later send the groups on to Loc_Test_9.
			AttackMoveToPoint(testCoreUnits, GetLocation ("Loc_Test_7").position);
			AttackMoveToPoint(testReinf1AUnits, GetLocation ("Loc_Test_7").position);
			AttackMoveToPoint(testReinf1BUnits, GetLocation ("Loc_Test_7").position);
			AttackMoveToPoint(testReinf0Units, GetLocation ("Loc_Test_7").position);
			AttackMoveToPoint(testReinf2Units, GetLocation ("Loc_Test_8").position);
			DelayCall (1f, () => CallAirStrike (AircraftType.Recon, GetLocation ("Loc_Obj5")));
			DelayCall (15f, () => CallAirStrike (AircraftType.TacBomber, GetLocation ("Loc_Obj5")));
			DelayCall (30f, () => CallAirStrike (AircraftType.TacBomber, GetLocation ("Loc_Obj6_2")));
			DelayCall (50f, () => CallAirStrike (AircraftType.Recon, GetLocation ("Loc_Obj6_3")));
		}
	}

	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		// Entries by units of any player other than 0 are ignored.
		if (unit.state.player != 0)
		{
			return;
		}
		if (locationName == "Loc_Test_1")
		{
			GetLocation(locationName).activeLocation = false;
			// The sniper lays TNT at the trigger's own position. The detonate command is built now
			// and captured by the delayed call, which 8 s later finds the charge by the unit name
			// "TNT".
			UnitCommand layTNT = new UnitCommand(UnitCommandType.LayTNT);
			layTNT.targetPoint = GetLocation ("Loc_Test_1").position;
			GetUnitByName ("GB_sniper_desert (1)").ExecuteCommand (layTNT);
			UnitCommand detonateTNT = new UnitCommand(UnitCommandType.DetonateTNT);
			DelayCall (8f, delegate(){
				GetUnitByName ("TNT").ExecuteCommand (detonateTNT);
			});
		}
		if (locationName == "Loc_Test_2")
		{
			GetLocation(locationName).activeLocation = false;
			UnitCommand layTNT = new UnitCommand(UnitCommandType.LayTNT);
			layTNT.targetPoint = GetLocation ("Loc_Test_2").position;
			GetUnitByName ("GB_sniper_desert (2)").ExecuteCommand (layTNT);
			UnitCommand detonateTNT = new UnitCommand(UnitCommandType.DetonateTNT);
			// The same detonate command object is issued twice, at 40 s and again at 45 s.
			DelayCall (40f, delegate(){
				GetUnitByName ("TNT").ExecuteCommand (detonateTNT);
			});
			DelayCall (45f, delegate(){
				GetUnitByName ("TNT").ExecuteCommand (detonateTNT);
			});
		}
		// The TNT branches above run before this check, so they also fire for units that have no
		// group, while every trigger below needs one.
		if (unit.unitGroup == null)
		{
			return;
		}
		if (locationName == "Loc_Test_3")
		{
			GetLocation(locationName).activeLocation = false;
		}
		if (locationName == "Loc_Test_4")
		{
			GetLocation(locationName).activeLocation = false;
			// Loc_Test_4 and Loc_Test_5 form a chain: entering one sends four groups on to the
			// next location, and reinf2 is not part of this leg.
			AttackMoveToPoint(testCoreUnits, GetLocation ("Loc_Test_5").position);
			AttackMoveToPoint(testReinf1AUnits, GetLocation ("Loc_Test_5").position);
			AttackMoveToPoint(testReinf1BUnits, GetLocation ("Loc_Test_5").position);
			AttackMoveToPoint(testReinf0Units, GetLocation ("Loc_Test_5").position);
		}
		if (locationName == "Loc_Test_5")
		{
			GetLocation(locationName).activeLocation = false;
			AttackMoveToPoint(testCoreUnits, GetLocation ("Loc_Test_6").position);
			AttackMoveToPoint(testReinf1AUnits, GetLocation ("Loc_Test_6").position);
			AttackMoveToPoint(testReinf1BUnits, GetLocation ("Loc_Test_6").position);
			AttackMoveToPoint(testReinf0Units, GetLocation ("Loc_Test_6").position);
		}
		if (locationName == "Loc_Test_6")
		{
			GetLocation(locationName).activeLocation = false;
		}
		if (locationName == "Loc_Test_7")
		{
			GetLocation(locationName).activeLocation = false;
			// The four groups wait 10 s after the first entry at Loc_Test_7 before they move on to
			// Loc_Test_9.
			DelayCall(10f, delegate(){
				AttackMoveToPoint(testCoreUnits, GetLocation("Loc_Test_9").position);
			}
			);
			DelayCall(10f, delegate(){
				AttackMoveToPoint(testReinf1AUnits, GetLocation("Loc_Test_9").position);
			}
			);
			DelayCall(10f, delegate(){
				AttackMoveToPoint(testReinf1BUnits, GetLocation("Loc_Test_9").position);
			}
			);
			DelayCall(10f, delegate(){
				AttackMoveToPoint(testReinf0Units, GetLocation("Loc_Test_9").position);
			}
			);
		}
		if (locationName == "Loc_Test_8")
		{
			GetLocation(locationName).activeLocation = false;
			AttackMoveToPoint(testReinf2Units, GetLocation("Loc_Test_9").position);
		}
		// Only a unit of G_player1_reinf2 counts at Loc_Test_9. If other groups arrive first the
		// location stays active, so the advance to Loc_Test_10 waits for reinf2.
		if (locationName == "Loc_Test_9" && unit.unitGroup.name == "G_player1_reinf2")
		{
			GetLocation(locationName).activeLocation = false;
			AttackMoveToPoint(testCoreUnits, GetLocation ("Loc_Test_10").position);
			AttackMoveToPoint(testReinf1AUnits, GetLocation ("Loc_Test_10").position);
			AttackMoveToPoint(testReinf1BUnits, GetLocation ("Loc_Test_10").position);
			AttackMoveToPoint(testReinf0Units, GetLocation ("Loc_Test_10").position);
			AttackMoveToPoint(testReinf2Units, GetLocation ("Loc_Test_10").position);
		}
		if (locationName == "Loc_Test_10")
		{
			GetLocation(locationName).activeLocation = false;
			AttackMoveToPoint(testCoreUnits, GetLocation ("Loc_Test_11").position);
			AttackMoveToPoint(testReinf1AUnits, GetLocation ("Loc_Test_11").position);
			AttackMoveToPoint(testReinf1BUnits, GetLocation ("Loc_Test_11").position);
			AttackMoveToPoint(testReinf0Units, GetLocation ("Loc_Test_11").position);
			AttackMoveToPoint(testReinf2Units, GetLocation ("Loc_Test_11").position);
			// Both strikes hit Loc_Obj6_1, recon after 1 s and the heavy bomber 16 s after it.
			DelayCall (1f, () => CallAirStrike (AircraftType.Recon, GetLocation ("Loc_Obj6_1")));
			DelayCall (17f, () => CallAirStrike (AircraftType.HeavyBomber, GetLocation ("Loc_Obj6_1")));
		}
		if (locationName == "Loc_Test_11")
		{
			GetLocation(locationName).activeLocation = false;
		}
	}

	internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinforcementGroup)
	{
		// Auto unload transport
		if (reinforcementGroup.name=="G_player1_reinf1A") {
			// When reinf1A arrives, both transports unload their passengers standing and the 1A
			// and 1B lists are sent to Loc_Test_3. The arrival of reinf1B itself has no branch
			// here.
			GetUnitByName ("GB_transp_Morris_desert_A").crewManager.UnloadAllUnit (null, UnitState.Stance.Standing);
			GetUnitByName ("GB_transp_Morris_desert_B").crewManager.UnloadAllUnit (null, UnitState.Stance.Standing);
			AttackMoveToPoint(testReinf1AUnits, GetLocation("Loc_Test_3").position);
			AttackMoveToPoint(testReinf1BUnits, GetLocation("Loc_Test_3").position);
		}
		if (reinforcementGroup.name=="G_player1_reinf0") {
			// The reinf0 transports are only unloaded here, and the group next moves when Obj5 is
			// created or when Loc_Test_4 or Loc_Test_5 is entered.
			GetUnitByName ("GB_transp_Morris_desert_1").crewManager.UnloadAllUnit (null, UnitState.Stance.Standing);
			GetUnitByName ("GB_transp_Morris_desert_2").crewManager.UnloadAllUnit (null, UnitState.Stance.Standing);
			GetUnitByName ("GB_transp_Morris_desert_3").crewManager.UnloadAllUnit (null, UnitState.Stance.Standing);
			GetUnitByName ("GB_transp_Morris_desert_4").crewManager.UnloadAllUnit (null, UnitState.Stance.Standing);
		}
		if (reinforcementGroup.name=="G_player1_reinf2") {
			AttackMoveToPoint(testReinf2Units, GetLocation("Loc_Test_8").position);
		}
	}
}
