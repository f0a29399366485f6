/*
 * Runs a timed objective in which two defend markers must be held while the west and east enemy
 * convoys are released group by group. OnStart sets obj9Timer and stateObj9 to 1 and sends
 * G_reserve toward the reserve base. OnServerUpdate then acts once every 20 server frames: first
 * the obj9Timer intro, then the wave2AttackDelay countdown, then the tankTimer release schedule.
 * Each released group raises the mission's westToWipe or eastToWipe, and wipe-out or retreat
 * events lower them. When both fronts reach zero the objective succeeds, and two later chatter
 * ends hand over to AL06_Obj10.
 */
using System;
using UnityEngine;

[Serializable]
public class AL06_Obj9 : ObjectiveLogic
{
	public override void OnStart()
	{
		this.markerObj9West = this.objective.AddMarker("L_westAttackTarget", MarkerType.Defend, MarkerSize.Large);
		this.markerObj9East = this.objective.AddMarker("L_eastAttackTarget", MarkerType.Defend, MarkerSize.Large);
		this.m = (AL06)MonoBehaviourSingleton<Mission>.instance;
		this.obj9Timer = 1;
		this.stateObj9 = 1;
		this.ShowUnitGroup("G_reserve", true);
		this.AttackMoveToLocation("G_reserve", "L_reserveBase", MoveMode.EdgeWalk, null);
	}

	public override void OnUnitEnteredLocation(string location, ServerUnit unit)
	{
	}

	/// <summary>
	/// Spawns nine Player2 infantry into groupName at createLocationName: seven geSmg, one geMg and
	/// one geRocket. Slots 0, 6, 7 and 8 get one grenade and slot 1 one anti-tank grenade; the
	/// fields are set to 1, not added to. tempUnit only keeps the references long enough to set
	/// those fields and is overwritten by the next wave.
	/// </summary>
	private void CreateGeInfantryWave(string groupName, string createLocationName)
	{
		this.tempUnit[0] = this.CreateUnit(this.m.geSmg, createLocationName, PlayerId.Player2, groupName, Mission.CreateUnitFlags.CompressedInfantryFormation);
		this.tempUnit[0].state.resources.grenade = 1;
		this.tempUnit[1] = this.CreateUnit(this.m.geSmg, createLocationName, PlayerId.Player2, groupName, Mission.CreateUnitFlags.CompressedInfantryFormation);
		this.tempUnit[1].state.resources.grenadeAT = 1;
		this.tempUnit[2] = this.CreateUnit(this.m.geSmg, createLocationName, PlayerId.Player2, groupName, Mission.CreateUnitFlags.CompressedInfantryFormation);
		this.tempUnit[3] = this.CreateUnit(this.m.geSmg, createLocationName, PlayerId.Player2, groupName, Mission.CreateUnitFlags.CompressedInfantryFormation);
		this.tempUnit[4] = this.CreateUnit(this.m.geMg, createLocationName, PlayerId.Player2, groupName, Mission.CreateUnitFlags.CompressedInfantryFormation);
		this.tempUnit[5] = this.CreateUnit(this.m.geRocket, createLocationName, PlayerId.Player2, groupName, Mission.CreateUnitFlags.CompressedInfantryFormation);
		this.tempUnit[6] = this.CreateUnit(this.m.geSmg, createLocationName, PlayerId.Player2, groupName, Mission.CreateUnitFlags.CompressedInfantryFormation);
		this.tempUnit[6].state.resources.grenade = 1;
		this.tempUnit[7] = this.CreateUnit(this.m.geSmg, createLocationName, PlayerId.Player2, groupName, Mission.CreateUnitFlags.CompressedInfantryFormation);
		this.tempUnit[7].state.resources.grenade = 1;
		this.tempUnit[8] = this.CreateUnit(this.m.geSmg, createLocationName, PlayerId.Player2, groupName, Mission.CreateUnitFlags.CompressedInfantryFormation);
		this.tempUnit[8].state.resources.grenade = 1;
	}

	/// <summary>
	/// Spawns eight Player1 infantry: four usRifle in slots 0, 4, 5 and 6, each set to one grenade,
	/// plus one usMg, one usRocket and two usMedic. Only slots 0 to 7 are written, so slot 8 still
	/// holds the last unit from CreateGeInfantryWave.
	/// </summary>
	private void CreateUsInfantryWave(string groupName, string createLocationName)
	{
		this.tempUnit[0] = this.CreateUnit(this.m.usRifle, createLocationName, PlayerId.Player1, groupName, Mission.CreateUnitFlags.CompressedInfantryFormation);
		this.tempUnit[0].state.resources.grenade = 1;
		this.tempUnit[1] = this.CreateUnit(this.m.usMg, createLocationName, PlayerId.Player1, groupName, Mission.CreateUnitFlags.CompressedInfantryFormation);
		this.tempUnit[2] = this.CreateUnit(this.m.usRocket, createLocationName, PlayerId.Player1, groupName, Mission.CreateUnitFlags.CompressedInfantryFormation);
		this.tempUnit[3] = this.CreateUnit(this.m.usMedic, createLocationName, PlayerId.Player1, groupName, Mission.CreateUnitFlags.CompressedInfantryFormation);
		this.tempUnit[4] = this.CreateUnit(this.m.usRifle, createLocationName, PlayerId.Player1, groupName, Mission.CreateUnitFlags.CompressedInfantryFormation);
		this.tempUnit[4].state.resources.grenade = 1;
		this.tempUnit[5] = this.CreateUnit(this.m.usRifle, createLocationName, PlayerId.Player1, groupName, Mission.CreateUnitFlags.CompressedInfantryFormation);
		this.tempUnit[5].state.resources.grenade = 1;
		this.tempUnit[6] = this.CreateUnit(this.m.usRifle, createLocationName, PlayerId.Player1, groupName, Mission.CreateUnitFlags.CompressedInfantryFormation);
		this.tempUnit[6].state.resources.grenade = 1;
		this.tempUnit[7] = this.CreateUnit(this.m.usMedic, createLocationName, PlayerId.Player1, groupName, Mission.CreateUnitFlags.CompressedInfantryFormation);
	}

	public override void OnServerUpdate()
	{
		// Everything below advances one step per 20 server frames, so every timer and countdown
		// here counts those ticks, not frames.
		if (this.m.serverFrameCount % 20UL == 0UL)
		{
			// obj9Timer runs from 1, set in OnStart, up to 30. The air support at 10 comes nine
			// ticks after start, and the convoy release at 30 comes twenty ticks after that.
			// Setting it to 0 at 30 stops this block for good.
			if (0 < this.obj9Timer)
			{
				this.obj9Timer++;
				if (this.obj9Timer == 10)
				{
					this.AddAirSupport(PlayerId.Player1, AircraftType.Recon, 1, 1);
					this.AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 1, 1);
					this.MissionChatter(Portrait.US_Commander, "cmd_generic06", 0f, 2f, MissionVoiceMode.Normal);
				}
				else if (this.obj9Timer == 30)
				{
					this.m.senseWest = false;
					this.m.senseEast = false;
					// Convoy members are made vulnerable again; null slots in either array are
					// skipped.
					foreach (ServerUnit serverUnit in this.m.westConvoyMember)
					{
						if (serverUnit != null)
						{
							serverUnit.state.isInvulnerable = false;
						}
					}
					foreach (ServerUnit serverUnit2 in this.m.eastConvoyMember)
					{
						if (serverUnit2 != null)
						{
							serverUnit2.state.isInvulnerable = false;
						}
					}
					// The remaining ticks are split as n / 60 and n % 60 for the objective text.
					// The countdown block below runs in this same pass, so the starting 65 (1 and
					// 5) drops at once to 64, shown as 1 and 4.
					this.minT = this.wave2AttackDelay / 60;
					this.secT = this.wave2AttackDelay % 60;
					base.UpdateObjectiveText("al06_obj08b", new object[]
					{
						this.minT,
						this.secT
					});
					this.obj9Timer = 0;
					this.stateObj9 = 2;
				}
			}
			// Counts down by one per tick. It stops once the count reaches zero, when stateObj9
			// becomes 3.
			if (this.stateObj9 == 2 && 0 < this.wave2AttackDelay)
			{
				this.wave2AttackDelay--;
				this.minT = this.wave2AttackDelay / 60;
				this.secT = this.wave2AttackDelay % 60;
				base.UpdateObjectiveText("al06_obj08b", new object[]
				{
					this.minT,
					this.secT
				});
				if (this.wave2AttackDelay == 0)
				{
					this.stateObj9 = 3;
					base.UpdateObjectiveText("al06_obj09", new object[]
					{
					});
					// The schedule block below runs in this same pass, so tankTimer reaches 2 and
					// the first west wave spawns on the tick the countdown ends.
					this.tankTimer = 1;
				}
			}
			// tankTimer is a schedule clock and each branch fires on one exact value. If a convoy
			// vehicle is already dead, its branch adds 3, 7, 10 or 16 to skip ahead. That shifts
			// which later values the clock will hit, so changing any step or skip can make later
			// branches unreachable. The westAllMovedOut and eastAllMovedOut flags silence a whole
			// front once its lead vehicle dies.
			if (0 < this.tankTimer)
			{
				this.tankTimer++;
				// The branches form one else-if chain, so at most one fires per tick. In a vehicle
				// branch, a living convoy member has its track and engine damage flags cleared and
				// joins the named group, and the Check call may undo the counter raise. Branches
				// that also spawn infantry into that group raise westToWipe or eastToWipe before
				// the alive check, since the group gets units either way. Vehicle-only branches
				// raise the counter only when the vehicle is alive.
				if (!this.westAllMovedOut && this.tankTimer == 2)
				{
					this.CreateGeInfantryWave("G_west11", "L_wcVehicleID10infSpawn");
					this.m.westToWipe++;
					if (this.m.westConvoyMember[11].IsAlive())
					{
						this.m.westConvoyMember[11].state.trackDamaged = false;
						this.m.westConvoyMember[11].state.engineDamaged = false;
						base.SetUnitGroup(this.m.westConvoyMember[11], "G_west11");
						this.CheckMainW();
					}
					else
					{
						// Dead member 11: 2 + 7 = 9, so the next tick is 10 and the move order at
						// 3 never runs. G_west11's infantry then get no order from this schedule,
						// while 15 is still reached.
						this.tankTimer += 7;
					}
				}
				else if (!this.westAllMovedOut && this.tankTimer == 3)
				{
					this.AttackMoveToLocation("G_west11", "L_W_infTarget", MoveMode.Normal, null);
				}
				else if (!this.westAllMovedOut && this.tankTimer == 15)
				{
					// Groups named G_W_... contain no "west", so neither their creation nor their
					// loss touches westToWipe.
					this.CreateGeInfantryWave("G_W_inf2", "L_wcVehicleID9infSpawn");
					this.AttackMoveToLocation("G_W_inf2", "L_W_infTarget", MoveMode.Normal, null);
					this.CreateUsInfantryWave("G_W_allySpawn1", "L_allySpawnW");
					this.AttackMoveToLocation("G_W_allySpawn1", "L_westAttackTarget", MoveMode.Normal, null);
					this.SendMinimapWarning(MinimapWarningType.Reinforcement, "L_westAttackTarget");
					this.MissionChatter(Portrait.US_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
				}
				else if (!this.westAllMovedOut && this.tankTimer == 24)
				{
					this.CreateGeInfantryWave("G_west7", "L_wcVehicleID7");
					this.m.westToWipe++;
					if (this.m.westConvoyMember[7].IsAlive())
					{
						// The infantry just spawned into G_west7 are loaded into convoy member 7.
						// If it is dead they stay on foot and still take PathW1 below.
						foreach (ServerUnit unit in base.GetUnitGroup("G_west7").units)
						{
							this.LoadUnit(unit, this.m.westConvoyMember[7]);
						}
						this.m.westConvoyMember[7].state.trackDamaged = false;
						this.m.westConvoyMember[7].state.engineDamaged = false;
						base.SetUnitGroup(this.m.westConvoyMember[7], "G_west7");
						this.CheckMainW();
					}
					else
					{
						// Dead member 7: 24 + 16 = 40, so 42 comes two ticks later instead of
						// eighteen.
						this.tankTimer += 16;
					}
					this.AttackMoveOnPath("G_west7", "PathW1", MoveMode.Normal, null);
				}
				else if (!this.westAllMovedOut && this.tankTimer == 42)
				{
					if (this.m.westConvoyMember[4].IsAlive())
					{
						this.m.westConvoyMember[4].state.trackDamaged = false;
						this.m.westConvoyMember[4].state.engineDamaged = false;
						base.SetUnitGroup(this.m.westConvoyMember[4], "G_west4");
						this.m.westToWipe++;
						this.CheckMainW();
						this.AttackMoveOnPath("G_west4", "PathW1", MoveMode.Normal, null);
					}
					else
					{
						this.tankTimer += 16;
					}
					this.CreateGeInfantryWave("G_W_inf3", "L_wcVehicleID10infSpawn");
					this.AttackMoveToLocation("G_W_inf3", "L_W_infTarget", MoveMode.Normal, null);
				}
				else if (!this.westAllMovedOut && this.tankTimer == 60)
				{
					if (this.m.westConvoyMember[5].IsAlive())
					{
						this.m.westConvoyMember[5].state.trackDamaged = false;
						this.m.westConvoyMember[5].state.engineDamaged = false;
						base.SetUnitGroup(this.m.westConvoyMember[5], "G_west5");
						this.m.westToWipe++;
						this.CheckMainW();
						this.AttackMoveOnPath("G_west5", "PathW1", MoveMode.Normal, null);
					}
					else
					{
						// Dead member 5: 60 + Obj9DelayAtom = 63, leaving three ticks to the east
						// branch at 66 instead of six.
						this.tankTimer += Obj9DelayAtom;
					}
					this.CreateGeInfantryWave("G_W_inf4", "L_wcVehicleID10infSpawn");
					this.AttackMoveToLocation("G_W_inf4", "L_W_infTarget", MoveMode.Normal, null);
					base.CallAirStrike(AircraftType.Recon, "L_west_air_recon", PlayerId.Player4, null, null, null, null);
				}
				else if (!this.eastAllMovedOut && this.tankTimer == 66)
				{
					this.CreateGeInfantryWave("G_east7", "L_ecUnitID7");
					this.m.eastToWipe++;
					if (this.m.eastConvoyMember[7].IsAlive())
					{
						foreach (ServerUnit unit2 in base.GetUnitGroup("G_east7").units)
						{
							this.LoadUnit(unit2, this.m.eastConvoyMember[7]);
						}
						this.m.eastConvoyMember[7].state.trackDamaged = false;
						this.m.eastConvoyMember[7].state.engineDamaged = false;
						base.SetUnitGroup(this.m.eastConvoyMember[7], "G_east7");
						this.CheckMainE();
					}
					else
					{
						// Dead member 7: 66 + 10 = 76, which passes 69, so G_east7's infantry
						// never receive the PathTC3 order; the next branch reached is 84.
						this.tankTimer += 10;
					}
					// The Defender group type is applied whether or not the vehicle lived.
					base.ChangeUnitGroupType("G_east7", UnitGroup.UnitGroupType.Defender);
				}
				else if (!this.eastAllMovedOut && this.tankTimer == 69)
				{
					this.AttackMoveOnPath("G_east7", "PathTC3", MoveMode.Normal, null);
				}
				else if (!this.eastAllMovedOut && this.tankTimer == 84)
				{
					this.CreateGeInfantryWave("G_east1", "L_ecUnitID9infSpawn");
					this.m.eastToWipe++;
					if (this.m.eastConvoyMember[1].IsAlive())
					{
						this.m.eastConvoyMember[1].state.trackDamaged = false;
						this.m.eastConvoyMember[1].state.engineDamaged = false;
						base.SetUnitGroup(this.m.eastConvoyMember[1], "G_east1");
						this.CheckMainE();
					}
					else
					{
						// Same jump for member 1: 84 + 10 = 94 passes the PathTC3 order at 85 as
						// well.
						this.tankTimer += 10;
					}
					base.ChangeUnitGroupType("G_east1", UnitGroup.UnitGroupType.Defender);
				}
				else if (!this.eastAllMovedOut && this.tankTimer == 85)
				{
					this.AttackMoveOnPath("G_east1", "PathTC3", MoveMode.Normal, null);
				}
				else if (!this.eastAllMovedOut && this.tankTimer == 102)
				{
					if (this.m.eastConvoyMember[3].IsAlive())
					{
						this.m.eastConvoyMember[3].state.trackDamaged = false;
						this.m.eastConvoyMember[3].state.engineDamaged = false;
						base.SetUnitGroup(this.m.eastConvoyMember[3], "G_east3");
						this.m.eastToWipe++;
						this.CheckMainE();
						this.AttackMoveOnPath("G_east3", "PathTC2", MoveMode.Normal, null);
					}
					else
					{
						this.tankTimer += 10;
					}
				}
				else if (!this.eastAllMovedOut && this.tankTimer == 120)
				{
					this.CreateGeInfantryWave("G_east6", "L_ecUnitID9infSpawn");
					this.m.eastToWipe++;
					if (this.m.eastConvoyMember[6].IsAlive())
					{
						this.m.eastConvoyMember[6].state.trackDamaged = false;
						this.m.eastConvoyMember[6].state.engineDamaged = false;
						base.SetUnitGroup(this.m.eastConvoyMember[6], "G_east6");
						this.CheckMainE();
					}
					else
					{
						this.tankTimer += 10;
					}
					this.AttackMoveOnPath("G_east6", "PathTC2", MoveMode.Normal, null);
					base.CallAirStrike(AircraftType.Recon, "L_east_air_recon", PlayerId.Player5, null, null, null, null);
				}
				else if (!this.eastAllMovedOut && this.tankTimer == 144)
				{
					if (this.m.eastConvoyMember[0].IsAlive())
					{
						this.m.eastConvoyMember[0].state.trackDamaged = false;
						this.m.eastConvoyMember[0].state.engineDamaged = false;
						base.SetUnitGroup(this.m.eastConvoyMember[0], "G_east0");
						this.m.eastToWipe++;
						this.CheckMainE();
						this.AttackMoveOnPath("G_east0", "PathTC1", MoveMode.Normal, null);
					}
					else
					{
						// From 102 on, each east skip of 10 lands short of the next branch. For
						// example, 144 + 10 = 154 still reaches 156, and 192 + 10 = 202 still
						// reaches the west branch at 216.
						this.tankTimer += 10;
					}
				}
				else if (!this.eastAllMovedOut && this.tankTimer == 156)
				{
					this.CreateGeInfantryWave("G_east5", "L_ecUnitID9infSpawn");
					this.m.eastToWipe++;
					if (this.m.eastConvoyMember[5].IsAlive())
					{
						this.m.eastConvoyMember[5].state.trackDamaged = false;
						this.m.eastConvoyMember[5].state.engineDamaged = false;
						base.SetUnitGroup(this.m.eastConvoyMember[5], "G_east5");
						this.CheckMainE();
					}
					else
					{
						this.tankTimer += 10;
					}
					this.AttackMoveOnPath("G_east5", "PathTC1", MoveMode.Normal, null);
				}
				else if (!this.eastAllMovedOut && this.tankTimer == 168)
				{
					this.CreateGeInfantryWave("G_east4", "L_ecUnitID9infSpawn");
					this.m.eastToWipe++;
					if (this.m.eastConvoyMember[4].IsAlive())
					{
						this.m.eastConvoyMember[4].state.trackDamaged = false;
						this.m.eastConvoyMember[4].state.engineDamaged = false;
						base.SetUnitGroup(this.m.eastConvoyMember[4], "G_east4");
						this.CheckMainE();
					}
					else
					{
						this.tankTimer += 10;
					}
					this.AttackMoveOnPath("G_east4", "PathTC1", MoveMode.Normal, null);
				}
				else if (!this.eastAllMovedOut && this.tankTimer == 180)
				{
					if (this.m.eastConvoyMember[2].IsAlive())
					{
						this.m.eastConvoyMember[2].state.trackDamaged = false;
						this.m.eastConvoyMember[2].state.engineDamaged = false;
						base.SetUnitGroup(this.m.eastConvoyMember[2], "G_east2");
						this.m.eastToWipe++;
						this.CheckMainE();
						this.AttackMoveOnPath("G_east2", "PathTC1", MoveMode.Normal, null);
					}
					else
					{
						this.tankTimer += 10;
					}
				}
				else if (!this.eastAllMovedOut && this.tankTimer == 192)
				{
					if (this.m.eastConvoyMember[8].IsAlive())
					{
						this.m.eastConvoyMember[8].state.trackDamaged = false;
						this.m.eastConvoyMember[8].state.engineDamaged = false;
						base.SetUnitGroup(this.m.eastConvoyMember[8], "G_east8");
						this.m.eastToWipe++;
						this.CheckMainE();
						this.AttackMoveOnPath("G_east8", "PathTC1", MoveMode.Normal, null);
					}
					else
					{
						this.tankTimer += 10;
					}
					base.CallAirStrike(AircraftType.Recon, "L_west_air_recon", PlayerId.Player4, null, null, null, null);
				}
				else if (!this.westAllMovedOut && this.tankTimer == 216)
				{
					this.CreateGeInfantryWave("G_W_inf5", "L_wcVehicleID9infSpawn");
					this.AttackMoveToLocation("G_W_inf5", "L_W_infTarget", MoveMode.Normal, null);
					this.CreateGeInfantryWave("G_W_inf6", "L_wcVehicleID9infSpawn");
					this.AttackMoveToLocation("G_W_inf6", "L_W_infTarget", MoveMode.Normal, null);
				}
				else if (!this.westAllMovedOut && this.tankTimer == 234)
				{
					if (this.m.westConvoyMember[6].IsAlive())
					{
						this.m.westConvoyMember[6].state.trackDamaged = false;
						this.m.westConvoyMember[6].state.engineDamaged = false;
						base.SetUnitGroup(this.m.westConvoyMember[6], "G_west6");
						this.m.westToWipe++;
						this.CheckMainW();
						this.AttackMoveOnPath("G_west6", "PathW1", MoveMode.Normal, null);
					}
					else
					{
						this.tankTimer += 16;
					}
				}
				else if (!this.westAllMovedOut && this.tankTimer == 252)
				{
					if (this.m.westConvoyMember[2].IsAlive())
					{
						this.m.westConvoyMember[2].state.trackDamaged = false;
						this.m.westConvoyMember[2].state.engineDamaged = false;
						base.SetUnitGroup(this.m.westConvoyMember[2], "G_west2");
						this.m.westToWipe++;
						this.CheckMainW();
						this.AttackMoveOnPath("G_west2", "PathW1", MoveMode.Normal, null);
					}
					else
					{
						this.tankTimer += 16;
					}
					this.CreateGeInfantryWave("G_W_inf7", "L_wcVehicleID9infSpawn");
					this.AttackMoveToLocation("G_W_inf7", "L_W_infTarget", MoveMode.Normal, null);
				}
				else if (!this.westAllMovedOut && this.tankTimer == 270)
				{
					if (this.m.westConvoyMember[0].IsAlive())
					{
						this.m.westConvoyMember[0].state.trackDamaged = false;
						this.m.westConvoyMember[0].state.engineDamaged = false;
						base.SetUnitGroup(this.m.westConvoyMember[0], "G_west0");
						this.m.westToWipe++;
						this.CheckMainW();
						this.AttackMoveOnPath("G_west0", "PathW1", MoveMode.Normal, null);
					}
					else
					{
						// A death of member 0 reported to OnUnitDied while stateObj9 is positive
						// sets westAllMovedOut and silences this branch, so this jump matters only
						// for an earlier death. Then 270 + 16 = 286 passes 282, member 8 is not
						// released, and 294 is next.
						this.tankTimer += 16;
					}
				}
				else if (!this.westAllMovedOut && this.tankTimer == 282)
				{
					if (this.m.westConvoyMember[8].IsAlive())
					{
						this.m.westConvoyMember[8].state.trackDamaged = false;
						this.m.westConvoyMember[8].state.engineDamaged = false;
						base.SetUnitGroup(this.m.westConvoyMember[8], "G_west8");
						this.m.westToWipe++;
						this.CheckMainW();
						this.AttackMoveOnPath("G_west8", "PathW1", MoveMode.Normal, null);
					}
					else
					{
						// 282 + 16 = 298 passes 294, so member 1 is not released either.
						this.tankTimer += 16;
					}
					base.CallAirStrike(AircraftType.Recon, "L_reserveAirRecon", PlayerId.Player4, null, null, null, null);
				}
				else if (!this.westAllMovedOut && this.tankTimer == 294)
				{
					if (this.m.westConvoyMember[1].IsAlive())
					{
						this.m.westConvoyMember[1].state.trackDamaged = false;
						this.m.westConvoyMember[1].state.engineDamaged = false;
						base.SetUnitGroup(this.m.westConvoyMember[1], "G_west1");
						this.m.westToWipe++;
						this.CheckMainW();
						this.AttackMoveOnPath("G_west1", "PathW1", MoveMode.Normal, null);
					}
					else
					{
						this.tankTimer += 16;
					}
				}
				else if (!this.westAllMovedOut && this.tankTimer == 324)
				{
					this.CreateGeInfantryWave("G_west3", "L_wcVehicleID10infSpawn");
					this.m.westToWipe++;
					if (this.m.westConvoyMember[3].IsAlive())
					{
						this.m.westConvoyMember[3].state.trackDamaged = false;
						this.m.westConvoyMember[3].state.engineDamaged = false;
						base.SetUnitGroup(this.m.westConvoyMember[3], "G_west3");
						this.CheckMainW();
					}
					else
					{
						this.tankTimer += 16;
					}
					this.AttackMoveToLocation("G_west3", "L_W_infTarget", MoveMode.Normal, null);
					base.CallAirStrike(AircraftType.Recon, "L_west_air_recon", PlayerId.Player4, null, null, null, null);
					// Setting tankTimer to 0 ends the schedule. While westAllMovedOut is true this
					// branch cannot run, so the clock keeps counting with no branch left to match.
					this.tankTimer = 0;
				}
			}
		}
	}

	/// <summary>
	/// Lowers westToWipe when G_obj9west has no units. Called right after a convoy vehicle joins a
	/// west group, it cancels the raise the caller just made, so with G_obj9west empty those groups
	/// no longer add to the count.
	/// </summary>
	private void CheckMainW()
	{
		if (base.GetUnitGroup("G_obj9west").units.Count == 0)
		{
			this.m.westToWipe--;
		}
	}

	/// <summary>
	/// Same as CheckMainW, for eastToWipe and G_obj9east.
	/// </summary>
	private void CheckMainE()
	{
		if (base.GetUnitGroup("G_obj9east").units.Count == 0)
		{
			this.m.eastToWipe--;
		}
	}

	/// <summary>
	/// Group names are matched with a case-sensitive substring test, so G_west7 or G_obj9west count
	/// while G_W_inf2 and G_reserve do not. A wiped flag is set only when its counter steps exactly
	/// to zero, and success needs both flags. Setting stateObj9 to -1 keeps success and chatter
	/// from firing twice.
	/// </summary>
	public override void OnUnitGroupWipedOut(UnitGroup unitgroup)
	{
		if (0 < this.stateObj9)
		{
			if (unitgroup.name.Contains("west"))
			{
				this.m.westToWipe--;
				if (this.m.westToWipe == 0)
				{
					this.westWiped = true;
					if (this.markerObj9West != null)
					{
						this.markerObj9West.Destroy();
					}
				}
			}
			if (unitgroup.name.Contains("east"))
			{
				this.m.eastToWipe--;
				if (this.m.eastToWipe == 0)
				{
					this.eastWiped = true;
					if (this.markerObj9East != null)
					{
						this.markerObj9East.Destroy();
					}
				}
			}
			if (this.westWiped && this.eastWiped)
			{
				this.stateObj9 = -1;
				this.SetObjectiveSuccess();
				this.MissionChatter(Portrait.US_Commander, "al06_cmdr05", 0f, 2f, MissionVoiceMode.Normal);
			}
		}
	}

	/// <summary>
	/// Mirrors OnUnitGroupWipedOut for retreating groups, except that counters and markers change
	/// in any state. Only the success step checks stateObj9, so a retreat after success still
	/// lowers the counts.
	/// </summary>
	public override void OnUnitGroupRetreated(UnitGroup unitgroup)
	{
		if (unitgroup.name.Contains("west"))
		{
			this.m.westToWipe--;
			if (this.m.westToWipe == 0)
			{
				this.westWiped = true;
				if (this.markerObj9West != null)
				{
					this.markerObj9West.Destroy();
				}
			}
		}
		if (unitgroup.name.Contains("east"))
		{
			this.m.eastToWipe--;
			if (this.m.eastToWipe == 0)
			{
				this.eastWiped = true;
				if (this.markerObj9East != null)
				{
					this.markerObj9East.Destroy();
				}
			}
		}
		if (this.westWiped && this.eastWiped && 0 < this.stateObj9)
		{
			this.stateObj9 = -1;
			this.SetObjectiveSuccess();
			this.MissionChatter(Portrait.US_Commander, "al06_cmdr05", 0f, 2f, MissionVoiceMode.Normal);
		}
	}

	/// <summary>
	/// Only deaths while stateObj9 is positive count. Losing either convoy's member 0 marks that
	/// front as moved out, turns its G_obj9 group into a Coward Freelancer group and sends it down
	/// its path. Losing either field HQ fails the objective and sets the mission's missionFailed.
	/// </summary>
	public override void OnUnitDied(ServerUnit unit)
	{
		if (0 < this.stateObj9)
		{
			if (unit == this.m.westConvoyMember[0])
			{
				this.westAllMovedOut = true;
				base.ChangeUnitGroupType("G_obj9west", UnitGroup.UnitGroupType.Freelancer);
				base.GetUnitGroup("G_obj9west").courage = UnitGroup.CourageLevel.Coward;
				this.AttackMoveOnPath("G_obj9west", "PathW1", MoveMode.Normal, null);
			}
			else if (unit == this.m.eastConvoyMember[0])
			{
				this.eastAllMovedOut = true;
				base.ChangeUnitGroupType("G_obj9east", UnitGroup.UnitGroupType.Freelancer);
				base.GetUnitGroup("G_obj9east").courage = UnitGroup.CourageLevel.Coward;
				this.AttackMoveOnPath("G_obj9east", "PathTC1", MoveMode.Normal, null);
			}
			else if (unit == base.GetUnitByName("Field_HQ_east") || unit == base.GetUnitByName("Field_HQ_west"))
			{
				base.SetObjectiveFailed();
				this.m.missionFailed = true;
				this.MissionChatter(Portrait.US_Commander, "al06_cmdr08", 0f, 2f, MissionVoiceMode.Normal);
			}
		}
	}

	/// <summary>
	/// Runs one step per chatter end. At -1 it plays al06_cmdr06 and returns, so Obj10 is created
	/// only on a later chatter end. At -2 it creates AL06_Obj10, sets hideObj to 8 and destroys
	/// this objective; -3 matches nothing.
	/// </summary>
	public override void OnChatterEnded()
	{
		if (this.stateObj9 == -1)
		{
			this.stateObj9 = -2;
			this.MissionChatter(Portrait.US_Commander, "al06_cmdr06", 0f, 2f, MissionVoiceMode.Normal);
			return;
		}
		if (this.stateObj9 == -2)
		{
			this.stateObj9 = -3;
			this.CreateObjective<AL06_Obj10>("al06_obj10", new object[0]);
			this.m.hideObj = 8;
			base.DestroyObjective();
		}
	}

	private Marker markerObj9West;

	private Marker markerObj9East;

	private AL06 m;

	/// <summary>
	/// Latched true once westToWipe steps to zero in a wipe-out or retreat; it is never cleared
	/// here.
	/// </summary>
	private bool westWiped;

	private bool eastWiped;

	private bool westAllMovedOut;

	private bool eastAllMovedOut;

	private int stateObj9;

	private int obj9Timer;

	private int minT;

	private int secT;

	/// <summary>
	/// Countdown length in ticks of 20 server frames; 65 shows as 1 and 5.
	/// </summary>
	private int wave2AttackDelay = 65;

	private int tankTimer;

	private const int Obj9DelayAtom = 3;

	private readonly ServerUnit[] tempUnit = new ServerUnit[9];
}
