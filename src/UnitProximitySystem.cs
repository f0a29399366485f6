/*
 * Each server tick, this code places every live active unit into a square grid of 64-wide cells.
 * Airborne aircraft with an active patrol segment get a second record at their patrol position.
 * About one unit in ten is then rescanned per tick, picked by unitIdx against a rotating phase; on
 * the first tick every unit is scanned. Each scan reads nearby grid cells, fills neighbour and
 * gunner lists, and rebuilds one-bit-per-team flags for seen, detected, identified and heard. The
 * shared teamDetectionMatrix gathers detections and is cleared here only when the phase wraps to
 * zero. ProjectileProximity separately marks a projectile as heard by the local player.
 */
using UnityEngine;
using System.Collections.Generic;
using Kite;

internal class UnitProximitySystem
{
	/// <summary>
	/// Proximity state for one ServerUnit, rebuilt by its ServerUpdate whenever the owning system
	/// picks this unit's phase.
	/// </summary>
	internal class UnitProximity
	{
		/// <summary>
		/// Queue entry whose lifetime counts down once per call to UpdateShootableUnitsLifetime.
		/// </summary>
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
				// With the post-decrement test, an entry is found expired on the 21st lifetime
				// update after it was queued: the checked values run 20, 19, …, 0.
				this.lifetime = 20;
			}
		}

		private ServerUnit unit;

		internal List<ServerUnit> proximityUnits = new List<ServerUnit>();

		internal List<ServerUnit> gunnerProximityEnemies = new List<ServerUnit>();

		internal List<ServerUnit> gunnerProximityFriends = new List<ServerUnit>();

		internal Queue<ShootableUnit> shootableUnits = new Queue<ShootableUnit>();

		internal Queue<ShootableUnit> unShootableUnits = new Queue<ShootableUnit>();

		/// <summary>
		/// The outer ServerUpdate resets this to 6 on every tick for every active unit, whether or
		/// not the unit is scanned.
		/// </summary>
		internal int numOfCalculationsLeftInFrame;

		private UnitProximity()
		{
		}

		internal UnitProximity(ServerUnit unit)
		{
			this.unit = unit;
			// Clearing every flag means the unit counts as unseen and unheard by all teams until
			// its first scan.
			unit.state.canBeSeenByTeams = TeamIdFlag.None;
			unit.state.heardByTeams = TeamIdFlag.None;
			unit.state.canBeHeardForFeedbackByTeams = TeamIdFlag.None;
			unit.state.detectedByTeams = TeamIdFlag.None;
			unit.state.identifiedByTeams = TeamIdFlag.None;
		}

		private void SetTeamIdFlag(ref TeamIdFlag flag, TeamId team)
		{
			// OR-ing adds this team's bit and keeps any teams already set.
			flag |= TeamIdToFlag(team);
		}

		/// <summary>
		/// Linear search over the queue, so the cost grows with the number of queued entries.
		/// </summary>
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
			// No duplicate check is made, so the same unit can be queued more than once.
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
			// All entries start at 20 and are decremented together, so older entries are never
			// younger than newer ones. The expired ones are therefore exactly the first
			// expiredCount in queue order, and dequeuing that many removes only them.
			int expiredCount = 0;
			foreach (ShootableUnit item in shootableUnitQueue)
			{
				if (item.lifetime-- <= 0)
				{
					expiredCount++;
				}
			}
			for (int i = 0; i < expiredCount; i++)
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
			// Snapshot of the previous scan's detections, read below so OnUnitDetected fires only
			// for teams that were not already detecting this unit.
			TeamIdFlag detectedByTeams = unit.state.detectedByTeams;
			// For mine2 units canBeSeenByTeams is not reset, so bits from earlier scans are kept
			// and only added to.
			if (!unit.isMine2Unit)
			{
				unit.state.canBeSeenByTeams = TeamIdToFlag(team);
			}
			unit.state.heardByTeams = TeamIdFlag.None;
			unit.state.canBeHeardForFeedbackByTeams = TeamIdFlag.None;
			unit.state.detectedByTeams = TeamIdFlag.None;
			unit.state.identifiedByTeams = TeamIdFlag.None;
			int teamIdx = (int)team;
			bool isShooting = unit.damageSystem.IsShooting();
			// Hearing reach is 100, compared squared (10000) against squared distances.
			float hearingRangeSqr = Utils.Sqr(100f);
			float identificationRange = unit.GetIdentificationRange();
			Vec2 ownPos = (Vec2)unit.ServerPosition;
			// Radius is 350 on naval levels (squared 122500) and 100 elsewhere (squared 10000).
			float scanRadius = (MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel ? 350f : 100f);
			float scanRadiusSqr = scanRadius * scanRadius;
			// Grid bounds of the square around the unit with half-size scanRadius, clamped to the grid.
			// The upper bounds are exclusive: with a 64-wide cell, x offset 200 and radius 100,
			// columns 1 through 4 are scanned.
			int minX = Mathf.Max(Mathf.FloorToInt((ownPos.x + ps.halfMapWidth - scanRadius) * ps.proximityGridCellWidthInv), 0);
			int maxX = Mathf.Min(Mathf.CeilToInt((ownPos.x + ps.halfMapWidth + scanRadius) * ps.proximityGridCellWidthInv), ps.proximityGridWidth);
			int minZ = Mathf.Max(Mathf.FloorToInt((ownPos.z + ps.halfMapWidth - scanRadius) * ps.proximityGridCellWidthInv), 0);
			int maxZ = Mathf.Min(Mathf.CeilToInt((ownPos.z + ps.halfMapWidth + scanRadius) * ps.proximityGridCellWidthInv), ps.proximityGridWidth);
			List<UnitGridRecord>[] grid = MonoBehaviourSingleton<GameLogic>.instance.proximitySystem.proximityGrid;
			float detectionRangeSqr = detectionRange * detectionRange;
			float identificationRangeSqr = identificationRange * identificationRange;
			float maxFriendlyGunnerRangeSqr = unit.GetMaxFriendlyGunnerRangeSqr();
			float maxHostileGunnerRangeSqr = unit.GetMaxHostileGunnerRangeSqr();
			for (int i = minZ; i < maxZ; i++)
			{
				for (int j = minX; j < maxX; j++)
				{
					// Cells are stored row-major: column j plus row i times the grid width.
					foreach (UnitGridRecord item in grid[j + i * ps.proximityGridWidth])
					{
						ServerUnit other = item.unit;
						RecordType type = item.type;
						// Patrol-point records are measured from the patrol position, not from
						// where the aircraft actually is.
						Vec2 otherPos = (Vec2)((type != RecordType.PatrolPoint) ? other.ServerPosition : other.state.patrolPosition);
						// Both of this unit's own records are skipped, including its patrol-point
						// record.
						if (other == this.unit)
						{
							continue;
						}
						float distSqr = (otherPos - ownPos).sqrMagnitude;
						// The cell range is a square, so this cuts the scan down to the circle of
						// scanRadius.
						if (distSqr >= scanRadiusSqr)
						{
							continue;
						}
						bool otherAbandoned = other.IsAbandoned();
						bool untargetable = otherAbandoned || other.IsDestroyableObject() || !other.IsTargetable();
						// Patrol-point records stay out of the neighbour and gunner lists. They
						// still take part in the sight checks below, so an aircraft can observe
						// from its patrol point.
						if (type != RecordType.PatrolPoint)
						{
							proximityUnits.Add(other);
						}
						TeamId otherTeam = other.team;
						if (!untargetable && type != RecordType.PatrolPoint)
						{
							if (team == otherTeam)
							{
								if (distSqr < maxFriendlyGunnerRangeSqr)
								{
									gunnerProximityFriends.Add(other);
								}
							}
							else if (distSqr < maxHostileGunnerRangeSqr)
							{
								gunnerProximityEnemies.Add(other);
							}
						}
						// An observer with no sight range adds no flags at all; the continue also
						// skips both hearing checks.
						float sightRange = other.GetSightRange(false);
						if (sightRange <= 0f)
						{
							continue;
						}
						if (this.unit.GetUnitType() == UnitType.Mine && GameLogic.IsAlternativeProjectileSystemEnabled())
						{
							Player player = other.GetPlayer();
							// While the alternative projectile system is enabled, a mine is
							// ignored by observers whose player control is non-zero. The exception
							// is a multiplayer game where that player's aiStrength is Hard.
							if (player.control != 0 && (!Multiplayer.instance.IsMultiplayerGame || player.aiStrength != Player.AIStrength.Hard))
							{
								continue;
							}
						}
						// Mines are only noticed by observers of the Rifle subtype.
						if (this.unit.GetUnitType() == UnitType.Mine && other.prototype.subtype != Subtype.Rifle)
						{
							continue;
						}
						// A HiddenReserveCave is only noticed by infantry.
						if (this.unit.prototype.auxType == AuxiliaryType.HiddenReserveCave && other.prototype.type != UnitType.Infantry)
						{
							continue;
						}
						// A negative detectionRange puts every observer in range. Otherwise the
						// observer must be within detectionRange, or have active binoculars and be
						// within its own sight range.
						if (detectionRange < 0f || distSqr < detectionRangeSqr || (other.HasActiveBinoculars() && distSqr < sightRange * sightRange))
						{
							int otherTeamIdx = (int)otherTeam;
							SetTeamIdFlag(ref this.unit.state.canBeSeenByTeams, otherTeam);
							// Detection needs an enemy team not yet recorded in this scan. The
							// unit must also be in the observer player's visible area and within
							// the observer's base prototype sight.
							if (team != otherTeam && !CheckTeamIdFlag(this.unit.state.detectedByTeams, otherTeam))
							{
								float baseSightSqr = Utils.Sqr(other.prototype.sight);
								if (MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.IsPointVisibleByPlayer((Vec2)this.unit.ServerPosition, other.state.player) && distSqr < baseSightSqr)
								{
									SetTeamIdFlag(ref this.unit.state.detectedByTeams, otherTeam);
									if (!this.unit.IsAbandoned() && !otherAbandoned && !this.unit.state.isNeutralTarget)
									{
										// The row is the detecting team and the column is this
										// unit's team.
										ps.teamDetectionMatrix[otherTeamIdx, teamIdx] = true;
										if (!CheckTeamIdFlag(detectedByTeams, otherTeam))
										{
											other.AddEvent(new OnUnitDetected(this.unit));
										}
									}
								}
							}
							// Identification does not check teams, so friendly observers also set
							// their own team's bit.
							if (distSqr < identificationRangeSqr)
							{
								SetTeamIdFlag(ref this.unit.state.identifiedByTeams, otherTeam);
							}
						}
						// The unit is heard only while it is shooting.
						if (isShooting && distSqr < hearingRangeSqr)
						{
							SetTeamIdFlag(ref this.unit.state.heardByTeams, otherTeam);
						}
						if (distSqr < hearingRangeSqr && other.CanHearForFeedback())
						{
							SetTeamIdFlag(ref this.unit.state.canBeHeardForFeedbackByTeams, otherTeam);
						}
					}
				}
			}
			// After the grid pass, aircraft detectors among the huge units may reveal this unit
			// from any distance within the airborne radius, regardless of scanRadius.
			float airborneDetectionRadius = this.unit.prototype.airborneDetectionRadius;
			// The negated comparison also returns when the radius is NaN.
			if (!(airborneDetectionRadius > 0f))
			{
				return;
			}
			airborneDetectionRadius *= airborneDetectionRadius;
			foreach (ServerUnit hugeUnit in MonoBehaviourSingleton<GameLogic>.instance.hugeUnits)
			{
				if (Utils.HasFlag(hugeUnit.prototype.auxType, AuxiliaryType.AircraftDetector))
				{
					TeamId detectorTeam = hugeUnit.team;
					// A team that already sees the unit gets no second reveal and no event.
					if (detectorTeam != team && !CheckTeamIdFlag(this.unit.state.canBeSeenByTeams, detectorTeam))
					{
						Vec2 detectorPos = (Vec2)hugeUnit.ServerPosition;
						float detectorDistSqr = (detectorPos - ownPos).sqrMagnitude;
						if (detectorDistSqr < airborneDetectionRadius)
						{
							SetTeamIdFlag(ref this.unit.state.canBeSeenByTeams, detectorTeam);
							hugeUnit.AddEvent(new OnUnitDetected(this.unit));
						}
					}
				}
			}
		}

		internal bool CanBeSeenByPlayer(PlayerId player)
		{
			// The player is mapped to its team, and the answer comes from the flags of the latest
			// scan.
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
			// Team indices 0 to 3 are checked, matching the 4×4 detection matrix and skipping the
			// unit's own team.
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

	/// <summary>
	/// Per-projectile list of nearby local-player units, used to decide whether the projectile is
	/// close enough for that player to hear.
	/// </summary>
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
			// The radius is ten steps of 0.05 × speed, matching the 10 updates between refreshes,
			// plus the 100 hearing reach. Example: speed 200 gives step 10 and radius 200.
			float stepDistance = 0.05f * projectile.prototype.speed;
			collectionRadius = 10 * stepDistance + 100f;
			CollectUnitsToWatch((Vec2)projectile.serverState.position);
		}

		private void CollectUnitsToWatch(Vec2 pos)
		{
			proximityUnits.Clear();
			float radiusSqr = collectionRadius * collectionRadius;
			UnitGrid.Enumerator unitsInAround = MonoBehaviourSingleton<GameLogic>.instance.unitGrid.GetUnitsInAround(pos, collectionRadius);
			while (unitsInAround.MoveNext())
			{
				ServerUnit unit = unitsInAround.unit;
				// Only the local player's units are kept, and units on the attacker's team are
				// skipped.
				if (unit.state.player != MonoBehaviourSingleton<GameLogic>.instance.localPlayer)
				{
					continue;
				}
				if (projectile.attackerUnit != null && unit.team == projectile.attackerUnit.team)
				{
					continue;
				}
				float distSqr = ((Vec2)unit.ServerPosition - pos).sqrMagnitude;
				// Contains keeps each unit in the list once.
				if (!proximityUnits.Contains(unit) && distSqr < radiusSqr && unit.CanHearForFeedback())
				{
					proximityUnits.Add(unit);
				}
			}
		}

		internal void ServerUpdate()
		{
			// The list is rebuilt on every 10th call; the constructor performs the first
			// collection.
			frameIdx = (frameIdx + 1) % 10;
			if (frameIdx == 0)
			{
				CollectUnitsToWatch((Vec2)projectile.serverState.position);
			}
			float hearingRangeSqr = Utils.Sqr(100f);
			Vec2 position = (Vec2)projectile.serverState.position;
			foreach (ServerUnit proximityUnit in proximityUnits)
			{
				float distSqr = ((Vec2)proximityUnit.ServerPosition - position).sqrMagnitude;
				if (distSqr < hearingRangeSqr)
				{
					// The flag is only ever set here, never cleared, so once heard the projectile
					// stays marked.
					projectile.isDetectedByLocalPlayer = true;
					break;
				}
			}
		}
	}

	/// <summary>
	/// Indexed [observer team, observed team]; set during unit scans and cleared every phaseCount
	/// ticks.
	/// </summary>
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
		// Ceiling division, so a partial edge cell still counts. Example: mapWidth 1000 gives
		// (1000+63)/64 = 16 cells per side.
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
		// The int cast truncates toward zero, so offsets just below zero (above −64) still land in
		// column or row 0. Records beyond the grid are dropped by the bounds check.
		int cellX = (int)((position.x + halfMapWidth) * proximityGridCellWidthInv);
		int cellZ = (int)((position.z + halfMapWidth) * proximityGridCellWidthInv);
		if (cellX >= 0 && cellX < proximityGridWidth && cellZ >= 0 && cellZ < proximityGridWidth)
		{
			proximityGrid[cellX + cellZ * proximityGridWidth].Add(new UnitGridRecord
			{
				unit = serverUnit,
				type = rType
			});
		}
	}

	internal void ServerUpdate()
	{
		// The grid must be rebuilt before the unit scans, which read it through the ps argument.
		SortUnitsIntoTheGrid();
		// The phase advances before selection, so the first tick uses phase 1.
		phase = (phase + 1) % phaseCount;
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
			serverUnit.proximity.numOfCalculationsLeftInFrame = 6;
			serverUnit.proximity.UpdateShootableUnitsLifetime();
			// Because && binds tighter than ||, the first call scans every active unit, even dead
			// ones.
			if (serverUnit.unitIdx % phaseCount == phase && serverUnit.IsAlive() || !initialized)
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
