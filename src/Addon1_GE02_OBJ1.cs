/*
 * Runs the first defensive objective of the Addon1_GE02 mission. The player attacks two enemy
 * flanks, and once every group on either flank list kept by the mission is wiped out, enemy heavy
 * teams move up to cover a scripted withdrawal. The ending is a state machine in obj1EndingState,
 * pushed forward in turn by timers and by chatter callbacks: it plays voice lines, fires each
 * super-artillery unit in random order, then stands the guns down and hands off to
 * Addon1_GE02_OBJ2. OnStart must run first, since it caches the mission and fills the artillery
 * list the barrage uses.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Kite;

[Serializable]
public class Addon1_GE02_OBJ1 : ObjectiveLogic {
	Addon1_GE02 m;
	Marker obj1LeftMarker;
	Marker obj1RightMarker;
	/// <summary>
	/// Step of the ending: 0 plays the opening lines, 1 fires one artillery unit per obj1Ending
	/// tick, and 2 stands the artillery down.
	/// </summary>
	int obj1EndingState= 0;
	Marker[] moveBackMarkers;
	ServerUnit artilleryShooting;
	/// <summary>
	/// Artillery units not yet fired in this ending; each firing tick removes one.
	/// </summary>
	List<ServerUnit> superArtilleryUnits;
	bool defenseLineBrokenChatter;
	/// <summary>
	/// Set to 1 once the ending starts, after which wipe-outs are ignored so the ending cannot
	/// start twice.
	/// </summary>
	int obj1State=0;
	
	public override void OnStart(){
		m = (Addon1_GE02)MonoBehaviourSingleton<Mission>.instance;
		
		MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled= true;
		m.OnObjectiveActivated(objective);
		m.ivanhoeReshootTime= 160;
		// A new list filled from the mission's group, so removing fired units does not touch the
		// group itself.
		superArtilleryUnits= new List<ServerUnit>();
		moveBackMarkers= new Marker[4];
		foreach(ServerUnit superUnit in m.superArtillery.units){
			superArtilleryUnits.Add(superUnit);
		}
		obj1LeftMarker= objective.AddMarker("L_obj1_leftSide", MarkerType.Attack, MarkerSize.Large);
		obj1RightMarker= objective.AddMarker("L_obj1_rightSide", MarkerType.Attack, MarkerSize.Large);
	}
	
	/// <summary>
	/// Only heavy teams that still have active units are revealed; the 10-second obj1Ending timer
	/// at the end enters state 0 of OnTimerEnded.
	/// </summary>
	void initiateObjEnding(){
		
		GetUnitGroup("G_detectorDummies_firstRetreat").ShowUnitGroup(true);
		foreach(UnitGroup ugGrp in GameLogic.instance.unitGroups.Values){
			if(ugGrp.GetActiveUnitCount() <= 0){
				continue;
			}
			if(ugGrp.name.Contains("obj1_heavyTeam")){
				ugGrp.ShowUnitGroup(true);
			}
		}
		AttackMoveToLocation("G_obj1_heavyTeam_1", "L_obj1_retreatArtillery_1");
		AttackMoveToLocation("G_obj1_heavyTeam_2", "L_obj1_retreatArtillery_2");
		AttackMoveToLocation("G_obj1_heavyTeam_3", "L_obj1_retreatArtillery_3");
		AttackMoveToLocation("G_obj1_heavyTeam_4", "L_obj1_retreatArtillery_4");
		AttackMoveToLocation("G_obj1_heavyTeam_5", "L_obj1_retreatArtillery_5");
		AttackMoveToLocation("G_obj1_heavyTeam_6", "L_obj1_retreatArtillery_7");
		AttackMoveToLocation("G_obj1_heavyTeam_7", "L_obj1_retreatArtillery_8");
		AttackMoveToLocation("G_obj1_heavyTeam_8", "L_obj1_retreatArtillery_10");
		obj1LeftMarker.Destroy();
		obj1RightMarker.Destroy();
		StartTimer("obj1Ending", 10);
	}
	
	/// <summary>
	/// Runs from the initiateRetreat timer. Each active obj1 group that is not a minefield is
	/// registered as retreating and made dumb. Its towed anti-tank guns and sandbag installations
	/// are emptied of crews, and each unit then moves to the retreat point of whichever of the
	/// three zones holds it. Units inside none of the zones get no order.
	/// </summary>
	void initiateRetreat(){
		
		Location leftSide= GetLocation("L_obj1_left");
		Location middle= GetLocation("L_obj1_middle");
		Location rightSide= GetLocation("L_obj1_right");
		foreach(UnitGroup ugrp in GameLogic.instance.unitGroups.Values){
			if(ugrp.GetActiveUnitCount() <= 0 || ugrp.name.Contains("mine")){
				continue;
			}
			
			if(ugrp.name.Contains("obj1")){
				m.retreatingTeams.Add(ugrp);
				ChangeUnitGroupType(ugrp.name, UnitGroup.UnitGroupType.Dumb);
				for(int i= ugrp.units.Count-1;  i>=0;  i--){
					if(ugrp.units[i].prototype.subtype == Subtype.TowedAntiTank 
						|| ugrp.units[i].prototype.subtype == Subtype.SandbagInstallation){
						ugrp.units[i].crewManager.UnloadAllUnit(null, UnitState.Stance.Standing);
					}
				}
				foreach(ServerUnit su in ugrp.units){
					if(leftSide.IsInLocation(su))
						MoveToLocation(su, "L_obj1_retretTo_left");
					else if(middle.IsInLocation(su))
						MoveToLocation(su, "L_obj1_retretTo_middle");
					else if(rightSide.IsInLocation(su))
						MoveToLocation(su, "L_obj1_retretTo_right");
				}
			}
		}
	}
	
	public override void OnServerUpdate(){
		
		if( m.serverFrameCount % 20==0){
			
		}
	}
	
	public override void OnUnitGroupWipedOut(UnitGroup unitGroup){

		if(obj1State > 0)
			return;

		// Plays once, for the first wiped group whose name contains obj1_def.
		if( !defenseLineBrokenChatter && unitGroup.name.Contains("obj1_def")){
			defenseLineBrokenChatter= true;
			MissionChatter(Portrait.GE_Rifleman, "a1_ge02_rifle02" );
		}
			
		
		if(m.obj1LeftSide.Contains(unitGroup)){
			m.obj1LeftSide.Remove(unitGroup);
		}
		if( m.obj1RightSide.Contains(unitGroup) ){
			m.obj1RightSide.Remove(unitGroup);
		}
		// Emptying either flank is enough, so clearing one side ends the objective.
		if(m.obj1LeftSide.Count <= 0 || m.obj1RightSide.Count <= 0){

			initiateObjEnding();
			obj1State= 1;
		}
	
	}

	public override void OnTimerEnded(string timer){

			if(timer == "obj1Ending"){
				// Case 0 starts no timer; the next tick is armed in OnChatterEnded when
				// a1_ge02_cmdr06 finishes.
				switch(obj1EndingState){
					case 0:
						MissionChatter(Portrait.GE_Rifleman, "ge05_soldier01", 0f, 2f, MissionVoiceMode.Normal);
						MissionChatter(Portrait.GE_Commander, "a1_ge02_cmdr06" );
						obj1EndingState= 1;
						break;
					case 1:
						// The counts match only on the first firing tick, before any unit is
						// removed, so the sergeant line and the 15-second retreat timer happen
						// once.
						if(superArtilleryUnits.Count == m.superArtillery.units.Count){

							MissionChatter(Portrait.GE_Sergeant, "a1_ge02_srgnt08");
							StartTimer("initiateRetreat", 15f);
						}
						artilleryShooting= superArtilleryUnits[Kite.ServerRandom.Range(0,superArtilleryUnits.Count)];
						string currZone= m.artilleryFisrtPhase[artilleryShooting];

						superArtilleryUnits.Remove(artilleryShooting);

						artilleryShooting.state.isDumb= false;
						AttackGroundToLocation(artilleryShooting, currZone);
						// Example: with three units, the ticks fire them 0.8–1.5 seconds apart,
						// and the third tick sets a 15-second wait before state 2.
						if(superArtilleryUnits.Count > 0){
							StartTimer("obj1Ending", Kite.ServerRandom.Range(.8f,1.5f));
						}
						else{
							StartTimer("obj1Ending", 15);
							obj1EndingState= 2;
						}
						
						break;
					case 2:

						MissionChatter(Portrait.GE_Commander, "a1_ge02_cmdr13");
						foreach(ServerUnit superArtilleryUnit in m.superArtillery.units){
							StopUnit(superArtilleryUnit);
										
							superArtilleryUnit.state.isDumb= true;
						}					
						break;
				}
			}
			else if(timer == "initiateRetreat"){
				initiateRetreat();
			}

	}

	/// <summary>
	/// After cmdr06, the fallback markers appear and firing starts 20 seconds later. After cmdr13,
	/// the objective succeeds, OBJ2 is created and reinforcements arrive.
	/// </summary>
	public override void OnChatterEnded(){

		string currChatterCode= MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

		if(currChatterCode == "a1_ge02_cmdr06"){

			StartTimer("obj1Ending", 20);
			UpdateObjectiveText("a1_ge02_fallback");
			// Creates markers L_obj1_moveBack_1 through _4, one per slot of the array made in
			// OnStart.
			for(int i=0; i<= moveBackMarkers.Length-1; i++){
				moveBackMarkers[i]= objective.AddMarker("L_obj1_moveBack_"+(i+1), MarkerType.Move, MarkerSize.Large);
			}
		}
		if(currChatterCode == "a1_ge02_cmdr13"){
			CreateObjective<Addon1_GE02_OBJ2>("a1_ge02_obj02");

			StartTimer("disableObj1RetreatLoc", 15);
			GetUnitGroup("G_detectorDummies_firstRetreat").ShowUnitGroup(false);
			for(int i=0; i<= moveBackMarkers.Length-1; i++){
				moveBackMarkers[i].Destroy();
			}
			SetObjectiveSuccess();

			UpdateObjectiveText("a1_ge02_obj01");

			GetUnitGroup("G_player1_Reinforcement_1").ShowUnitGroup(true);
			MoveToLocation("G_player1_Reinforcement_1", "L_player1_StarterLoc", MoveMode.Normal, null, -1);

			DestroyObjective();
		}

	}
	
	/// <summary>
	/// Only the left-side groups are zeroed, because the wipe-out handler needs just one emptied
	/// side to start the ending.
	/// </summary>
	public override void OnSkipObjective(){
		foreach(UnitGroup ugGrp in m.obj1LeftSide){
			
			foreach(ServerUnit su in ugGrp.units){
					
				su.state.hp= 0;
			}
		}
	}
}
