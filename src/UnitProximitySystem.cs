using UnityEngine;
using System.Collections.Generic;
using Kite;

internal class UnitProximitySystem
{
	internal class UnitProximity
	{
		internal class ShootableUnit
		{
			internal ServerUnit unit;

			internal int lifetime;

			private ShootableUnit()
			{
			}

			internal ShootableUnit(ServerUnit unit)
			{
				this.unit = unit;
				// Counted down once per system frame; see UpdateShootableUnitsLifetime for when it
				// is removed.
				this.lifetime = 20;
			}
		}

		private ServerUnit unit;

		internal List<ServerUnit> proximityUnits = new List<ServerUnit>();

		internal List<ServerUnit> gunnerProximityEnemies = new List<ServerUnit>();

		internal List<ServerUnit> gunnerProximityFriends = new List<ServerUnit>();

		internal Queue<ShootableUnit> shootableUnits = new Queue<ShootableUnit>();

		internal Queue<ShootableUnit> unShootableUnits = new Queue<ShootableUnit>();

		internal int numOfCalculationsLeftInFrame;

		private UnitProximity()
		{
		}

		internal UnitProximity(ServerUnit unit)
		{
			this.unit = unit;
			unit.state.canBeSeenByTeams = TeamIdFlag.None;
			unit.state.heardByTeams = TeamIdFlag.None;
			unit.state.canBeHeardForFeedbackByTeams = TeamIdFlag.None;
			unit.state.detectedByTeams = TeamIdFlag.None;
			unit.state.identifiedByTeams = TeamIdFlag.None;
		}

		private void SetTeamIdFlag(ref TeamIdFlag flag, TeamId team)
		{
			flag |= TeamIdToFlag(team);
		}

		internal bool IsShootableUnit(ServerUnit unit)
		{
			foreach (ShootableUnit shootableUnit in shootableUnits)
			{
				if (shootableUnit.unit == unit)
				{
					return true;
				}
			}
			return false;
		}

		internal bool IsUnShootableUnit(ServerUnit unit)
		{
			foreach (ShootableUnit unShootableUnit in unShootableUnits)
			{
				if (unShootableUnit.unit == unit)
				{
					return true;
				}
			}
			return false;
		}

		internal void AddShootableUnit(ServerUnit unit)
		{
			shootableUnits.Enqueue(new ShootableUnit(unit));
		}

		internal void AddUnShootableUnit(ServerUnit unit)
		{
			unShootableUnits.Enqueue(new ShootableUnit(unit));
		}

		internal void UpdateShootableUnitsLifetime()
		{
			UpdateShootableUnitsLifetime(shootableUnits);
			UpdateShootableUnitsLifetime(unShootableUnits);
		}

		private void UpdateShootableUnitsLifetime(Queue<ShootableUnit> shootableUnitQueue)
		{
			int num = 0;
			foreach (ShootableUnit item in shootableUnitQueue)
			{
				// Post-decrement: an entry is counted while its old lifetime is 0 or less, so one
				// made with 20 is counted on its 21st call. The count only ever covers the front
				// of the queue, because entries are enqueued in order with equal lifetimes and
				// each call lowers them all together.
				if (item.lifetime-- <= 0)
				{
					num++;
				}
			}
			for (int i = 0; i < num; i++)
			{
				shootableUnitQueue.Dequeue();
			}
		}

		internal void ServerUpdate(UnitProximitySystem ps)
		{
			proximityUnits.Clear();
			gunnerProximityEnemies.Clear();
			gunnerProximityFriends.Clear();
			float detectionRange = unit.GetDetectionRange();
			unit.state.isInStealth = unit.IsInStealth(detectionRange);
			TeamId team = unit.team;
			// Snapshot of last pass's detection, used below so OnUnitDetected fires only for a
			// team that newly detects this unit.
			TeamIdFlag detectedByTeams = unit.state.detectedByTeams;
			// Each pass starts from visibility to the unit's own team only; other teams are added
			// below. For isMine2Unit units the previous canBeSeenByTeams is kept and only added
			// to.
			if (!unit.isMine2Unit)
			{
				unit.state.canBeSeenByTeams = TeamIdToFlag(team);
			}
			unit.state.heardByTeams = TeamIdFlag.None;
			unit.state.canBeHeardForFeedbackByTeams = TeamIdFlag.None;
			unit.state.detectedByTeams = TeamIdFlag.None;
			unit.state.identifiedByTeams = TeamIdFlag.None;
			int num = (int)team;
			bool flag = unit.damageSystem.IsShooting();
			float num2 = Utils.Sqr(100f);
			float identificationRange = unit.GetIdentificationRange();
			Vec2 vec = (Vec2)unit.ServerPosition;
			// Scan radius is larger on naval maps; any sight, hearing or gunner range beyond it
			// has no effect here.
			float num3 = (MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel ? 350f : 100f);
			float num4 = num3 * num3;
			// Grid bounds of the square around the unit with half-size num3, clamped to the grid.
			// The upper bounds are exclusive: with a 64-wide cell, x offset 200 and radius 100,
			// columns 1 through 4 are scanned.
			int num5 = Mathf.Max(Mathf.FloorToInt((vec.x + ps.halfMapWidth - num3) * ps.proximityGridCellWidthInv), 0);
			int num6 = Mathf.Min(Mathf.CeilToInt((vec.x + ps.halfMapWidth + num3) * ps.proximityGridCellWidthInv), ps.proximityGridWidth);
			int num7 = Mathf.Max(Mathf.FloorToInt((vec.z + ps.halfMapWidth - num3) * ps.proximityGridCellWidthInv), 0);
			int num8 = Mathf.Min(Mathf.CeilToInt((vec.z + ps.halfMapWidth + num3) * ps.proximityGridCellWidthInv), ps.proximityGridWidth);
			List<UnitGridRecord>[] array = MonoBehaviourSingleton<GameLogic>.instance.proximitySystem.proximityGrid;
			float num9 = detectionRange * detectionRange;
			float num10 = identificationRange * identificationRange;
			float maxFriendlyGunnerRangeSqr = unit.GetMaxFriendlyGunnerRangeSqr();
			float maxHostileGunnerRangeSqr = unit.GetMaxHostileGunnerRangeSqr();
			for (int i = num7; i < num8; i++)
			{
				for (int j = num5; j < num6; j++)
				{
					foreach (UnitGridRecord item in array[j + i * ps.proximityGridWidth])
					{
						ServerUnit unit = item.unit;
						RecordType type = item.type;
						// A patrol-point record stands for the same aircraft at its patrol
						// position, so distance is measured from there; such records only affect
						// the team flags below, never the proximity or gunner lists.
						Vec2 vec2 = (Vec2)((type != RecordType.PatrolPoint) ? unit.ServerPosition : unit.state.patrolPosition);
						if (unit == this.unit)
						{
							continue;
						}
						float num11 = (vec2 - vec).sqrMagnitude;
						if (num11 >= num4)
						{
							continue;
						}
						bool flag2 = unit.IsAbandoned();
						bool flag3 = flag2 || unit.IsDestroyableObject() || !unit.IsTargetable();
						if (type != RecordType.PatrolPoint)
						{
							proximityUnits.Add(unit);
						}
						TeamId team2 = unit.team;
						if (!flag3 && type != RecordType.PatrolPoint)
						{
							if (team == team2)
							{
								if (num11 < maxFriendlyGunnerRangeSqr)
								{
									gunnerProximityFriends.Add(unit);
								}
							}
							else if (num11 < maxHostileGunnerRangeSqr)
							{
								gunnerProximityEnemies.Add(unit);
							}
						}
						float sightRange = unit.GetSightRange(false);
						if (sightRange <= 0f)
						{
							continue;
						}
						if (this.unit.GetUnitType() == UnitType.Mine && GameLogic.IsAlternativeProjectileSystemEnabled())
						{
							Player player = unit.GetPlayer();
							if (player.control != 0 && (!Multiplayer.instance.IsMultiplayerGame || player.aiStrength != Player.AIStrength.Hard))
							{
								continue;
							}
						}
						if (this.unit.GetUnitType() == UnitType.Mine && unit.prototype.subtype != Subtype.Rifle)
						{
							continue;
						}
						if (this.unit.prototype.auxType == AuxiliaryType.HiddenReserveCave && unit.prototype.type != UnitType.Infantry)
						{
							continue;
						}
						// A negative detection range means any observer within the scan radius
						// sees this unit. Otherwise it must be inside detection range, or inside
						// the observer's sight range while it has binoculars.
						if (detectionRange < 0f || num11 < num9 || (unit.HasActiveBinoculars() && num11 < sightRange * sightRange))
						{
							int num12 = (int)team2;
							SetTeamIdFlag(ref this.unit.state.canBeSeenByTeams, team2);
							if (team != team2 && !CheckTeamIdFlag(this.unit.state.detectedByTeams, team2))
							{
								float num13 = Utils.Sqr(unit.prototype.sight);
								// Detection also needs the observer's player to have this point
								// visible and the observer's base prototype sight to reach it.
								if (MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.IsPointVisibleByPlayer((Vec2)this.unit.ServerPosition, unit.state.player) && num11 < num13)
								{
									SetTeamIdFlag(ref this.unit.state.detectedByTeams, team2);
									// Abandoned units and neutral targets can still be flagged as
									// detected but never mark the team matrix or raise the event.
									if (!this.unit.IsAbandoned() && !flag2 && !this.unit.state.isNeutralTarget)
									{
										// Row is the observing team and column this unit's team.
										ps.teamDetectionMatrix[num12, num] = true;
										if (!CheckTeamIdFlag(detectedByTeams, team2))
										{
											unit.AddEvent(new OnUnitDetected(this.unit));
										}
									}
								}
							}
							if (num11 < num10)
							{
								SetTeamIdFlag(ref this.unit.state.identifiedByTeams, team2);
							}
						}
						if (flag && num11 < num2)
						{
							SetTeamIdFlag(ref this.unit.state.heardByTeams, team2);
						}
						if (num11 < num2 && unit.CanHearForFeedback())
						{
							SetTeamIdFlag(ref this.unit.state.canBeHeardForFeedbackByTeams, team2);
						}
					}
				}
			}
			float airborneDetectionRadius = this.unit.prototype.airborneDetectionRadius;
			// Only units with a positive airborne detection radius go on to be checked against
			// enemy aircraft detectors.
			if (!(airborneDetectionRadius > 0f))
			{
				return;
			}
			airborneDetectionRadius *= airborneDetectionRadius;
			foreach (ServerUnit hugeUnit in MonoBehaviourSingleton<GameLogic>.instance.hugeUnits)
			{
				if (Utils.HasFlag(hugeUnit.prototype.auxType, AuxiliaryType.AircraftDetector))
				{
					TeamId team3 = hugeUnit.team;
					// Skipped when the detector's team already sees this unit, so the event is not
					// raised twice in one pass.
					if (team3 != team && !CheckTeamIdFlag(this.unit.state.canBeSeenByTeams, team3))
					{
						Vec2 vec3 = (Vec2)hugeUnit.ServerPosition;
						float num14 = (vec3 - vec).sqrMagnitude;
						if (num14 < airborneDetectionRadius)
						{
							SetTeamIdFlag(ref this.unit.state.canBeSeenByTeams, team3);
							hugeUnit.AddEvent(new OnUnitDetected(this.unit));
						}
					}
				}
			}
		}

		internal bool CanBeSeenByPlayer(PlayerId player)
		{
			return CheckTeamIdFlag(unit.state.canBeSeenByTeams, MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam(player));
		}

		internal bool CanBeHeardByPlayer(PlayerId player)
		{
			return CheckTeamIdFlag(unit.state.heardByTeams, MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam(player));
		}

		internal bool CanBeHeardForFeedbackByPlayer(PlayerId player)
		{
			return CheckTeamIdFlag(unit.state.canBeHeardForFeedbackByTeams, MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam(player));
		}

		internal bool IsIdentifiedByPlayer(PlayerId player)
		{
			return CheckTeamIdFlag(unit.state.identifiedByTeams, MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam(player));
		}

		internal bool IsIdentifiedByEnemy()
		{
			// Team ids are assumed to lie in 0 through 3, matching the 4x4 team detection matrix.
			for (int i = 0; i < 4; i++)
			{
				if (i == (int)unit.team)
				{
					continue;
				}
				if (CheckTeamIdFlag(unit.state.identifiedByTeams, (TeamId)i))
				{
					return true;
				}
			}
			return false;
		}

		internal bool IsDetectedByEnemy()
		{
			for (int i = 0; i < 4; i++)
			{
				if (i == (int)unit.team)
				{
					continue;
				}
				if (CheckTeamIdFlag(unit.state.detectedByTeams, (TeamId)i))
				{
					return true;
				}
			}
			return false;
		}
	}

	internal enum RecordType
	{
		Unit = 0,
		PatrolPoint = 1
	}

	internal struct UnitGridRecord
	{
		internal RecordType type;

		internal ServerUnit unit;
	}

	internal class ProjectileProximity
	{
		private ServerProjectile projectile;

		internal List<ServerUnit> proximityUnits = new List<ServerUnit>();

		private const int framePerCollect = 10;

		private int frameIdx;

		private float collectionRadius;

		private ProjectileProximity()
		{
		}

		internal ProjectileProximity(ServerProjectile projectile)
		{
			this.projectile = projectile;
			float num = 0.05f * projectile.prototype.speed;
			// Watch radius covers ten frames of travel at 0.05 s each plus a 100 margin; e.g.
			// speed 200 gives 10*10+100 = 200.
			collectionRadius = (float)(10 * num) + 100f;
			CollectUnitsToWatch((Vec2)projectile.serverState.position);
		}

		private void CollectUnitsToWatch(Vec2 pos)
		{
			proximityUnits.Clear();
			float num = collectionRadius * collectionRadius;
			UnitGrid.Enumerator unitsInAround = MonoBehaviourSingleton<GameLogic>.instance.unitGrid.GetUnitsInAround(pos, collectionRadius);
			while (unitsInAround.MoveNext())
			{
				ServerUnit unit = unitsInAround.unit;
				// Only the local player's units from a team other than the attacker's are watched.
				if (unit.state.player != MonoBehaviourSingleton<GameLogic>.instance.localPlayer)
				{
					continue;
				}
				if (projectile.attackerUnit != null && unit.team == projectile.attackerUnit.team)
				{
					continue;
				}
				float num2 = ((Vec2)unit.ServerPosition - pos).sqrMagnitude;
				if (!proximityUnits.Contains(unit) && num2 < num && unit.CanHearForFeedback())
				{
					proximityUnits.Add(unit);
				}
			}
		}

		internal void ServerUpdate()
		{
			// The watch list is rebuilt every tenth frame; the radius above is sized so the
			// projectile cannot outrun it in between.
			frameIdx = (frameIdx + 1) % 10;
			if (frameIdx == 0)
			{
				CollectUnitsToWatch((Vec2)projectile.serverState.position);
			}
			float num = Utils.Sqr(100f);
			Vec2 position = (Vec2)projectile.serverState.position;
			foreach (ServerUnit proximityUnit in proximityUnits)
			{
				float num2 = ((Vec2)proximityUnit.ServerPosition - position).sqrMagnitude;
				if (num2 < num)
				{
					// The flag is only ever set here, never cleared.
					projectile.isDetectedByLocalPlayer = true;
					break;
				}
			}
		}
	}

	internal bool[,] teamDetectionMatrix = new bool[4, 4];

	private const int phaseCount = 10;

	private int phase;

	private bool initialized;

	private int mapWidth;

	private float halfMapWidth;

	private int proximityGridCellWidth;

	private float proximityGridCellWidthInv;

	private int proximityGridWidth;

	private int proximityGridSize;

	private List<UnitGridRecord>[] proximityGrid;

	internal UnitProximitySystem()
	{
		mapWidth = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.mapWidth;
		halfMapWidth = (float)mapWidth * 0.5f;
		proximityGridCellWidth = 64;
		proximityGridCellWidthInv = 1f / (float)proximityGridCellWidth;
		// Rounds up so partial cells at the map edge still get a cell; e.g. mapWidth 1000 gives 16
		// cells a side.
		proximityGridWidth = (mapWidth + proximityGridCellWidth - 1) / proximityGridCellWidth;
		proximityGridSize = proximityGridWidth * proximityGridWidth;
		proximityGrid = new List<UnitGridRecord>[proximityGridSize];
		for (int i = 0; i < proximityGridSize; i++)
		{
			proximityGrid[i] = new List<UnitGridRecord>();
		}
	}

	internal static TeamIdFlag TeamIdToFlag(TeamId team)
	{
		// One bit per team; team 2 maps to 0b100.
		return (TeamIdFlag)(1 << (int)team);
	}

	internal static bool CheckTeamIdFlag(TeamIdFlag flag, TeamId team)
	{
		return (flag & TeamIdToFlag(team)) != 0;
	}

	private void SortUnitsIntoTheGrid()
	{
		for (int i = 0; i < proximityGridSize; i++)
		{
			proximityGrid[i].Clear();
		}
		int count = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count;
		for (int j = 0; j < count; j++)
		{
			ServerUnit serverUnit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[j];
			if (serverUnit.IsAlive())
			{
				AddUnitToGrid(serverUnit, serverUnit.ServerPosition, RecordType.Unit);
				if (serverUnit.IsAirborneAircraft() && serverUnit.currentCommand != null && serverUnit.currentCommand.IncludesPatrolActiveSegment())
				{
					AddUnitToGrid(serverUnit, serverUnit.state.patrolPosition, RecordType.PatrolPoint);
				}
			}
		}
	}

	private void AddUnitToGrid(ServerUnit serverUnit, Vector3 position, RecordType rType)
	{
		int num = (int)((position.x + halfMapWidth) * proximityGridCellWidthInv);
		int num2 = (int)((position.z + halfMapWidth) * proximityGridCellWidthInv);
		// Positions outside the map are dropped rather than clamped, so such units appear in no
		// cell.
		if (num >= 0 && num < proximityGridWidth && num2 >= 0 && num2 < proximityGridWidth)
		{
			proximityGrid[num + num2 * proximityGridWidth].Add(new UnitGridRecord
			{
				unit = serverUnit,
				type = rType
			});
		}
	}

	internal void ServerUpdate()
	{
		SortUnitsIntoTheGrid();
		// The detection matrix is cleared only when phase wraps to 0, so across a full ten-phase
		// cycle it collects every unit's result before being reset.
		phase = (phase + 1) % 10;
		if (phase == 0)
		{
			for (int i = 0; i < 4; i++)
			{
				for (int j = 0; j < 4; j++)
				{
					teamDetectionMatrix[i, j] = false;
				}
			}
		}
		int count = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count;
		for (int k = 0; k < count; k++)
		{
			ServerUnit serverUnit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[k];
			// The per-frame budget is reset for every active unit before any proximity pass runs.
			serverUnit.proximity.numOfCalculationsLeftInFrame = 6;
			serverUnit.proximity.UpdateShootableUnitsLifetime();
			// Each alive unit is recomputed once every 10 frames, picked by unitIdx modulo 10; on
			// the very first frame every unit is computed, dead or alive, so no state is left
			// unset.
			if (serverUnit.unitIdx % 10 == phase && serverUnit.IsAlive() || !initialized)
			{
				serverUnit.proximity.ServerUpdate(this);
			}
		}
		if (!initialized)
		{
			initialized = true;
		}
	}
}
