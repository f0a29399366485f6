/*
 * Carries server-side unit events over to the client's presentation layer. Each class stores its
 * arguments in its constructor and, when Dispatch is called, hands them to the unit's clientUnit,
 * its feedback object, one of its weapons, or a game-wide singleton such as GameLogic, InGameUI or
 * Multiplayer. Most Dispatch methods first check that the unit inherited from ServerUnitEvent has
 * a clientUnit, and do nothing if it does not. Events that refer to a second ServerUnit pass on
 * that unit's clientUnit rather than the server object. A few events act on game-wide state
 * instead of a single unit: command sending, capture notifications and the end-of-game timer.
 */
using UnityEngine;

class OnWeaponShootEvent : ServerUnitEvent
{
    /// <summary>
    /// Static profiler section shared by every shoot event, so the time of all weapon-shot
    /// dispatches is added together under one client-frame label.
    /// </summary>
    static Profiler.Section profileOnWeaponShootEvent = new Profiler.Section("Dispatch/OnWeaponShootEvent", Profiler.Frame.Client);

    /// <summary>
    /// weaponIdx selects the weapon through clientUnit.GetWeapon; barrelIdx goes to both the
    /// feedback and the weapon so that both act on the same barrel.
    /// </summary>
    int weaponIdx, barrelIdx;
    bool playEffect;
    bool playShells;
    ClientWeapon.WeaponSoundMode soundMode;
    DamageSystem.DamageType damageType;
    Vector3 targetPoint;
    /// <summary>
    /// Optional and null by default; it is passed both to the weapon's shot handling and to
    /// HasSound, so it can affect whether the shot counts as audible.
    /// </summary>
    ServerProjectile projectile;

    internal OnWeaponShootEvent(int weaponIdx, int barrelIdx, bool playEffect, bool playShells, ClientWeapon.WeaponSoundMode soundMode, DamageSystem.DamageType damageType, Vector3 targetPoint, ServerProjectile projectile = null)
    {
        this.weaponIdx = weaponIdx;
        this.barrelIdx = barrelIdx;
        this.playEffect = playEffect;
        this.playShells = playShells;
        this.soundMode = soundMode;
        this.damageType = damageType;
        this.targetPoint = targetPoint;
        this.projectile = projectile;
    }

    internal override void Dispatch()
    {
        if (!unit.clientUnit)
            return;

        // Begin comes after the clientUnit check, so the early return above never leaves the
        // section open; it must stay paired with End at the bottom.
        profileOnWeaponShootEvent.Begin();

        // Muzzle feedback and weapon effects run only when the unit is visible to the visibility
        // system or can be heard by the local player; otherwise the shot produces no effects on
        // this client.
        if (unit.clientUnit.feedback.isVisibleByVisibilitySystem || unit.CanBeHeardForFeedback(MonoBehaviourSingleton<GameLogic>.instance.localPlayer))
        {
            unit.clientUnit.feedback.OnWeaponShoot(weaponIdx, barrelIdx);
            unit.clientUnit.GetWeapon(weaponIdx).OnWeaponShoot(playEffect, playShells, soundMode, barrelIdx, damageType, targetPoint, projectile);
        }

        // The flock disturbance is outside the visibility check, so birds near ServerPosition
        // scatter whenever the weapon reports a sound for this projectile, even when the shooter
        // is unseen.
        if (unit.clientUnit.GetWeapon(weaponIdx).HasSound(projectile))
            MonoBehaviourSingleton<FlockManager>.instance.TrampleFlock(unit.ServerPosition, FlockTrampleType.Shot);

        profileOnWeaponShootEvent.End();
    }
}

class OnRepairEvent : ServerUnitEvent
{
    int weaponIdx;
    ServerUnit targetUnit;

    internal OnRepairEvent(int weaponIdx, ServerUnit targetUnit)
    {
        this.weaponIdx = weaponIdx;
        this.targetUnit = targetUnit;
    }

    internal override void Dispatch()
    {
        if (!unit.clientUnit)
            return;

        ClientWeapon clientWeapon = unit.clientUnit.GetWeapon(weaponIdx);
        // The weapon at weaponIdx is cast directly to ClientRepairkit; if it is any other
        // ClientWeapon type, the cast throws InvalidCastException.
        ClientRepairkit clientReparekit = (ClientRepairkit)clientWeapon;
        // Effects are created toward the repaired target's client unit, not toward the repairing
        // unit.
        clientReparekit.OnCreateEffects(targetUnit.clientUnit);
    }
}

class OnRepairStopEvent : ServerUnitEvent
{
    int weaponIdx;

    internal OnRepairStopEvent(int weaponIdx)
    {
        this.weaponIdx = weaponIdx;
    }

    internal override void Dispatch()
    {
        if (!unit.clientUnit)
            return;

        ClientWeapon clientWeapon = unit.clientUnit.GetWeapon(weaponIdx);
        ClientRepairkit clientReparekit = (ClientRepairkit)clientWeapon;
        // Ends the effects that OnRepairEvent started on the same weapon index.
        clientReparekit.OnStopEffects();
    }
}

class OnImpactEvent : ServerUnitEvent
{
    readonly Vector3 impactDir;
    readonly float damage;

    internal OnImpactEvent(Vector3 impactDir, float damage)
    {
        this.impactDir = impactDir;
        this.damage = damage;
    }
    internal override void Dispatch()
    {
        if(unit.clientUnit) {
            // Direction and damage go to the feedback unchanged, leaving any scaling of the
            // reaction to the feedback object.
            unit.clientUnit.feedback.OnImpact(impactDir, damage);
        }
    }
}

class OnDemolishEvent : ServerUnitEvent
{
    readonly Kite.Vec2 source;

    internal OnDemolishEvent(Kite.Vec2 source)
    {
        this.source = source;
    }

    internal override void Dispatch()
    {
        // Only obstacles record a demolish source; their feedback is treated as BridgeFeedback and
        // given the Kite.Vec2 point the demolition came from.
        if (unit.clientUnit && unit.clientUnit.IsObstacle())
            (unit.clientUnit.feedback as BridgeFeedback).SetDemolishSource(source);
    }
}

class OnUnitAttackedEvent : ServerUnitEvent
{
    public OnUnitAttackedEvent()
    {
    }

    internal override void Dispatch()
    {
        unit.clientUnit.feedback.OnUnitAttacked();
    }
}

class OnWalkingDieEvent : ServerUnitEvent
{
    public OnWalkingDieEvent()
    {
    }

    internal override void Dispatch()
    {
        unit.clientUnit.feedback.OnWalkingDie();
    }
}

class OnDieEvent : ServerUnitEvent
{
    static Profiler.Section profileOnDieEvent = new Profiler.Section("Dispatch/OnDieEvent", Profiler.Frame.Client);

    /// <summary>
    /// Internal so the feedback can read it, because Dispatch passes the whole event rather than
    /// the flag.
    /// </summary>
    internal bool instantRagdoll;

    public OnDieEvent(bool instantRagdoll)
    {
        this.instantRagdoll = instantRagdoll;
    }

    internal override void Dispatch()
    {
        profileOnDieEvent.Begin();

        if (unit.clientUnit)
        {
            // The event object itself is handed over, which gives OnDie access to instantRagdoll.
            unit.clientUnit.feedback.OnDie(this);
        }

        profileOnDieEvent.End();
    }
}

class OnSetActiveEvent : ServerUnitEvent
{
    bool active;

    internal OnSetActiveEvent(bool active)
    {
        this.active = active;
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit)
        {
            unit.clientUnit.OnSetActive(active);
        }
    }
}

class OnLoadUnit : ServerUnitEvent
{
    ServerUnit crewMember;

    internal OnLoadUnit(ServerUnit crewMember)
    {
        this.crewMember = crewMember;
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit)
        {
            // The crew member's client unit is passed to the carrier's feedback, so the crew
            // member must have a client unit of its own.
            unit.clientUnit.feedback.OnLoadUnit(crewMember.clientUnit);
        }
    }
}

class OnStoreUnit : ServerUnitEvent
{
    ServerUnit cargo;

    internal OnStoreUnit(ServerUnit cargo)
    {
        this.cargo = cargo;
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit)
        {
            unit.clientUnit.feedback.OnStoreUnit(cargo.clientUnit);
        }
    }
}

class OnUnLoadUnit : ServerUnitEvent
{
    ServerUnit crewMember;
    Vector3 pos;
    bool selectCrew;
    bool allowFadeIn;

    internal OnUnLoadUnit(ServerUnit crewMember, Vector3 pos, bool selectCrew, bool allowFadeIn = true)
    {
        this.crewMember = crewMember;
        this.pos = pos;
        this.selectCrew = selectCrew;
        this.allowFadeIn = allowFadeIn;
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit)
        {
            // allowFadeIn is true unless the constructor was given false.
            unit.clientUnit.feedback.OnUnLoadUnit(crewMember.clientUnit, pos, selectCrew, allowFadeIn);
        }
    }
}

class OnDeselectUnit : ServerUnitEvent
{
    public OnDeselectUnit()
    {
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit)
        {
            // Clears the selection flag directly on the client unit, without going through
            // feedback.
            unit.clientUnit.isSelected = false;
        }
    }
}

class OnUnStoreUnit : ServerUnitEvent
{
    ServerUnit cargo;
    bool selectCargo;

    internal OnUnStoreUnit(ServerUnit cargo, bool selectCargo)
    {
        this.cargo = cargo;
        this.selectCargo = selectCargo;
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit)
        {
            unit.clientUnit.feedback.OnUnStoreUnit(cargo.clientUnit, selectCargo);
        }
    }
}

class OnAddUnitToGroup : ServerUnitEvent
{
    UnitGroup unitGroup;

    internal OnAddUnitToGroup(UnitGroup unitGroup)
    {
        this.unitGroup = unitGroup;
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit)
        {
            // Reparents the client object under the group's transform in the Unity scene
            // hierarchy.
            unit.clientUnit.transform.parent = unitGroup.transform;
        }
    }
}

class OnRemoveUnitFromGroup : ServerUnitEvent
{
    public OnRemoveUnitFromGroup()
    {
    }

    internal override void Dispatch()
    {
        if (!unit.clientUnit)
            return;

        // The order of the checks decides the store: a unit that is a building goes to
        // buildingStore even if it would also pass IsBridgeOrObstacle. Every other unit that is
        // not a bridge or obstacle ends up in unitStore.
        if (unit.IsBuilding())
        {
            unit.clientUnit.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.buildingStore.transform;
        }
        else if (unit.IsBridgeOrObstacle())
        {
            unit.clientUnit.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.bridgeStore.transform;
        }
        else
        {
            unit.clientUnit.transform.parent = MonoBehaviourSingleton<GameLogic>.instance.unitStore.transform;
        }
    }
}

class OnSetupBuildingCrew : ServerUnitEvent
{
    ServerUnit[] crew;

    internal OnSetupBuildingCrew(ServerUnit[] crew)
    {
        this.crew = crew;
    }

    internal override void Dispatch()
    {
        if (!unit.clientUnit)
            return;

        // Slot index follows the array position, and null entries are passed as null so the
        // feedback sees the empty seat; for example crew {A, null, B} sets slot 0 to A, slot 1 to
        // empty and slot 2 to B.
        for (int i = 0, l = crew.Length; i < l; i++)
        {
            unit.clientUnit.feedback.OnBuildingCrewSetup(i, crew[i] == null ? null : crew[i].clientUnit);
        }
    }
}

class OnUpdateCrew : ServerUnitEvent
{
    public OnUpdateCrew()
    {
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit)
        {
            // Refreshes the feedback's display of stored units from the unit's current state.
            unit.clientUnit.feedback.UpdateStoredUnits();
        }
    }
}

class OnCloseHatch : ServerUnitEvent
{
    public OnCloseHatch()
    {
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit)
        {
            unit.clientUnit.feedback.CloseHatch();
        }
    }
}

class OnUpdateOfficer : ServerUnitEvent
{
    ServerUnit crewMember;

    /// <summary>
    /// Tells the feedback whether the officer is revealed during initialisation, revealed later, or
    /// hidden.
    /// </summary>
    internal enum Option { RevealFromInit, Reveal, Hide }
    Option option;

    internal OnUpdateOfficer(ServerUnit crewMember, Option option)
    {
        this.crewMember = crewMember;
        this.option = option;
    }

    internal override void Dispatch()
    {
        // This static flag is set before the clientUnit check, so outline and silhouette colors
        // are marked for refresh even when this unit has no client object.
        UnitFeedbackBase.needOutlineAndSilhouetteColorUpdate = true;

        if (unit.clientUnit)
        {
            unit.clientUnit.feedback.UpdateOfficer(crewMember.clientUnit, option);
        }
    }
}

class OnSetTractorEvent : ServerUnitEvent
{
    ServerUnit tractor;

    internal OnSetTractorEvent(ServerUnit tractor)
    {
        this.tractor = tractor;
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit)
        {
            // A null tractor is passed on as null, which lets the same call detach the tractor.
            unit.clientUnit.OnSetTractor(tractor == null ? null : tractor.clientUnit);
        }
    }
}

class OnSetTrailerEvent : ServerUnitEvent
{
    ServerUnit trailer;

    internal OnSetTrailerEvent(ServerUnit trailer)
    {
        this.trailer = trailer;
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit)
        {
            // Same null handling as for tractors: no trailer is passed on as null.
            unit.clientUnit.OnSetTrailer(trailer != null ? trailer.clientUnit : null);
        }
    }
}

class OnWeaponChangeStartedEvent : ServerUnitEvent
{
    internal OnWeaponChangeStartedEvent()
    {
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit)
        {
            unit.clientUnit.feedback.OnWeaponChangeStarted();
        }
    }
}

class OnSetAircraftPatrolAreaEvent : ServerUnitEvent
{
    bool show;

    internal OnSetAircraftPatrolAreaEvent(bool show)
    {
        this.show = show;
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit)
        {
            ((AircraftFeedback)unit.clientUnit.feedback).ShowBeacon(show);
        }
    }
}

class OnAircraftCalledBackEvent : ServerUnitEvent
{
    public OnAircraftCalledBackEvent()
    {
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit)
        {
            ((AircraftFeedback)unit.clientUnit.feedback).SetCalledBack(true);
        }
    }
}

class OnDestroyUnitEvent : ServerUnitEvent
{
    public OnDestroyUnitEvent()
    {
    }

    internal override void Dispatch()
    {
        // Uses == null rather than the bool check. Unity's overloaded equality also treats a
        // destroyed object as null, so a second destroy only logs the unit's name.
        if (unit.clientUnit == null)
        {
            Debug.Log("OnDestroyUnitEvent: " + unit.name + " is already destroyed");
        }
        else
        {
            // Passes the event itself to the client unit's destroy handling.
            unit.clientUnit.OnDestroyUnit(this);
        }
    }
}

class OnTransferSelectionEvent : ServerUnitEvent
{
	internal OnTransferSelectionEvent()
	{
	}

	internal override void Dispatch()
	{
        if (unit.clientUnit)
		{
			unit.clientUnit.OnTransferSelectionEvent();
		}
	}
}

class OnVoiceOverEvent : ServerUnitEvent
{
    static Profiler.Section profileOnVoiceOverEvent = new Profiler.Section("Dispatch/OnVoiceOverEvent", Profiler.Frame.Client);

    internal VoiceLibrary.ReportType report;
    internal VoiceLibrary.ReportCause cause;
    internal VoiceLibrary.ReportChannel channel;
    /// <summary>
    /// Both flags default to true, both here and in the constructor parameters.
    /// </summary>
    internal bool allowStealth = true;
    internal bool informNotAccordingAircraftType = true;

    internal OnVoiceOverEvent(VoiceLibrary.ReportType report, VoiceLibrary.ReportCause cause, VoiceLibrary.ReportChannel channel = VoiceLibrary.ReportChannel.Variable, bool allowStealth = true, bool informNotAccordingAircraftType = true)
    {
        this.report = report;
        this.cause = cause;
        this.channel = channel;
        this.allowStealth = allowStealth;
        this.informNotAccordingAircraftType = informNotAccordingAircraftType;
    }

    internal override void Dispatch()
    {
        if (!unit.clientUnit)
            return;

        // Profiling starts only after the early return, so Begin and End stay paired.
        profileOnVoiceOverEvent.Begin();

        if (unit != null && unit.clientUnit != null)
        {
            unit.clientUnit.OnVoiceOver(this);
        }

        profileOnVoiceOverEvent.End();
    }
}

class OnUnitDetected : ServerUnitEvent
{
    ServerUnit otherUnit;

    public OnUnitDetected(ServerUnit otherUnit)
    {
        this.otherUnit = otherUnit;
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit)
        {
            // The detected unit is passed as its client unit, so it must have one.
            unit.clientUnit.OnUnitDetected(otherUnit.clientUnit);
        }
    }
}

class OnUnitTeleportEvent : ServerUnitEvent
{
    public OnUnitTeleportEvent()
    {
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit)
        {
            unit.clientUnit.feedback.OnUnitTeleportEvent();
        }
    }
}

class OnUnitFadeOutPermanently : ServerUnitEvent
{
    public OnUnitFadeOutPermanently()
    {
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit)
        {
            unit.clientUnit.feedback.FadeOutPermanently();
        }
    }
}

class OnRamEvent : ServerUnitEvent
{
    ServerUnit targetUnit;

    internal OnRamEvent(ServerUnit target)
    {
        targetUnit = target;
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit)
        {
            unit.clientUnit.feedback.OnRam(targetUnit.clientUnit);
        }
    }
}

class OnRampOpenedEvent : ServerUnitEvent
{
    Vector3 position;

    internal OnRampOpenedEvent(Vector3 position)
    {
        this.position = position;
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit)
        {
            unit.clientUnit.feedback.OnRampOpened(position);
        }
    }
}

class OnEnqueueCommandEvent : ServerUnitEvent
{
    Vector3 position;

    public OnEnqueueCommandEvent(Vector3 position)
    {
        this.position = position;
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit != null)
        {
            // The enqueue, dequeue and clear events together keep the feedback's list of queued
            // command positions in step with the server queue.
            unit.clientUnit.feedback.EnqueueCommandQueuePosition(position);
        }
    }
}

class OnDequeueCommandEvent : ServerUnitEvent
{
    public OnDequeueCommandEvent()
    {
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit != null)
        {
            unit.clientUnit.feedback.DequeueCommandQueuePosition();
        }
    }
}

class OnClearCommandQueueEvent : ServerUnitEvent
{
    public OnClearCommandQueueEvent()
    {
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit != null)
        {
            unit.clientUnit.feedback.ClearCommandQueuePosition();
        }
    }
}

class OnEngineerCreatedEvent : ServerUnitEvent
{
    public OnEngineerCreatedEvent()
    {
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit)
        {
            // FadeIn(true) is used here and for newly created nurses, so both spawn with the same
            // fade-in.
            unit.clientUnit.feedback.FadeIn(true);
        }
    }
}

class OnNurseCreatedEvent : ServerUnitEvent
{
    public OnNurseCreatedEvent()
    {
    }

    internal override void Dispatch()
    {
        if (unit.clientUnit)
        {
            unit.clientUnit.feedback.FadeIn(true);
        }
    }
}

class OnUnitCollisionEvent : ServerUnitEvent
{
    /// <summary>
    /// These fields are filled in after construction, because the constructor takes no arguments.
    /// </summary>
    internal ServerUnit colliderUnit;
    internal Kite.Vec2 position;

    public OnUnitCollisionEvent()
    {
    }

    internal override void Dispatch()
    {
        // Dispatches without a clientUnit check. Both units' client objects and the contact point
        // go to GameLogic.
        MonoBehaviourSingleton<GameLogic>.instance.OnUnitCollision(unit.clientUnit, colliderUnit.clientUnit, position);
    }
}

class OnSendCommandsEvent : ServerUnitEvent
{
    Packet packet;
    int frameCount;

    public OnSendCommandsEvent(Packet packet, int frameCount)
    {
        this.packet = packet;
        this.frameCount = frameCount;
    }

    internal override void Dispatch()
    {
        // Command packets are not sent once the match has reached Victory or Defeat.
        if (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.Victory ||
            MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.Defeat)
        {
            return;
        }

        // frameCount is sent with the packet to all players, so they can tie the commands to a
        // simulation frame.
        Multiplayer.instance.SendGameMessageToAll(frameCount, packet);
    }
}

class OnCaptureEvent : ServerUnitEvent
{
    internal ServerUnit capturedUnit;
    /// <summary>
    /// Team that owned the unit before the capture; it decides who hears the loss notification.
    /// </summary>
    internal TeamId originalOwnerTeam;

    internal OnCaptureEvent(ServerUnit capturedUnit, TeamId originalOwnerTeam)
    {
        this.capturedUnit = capturedUnit;
        this.originalOwnerTeam = originalOwnerTeam;
    }

    internal override void Dispatch()
    {
        Player localPlayer = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();

        // Only the team that lost the unit hears a notification, and nothing plays when there is
        // no local player.
        if (localPlayer != null && localPlayer.team == originalOwnerTeam)
        {
            // The factory type selects the voice line: CTFArmor plays the station loss,
            // CTFArmorBoat plays the harbor loss, and any other type plays the flag loss.
            if (capturedUnit.prototype.factoryType == FactoryType.CTFArmor)
            {
                MonoBehaviourSingleton<GameLogic>.instance.voiceSystem.PlayMissionVoice(MultiplayerPrototype.instance.captureTheFlag.stationLosingNotification, MissionVoiceMode.Normal, true);
            }
            else if (capturedUnit.prototype.factoryType == FactoryType.CTFArmorBoat)
            {
                MonoBehaviourSingleton<GameLogic>.instance.voiceSystem.PlayMissionVoice(MultiplayerPrototype.instance.captureTheFlag.harborLosingNotification, MissionVoiceMode.Normal, true);
            }
            else
            {
                MonoBehaviourSingleton<GameLogic>.instance.voiceSystem.PlayMissionVoice(MultiplayerPrototype.instance.captureTheFlag.flagLosingNotification, MissionVoiceMode.Normal, true);
            }
        }
    }
}

class OnGameEndTimerEvent : ServerUnitEvent
{
    /// <summary>
    /// Explicit values: Stop is 0 and Start is 1.
    /// </summary>
    public enum TimerState { Stop = 0, Start = 1 }
    
    internal TimerState state;
    internal TeamId team;

    internal OnGameEndTimerEvent(TimerState state, TeamId team)
    {
        this.state = state;
        this.team = team;
    }

    internal override void Dispatch()
    {
        // Hands the timer state and the team it concerns to the in-game UI.
        MetaGameSingleton<InGameUI>.instance.GameEndTimerEvent(state, team);
    }
}
