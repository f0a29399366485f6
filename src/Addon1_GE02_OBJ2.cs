/*
 * Runs the second defensive objective of Addon1_GE02, which Addon1_GE02_OBJ1 creates when its
 * ending completes. It follows the same pattern across three fronts. OnStart reveals the obj2
 * defenders, holding back the heavy teams, and raises the level limits. When any of the mission's
 * left, middle or right group lists is emptied, heavy teams move to cover, and obj2EndingState
 * steps through voice lines, a barrage by each super-artillery unit in random order, and a
 * stand-down. When chatter a1_ge02_cmdr08 finishes, Addon1_GE02_OBJ3 is created and this objective
 * is removed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Kite;

[Serializable]
public class Addon1_GE02_OBJ2 : ObjectiveLogic {
	Addon1_GE02 m;
	
	Marker defLeftMarker;
	Marker defMiddleMarker;
	Marker defRightMarker;
	Marker[] moveBackLoc;
	
	/// <summary>
	/// Step of the ending: 0 plays the opening lines, 1 fires one artillery unit per obj2Ending
	/// tick, and 2 stands the artillery down.
	/// </summary>
	int obj2EndingState= 0;
	ServerUnit artilleryShooting;
	/// <summary>
	/// Copy of the mission's super-artillery units; each firing tick removes one, so the list holds
	/// those still to fire.
	/// </summary>
	List<ServerUnit> superArtilleryUnits;
	/// <summary>
	/// Set to 1 once the ending starts, after which wipe-outs are ignored.
	/// </summary>
	int obj2State=0;
	
	public override void OnStart(){

		m = (Addon1_GE02)MonoBehaviourSingleton<Mission>.instance;
		m.ivanhoeReshootTime= 140;
		m.OnObjectiveActivated(objective);

		defLeftMarker= objective.AddMarker("L_obj2_leftSide", MarkerType.Attack, MarkerSize.Large);
		defMiddleMarker= objective.AddMarker("L_obj2_middleSide", MarkerType.Attack, MarkerSize.Large);
		defRightMarker= objective.AddMarker("L_obj2_rightSide", MarkerType.Attack, MarkerSize.Large);

		superArtilleryUnits= new List<ServerUnit>();
		moveBackLoc= new Marker[4];
		foreach(ServerUnit superUnit in m.superArtillery.units){
			superArtilleryUnits.Add(superUnit);
		}

		foreach(UnitGroup ugGrp in GameLogic.instance.unitGroups.Values){
			if(ugGrp.GetActiveUnitCount() <= 0){
				continue;
			}
			// The heavy teams stay hidden here until initiateObjEnding reveals them at the start
			// of the withdrawal.
			if(ugGrp.name.Contains("obj2") && ! ugGrp.name.Contains("heavyTeam") ){
				ugGrp.ShowUnitGroup(true);
			}
		}
		
		IncreaseLevelLimits();
	}
	
	public override void OnServerUpdate(){
		
		if( m.serverFrameCount % 20==0){
			
		}
	}

	/// <summary>
	/// Reveals the detector dummies and the active obj2 heavy teams, orders seven heavy teams to
	/// the retreat artillery points, and removes the three attack markers. It then arms the first
	/// obj2Ending tick in 10 seconds.
	/// </summary>
	void initiateObjEnding(){
		
		GetUnitGroup("G_detectorDummies_secondRetreat").ShowUnitGroup(true);
		foreach(UnitGroup ugGrp in GameLogic.instance.unitGroups.Values){
			if(ugGrp.GetActiveUnitCount() <= 0){
				continue;
			}
			if(ugGrp.name.Contains("obj2_heavyTeam")){
				ugGrp.ShowUnitGroup(true);
			}
		}
		
		AttackMoveToLocation("G_obj2_heavyTeam_1", "L_obj2_retreatArtillery_1");
		AttackMoveToLocation("G_obj2_heavyTeam_2", "L_obj2_retreatArtillery_2");
		AttackMoveToLocation("G_obj2_heavyTeam_3", "L_obj2_retreatArtillery_3");
		AttackMoveToLocation("G_obj2_heavyTeam_4", "L_obj2_retreatArtillery_4");
		AttackMoveToLocation("G_obj2_heavyTeam_5", "L_obj2_retreatArtillery_5");
		AttackMoveToLocation("G_obj2_heavyTeam_6", "L_obj2_retreatArtillery_6");
		AttackMoveToLocation("G_obj2_heavyTeam_7", "L_obj2_retreatArtillery_7");
		
		defLeftMarker.Destroy();
		defMiddleMarker.Destroy();
		defRightMarker.Destroy();
		
		StartTimer("obj2Ending", 10);
	}
	
	/// <summary>
	/// Runs from the initiateRetreat timer. Each active obj2 group that is not a minefield is
	/// marked as retreating and made dumb, and its towed anti-tank guns and sandbag installations
	/// lose their crews. Each unit then heads to the retreat point of the zone it stands in. Units
	/// outside all three zones are left without orders.
	/// </summary>
	void initiateRetreat(){
		
		Location leftSide= GetLocation("L_obj2_left");
		Location middle= GetLocation("L_obj2_middle");
		Location rightSide= GetLocation("L_obj2_right");
		foreach(UnitGroup ugrp in GameLogic.instance.unitGroups.Values){
			if(ugrp.GetActiveUnitCount() <= 0 || ugrp.name.Contains("mine")){
				continue;
			}
			
			if(ugrp.name.Contains("obj2")){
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
						MoveToLocation(su, "L_obj2_retretTo_left");
					else if(middle.IsInLocation(su))
						MoveToLocation(su, "L_obj2_retretTo_middle");
					else if(rightSide.IsInLocation(su))
						MoveToLocation(su, "L_obj2_retretTo_right");
				}
			}
		}
	}
	
	public override void OnUnitGroupWipedOut(UnitGroup unitGroup){
		

		if(obj2State > 0)
			return;

		// A group is removed from whichever front lists hold it, so one wipe-out can shrink more
		// than one list.
		if(m.obj2LeftSide.Contains(unitGroup)){
			m.obj2LeftSide.Remove(unitGroup);
		}

		if(m.obj2Middle.Contains(unitGroup)){
			m.obj2Middle.Remove(unitGroup);
		}
		if(m.obj2RightSide.Contains(unitGroup)){
			m.obj2RightSide.Remove(unitGroup);
		}

		// Emptying any one of the three fronts starts the ending.
		if(m.obj2LeftSide.Count <= 0 || m.obj2Middle.Count <= 0 || m.obj2RightSide.Count <= 0){
			initiateObjEnding();
			obj2State= 1;
		}

		
	}
	
	public override void OnTimerEnded(string timer){
		if(timer == "obj2Ending"){
			
			// Case 0 starts no timer; OnChatterEnded arms the next tick 15 seconds after
			// a1_ge02_cmdr07 finishes.
			switch(obj2EndingState){
				
				case 0:
					
					MissionChatter(Portrait.GE_Rifleman, "ge05_soldier04", 0f, 2f, MissionVoiceMode.Normal);					
					MissionChatter(Portrait.GE_Commander, "a1_ge02_cmdr07");
					obj2EndingState= 1;
					break;
				case 1:
					// True only on the first firing tick, before any unit is removed, so the
					// sergeant line and the 20-second retreat timer happen once.
					if(superArtilleryUnits.Count == m.superArtillery.units.Count){
						
						MissionChatter(Portrait.GE_Sergeant, "a1_ge02_srgnt09");
						StartTimer("initiateRetreat", 20);
					}
					artilleryShooting= superArtilleryUnits[ServerRandom.Range(0,superArtilleryUnits.Count)];
					string currZone= m.artillerySecondPhase[artilleryShooting];
					
					superArtilleryUnits.Remove(artilleryShooting);
					
					artilleryShooting.state.isDumb= false;
					AttackGroundToLocation(artilleryShooting, currZone);
					// Example: with four units, ticks two to four follow at 0.8–1.5 second gaps,
					// and the last one sets a 15-second wait before state 2.
					if(superArtilleryUnits.Count > 0){
						
						StartTimer("obj2Ending",  ServerRandom.Range(.8f,1.5f));
					}
					else{
						StartTimer("obj2Ending", 15);
						obj2EndingState= 2;
					}
					break;	
				case 2:
					// When this line finishes, OnChatterEnded hands off to the next objective.
					MissionChatter(Portrait.GE_Commander, "a1_ge02_cmdr08");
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
	/// After cmdr07, the fallback markers appear and firing begins. After cmdr08, this objective
	/// succeeds, OBJ3 is created and reinforcements move to the start location.
	/// </summary>
	public override void OnChatterEnded(){

		string currChatterCode= MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

		if(currChatterCode == "a1_ge02_cmdr07"){

			StartTimer("obj2Ending", 15);
			UpdateObjectiveText("a1_ge02_fallback");
			// Creates markers L_obj2_moveBack_1 through _4 to fill the four slots made in OnStart.
			for(int i=0; i<= moveBackLoc.Length-1; i++){
				moveBackLoc[i]= objective.AddMarker("L_obj2_moveBack_"+(i+1), MarkerType.Move, MarkerSize.Large);
			}
		}
		if(currChatterCode == "a1_ge02_cmdr08"){
			CreateObjective<Addon1_GE02_OBJ3>("a1_ge02_obj03");
			StartTimer("disableObj2RetreatLoc", 15);
			GetUnitGroup("G_detectorDummies_secondRetreat").ShowUnitGroup(false);
			// These markers exist only if cmdr07 finished earlier and filled the array.
			for(int i=0; i<= moveBackLoc.Length-1; i++){
				moveBackLoc[i].Destroy();
			}

			UpdateObjectiveText("a1_ge02_obj02");
			SetObjectiveSuccess();

			GetUnitGroup("G_player1_Reinforcement_2").ShowUnitGroup(true);
			MoveToLocation("G_player1_Reinforcement_2", "L_player1_StarterLoc", MoveMode.Normal, null, -1);
			DestroyObjective();
		}
	}
	
	/// <summary>
	/// Only the left-side groups are zeroed, because one empty front is enough for the wipe-out
	/// handler to start the ending.
	/// </summary>
	public override void OnSkipObjective(){
		foreach(UnitGroup ugGrp in m.obj2LeftSide){
			
			foreach(ServerUnit su in ugGrp.units){
					
				su.state.hp= 0;
			}
		}
	}
}
