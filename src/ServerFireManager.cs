/*
 * Manages burning ground areas: AddFireArea refreshes a nearby area with time left or creates a
 * new one, and ServerUpdate ages the areas, then on a fixed interval damages everything inside
 * them and tramples the ground beneath. Each area grows its radius and removes itself once its
 * lifetime, counted from its last refresh, runs out. A unit is damaged at most once per damage
 * tick, even inside several areas.
 */
using System;
using System.Collections.Generic;

using DamageType = DamageSystem.DamageType;
using AttackerDirection = DamageSystem.AttackerDirection;

using UnityEngine;
using Kite;

public class ServerFireArea {
    private float timeCreated;
    private float timeRefreshed;
    private ServerUnit unit;

    internal ServerFireArea(ServerUnit unit, Vector3 position) {
        this.unit = unit;
        this.position = position;

        timeCreated = GameLogic.serverTime;
        timeRefreshed = timeCreated;
        currentRadius = fireProperties.fireAreaStartRadius;
    }

    internal Vector3 position {
        get;
        private set;
    }

    internal float currentRadius {
        get;
        private set;
    }

    internal bool isAlive {
        get { return timeLeft > 0; }
    }

    internal float timeLeft {
        get { return GetAreaLifeTime() - (GameLogic.serverTime - timeRefreshed); }
    }

    private DamageSystemPrototype.FireProperties fireProperties {
        get { return DamageSystemPrototype.instance.fireProperties; }
    }

    /// <summary>
    /// Example: a 10 s base lifetime with advancedCombustionBonusTime 20 gives 12 s; the bonus
    /// needs an infantry creator whose player has AdvancedCombustion.
    /// </summary>
    float GetAreaLifeTime() {
        float lifeTime = fireProperties.fireAreaLifeTime;
        bool hasAdvancedCombustionBonus = unit.prototype.type == UnitType.Infantry
                                && MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.AdvancedCombustion);

        if (hasAdvancedCombustionBonus) {
            lifeTime *= 1f + 0.01f * SkillSystemPrototype.instance.skillParams.advancedCombustionBonusTime;
        }

        return lifeTime;
    }

    internal void Refresh() {
        timeRefreshed = GameLogic.serverTime;
    }

    /// <summary>
    /// Removing itself changes the manager's list during its loop, which is why that loop runs
    /// backwards.
    /// </summary>
    internal void ServerUpdate() {
        if (!isAlive) {
            MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnFireAreaExpiredEvent(this));
            ServerFireManager.instance.RemoveFireArea(this);
            return;
        }

        //Update radius
        float totalTimeRatio = (GameLogic.serverTime - timeCreated) / fireProperties.fireAreaLifeTime;
        // Counted from creation against the base lifetime, so refreshing does not shrink the area;
        // Mathf.Lerp clamps, so the radius then stays at fireAreaEndRadius.
        currentRadius = Mathf.Lerp(fireProperties.fireAreaStartRadius, fireProperties.fireAreaEndRadius, totalTimeRatio);
    }

    internal void DamageUnit(ServerUnit unit) {
        unit.damageSystem.TakeDamage(unit, position, DamageSystem.DamageType.Hit, fireProperties.fireAreaDamage, ProjectileType.Flame, DamageSystem.AttackerDirection.Bottom, currentRadius, SpecialDamageType.Fire, AmmoType.Bullet, ExplosionForceType.NoExplosion);
        unit.lastTimeDamagedByFire = GameLogic.serverTime;
    }
}

public class ServerFireManager {
    List<ServerFireArea> fireAreas = new List<ServerFireArea>();
    float lastDamageTime;

    /// <summary>
    /// A squared distance, so a fire within 2 units, measured in all three axes, counts as the same
    /// spot.
    /// </summary>
    const float RefreshDistanceTresholdSqr = 4f;
    const float RefreshTimeLeftTreshold = 1.5f;

    public static ServerFireManager instance {
        get { return MonoBehaviourSingleton<GameLogic>.instance.serverFireManager; }
    }

    DamageSystemPrototype.FireProperties fireProperties {
        get { return DamageSystemPrototype.instance.fireProperties; }
    }

    /// <summary>
    /// Example: an area at (0,0,0) with 3 s left and a fire at (1,0,1) give squared distance 2, so
    /// that area is refreshed; areas with 1.5 s or less left are not reused.
    /// </summary>
    internal void AddFireArea(ServerUnit attackerUnit, Vector3 position) {
        attackerUnit.lastTimeFireAreaCreated = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;

        //If we have already created a fire area, just refresh it's lifeTime
        foreach (ServerFireArea fireArea in fireAreas) {
            if ((fireArea.position - position).sqrMagnitude < RefreshDistanceTresholdSqr &&
                fireArea.timeLeft > RefreshTimeLeftTreshold) {
                fireArea.Refresh();
                return;
            }
        }

        //Create an area fire
        ServerFireArea newFireArea = new ServerFireArea(attackerUnit, position);
        fireAreas.Add(newFireArea);
        MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnFireAreaCreatedEvent(newFireArea));
    }

    internal void RemoveFireArea(ServerFireArea fireArea) {
        fireAreas.Remove(fireArea);
    }

    internal void ServerStart() {

    }

    internal void ServerUpdate() {
        // While disabled, areas neither expire nor do damage, though AddFireArea still adds them.
        if(MonoBehaviourSingleton<ClientFireManager>.instance.fireEnabled == false) {
            return;
        }

        float currentTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;
        for (int i = fireAreas.Count - 1; i >= 0; i--) {
            fireAreas[i].ServerUpdate();
        }

        // lastDamageTime starts at 0, so the first tick comes once elapsedTime passes the
        // interval.
        if (currentTime > lastDamageTime + fireProperties.fireAreaDamageInterval) {
            DamageUnits();
            TrampleSurface();
            lastDamageTime = currentTime;
        }
    }

    List<ServerUnit> damagedUnitsThisFrame = new List<ServerUnit>();
    void DamageUnits() {
        damagedUnitsThisFrame.Clear();

        foreach (ServerFireArea fireArea in fireAreas) {
            List<ServerUnit> foundUnits = MonoBehaviourSingleton<GameLogic>.instance.unitGrid.GetAllUnitsAround((Vec2)fireArea.position, fireArea.currentRadius);

            //Damage units
            foreach(ServerUnit foundUnit in foundUnits) {
                // Crew members are hit along with their unit even when the grid search did not
                // return them.
                List<ServerUnit> unitCollection = new List<ServerUnit>();
                unitCollection.Add(foundUnit);
                unitCollection.AddRange(foundUnit.crewManager.units);

                foreach(ServerUnit unit in unitCollection) {
                    if(!damagedUnitsThisFrame.Contains(unit)) {
                        fireArea.DamageUnit(unit);
                        damagedUnitsThisFrame.Add(unit);
                    }
                }
            }

            //Damage props
            List<PropObject> propObjects = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.propMap.GetPropsAround((Vec2)fireArea.position, fireArea.currentRadius, true);
            foreach (PropObject prop in propObjects) {
                ServerUnit unit = prop.unit;
                // The shared list keeps a prop's unit from being hit twice when it was also found
                // as a unit.
                if (!damagedUnitsThisFrame.Contains(unit) && unit.prototype.isVulnerableToFire) {
                    fireArea.DamageUnit(unit);
                    damagedUnitsThisFrame.Add(unit);
                }
            }
        }
    }

    private void TrampleSurface() {
        foreach (ServerFireArea fireArea in fireAreas) {
            MonoBehaviourSingletonEditMode<TerrainManager>.Instance.ServerTrampleSurface(fireArea.position, fireArea.currentRadius, false);
        }
    }
}
