/*
 * Skirmish AI events record something that happened in a match, such as a flag spotted, a factory
 * lost or air support requested. Each event is stamped with the server time and tagged with the
 * teams that care about it. SkirmishEventManager.AddEvent stores every event in a recent list and
 * passes interested ones to each AI player of each interested SkirmishAI through
 * TryAddTrackedEvent. The manager's queries let callers find events by type and by whether any
 * reaction is attached yet. TrackedSkirmishEvent pairs an event with a player and its tuning
 * parameters, turning the event's age into a weight that falls linearly to zero over its lifetime.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

/// <summary>
/// None lets AddEvent keep an event in the recent list without handing it to any AI player.
/// </summary>
public enum SkirmishEventInterest
{
    None,
    Team1,
    Team2,
    Both
}

[Flags]
public enum SkirmishEventType
{
    NeutralFlagSpotted = 1,

    NeutralFlagCapturedByEnemy = 2,
    EnemyStartedCapturingFlag = 4,

    FlagCapturedByEnemy = 32,
    FlagLost = 64,

    NeutralFactorySpotted = 128,

    NeutralFactoryCapturedByEnemy = 256,
    EnemyStartedCapturingFactory = 512,

    FactoryCapturedByEnemy = 4096,
    FactoryLost = 8192,

    EnemyAirSupportNearby = 16384,
    NeutralZeppelinSpotted = 32768,
    NeutralZeppelinCapturedByEnemy = 65536,
    ZeppelinLost = 131072,
    CarryableResourceCreated = 262144,
    //a resource conveyor that can be carried was spawned (for example a truck spawned with industry or a supply drop)

    SkirmishAIUnitSpotted = 524288, 

    EventFriendPleadsForHelp = 1048579,
    EventFriendPleadsForHelpCompleted = 2097152,

    EventEnemySoldierNearBuilding = 4194304,
    EventEnemyUnitRunOver = 8388608,
   
    //the following are not meant to be used inside triggers, only used in skirmish AI
    EventBuiltSoldiers = 16777216,
    EventBuiltTank = 33554432,
    EventWillBuildInfantry = 67108864,
    EventWillBuildTank = 134217728,
    AirSupportRequested = 268435456
}

public abstract class SkirmishEvent
{
    /// <summary>
    /// Set only by the constructor; together with InterestedTeams it drives both dispatch in
    /// AddEvent and every query in SkirmishEventManager.
    /// </summary>
    public SkirmishEventType EventType { get; private set; }
    public SkirmishEventInterest InterestedTeams { get; set; }
    public int TrackingPlayerCount { get; set; }

    /// <summary>
    /// Base events report Invalid; subclasses override this to name the aircraft that should answer
    /// them.
    /// </summary>
    public virtual AircraftType HandledByAircraftType { get { return AircraftType.Invalid; } }

    /// <summary>
    /// Reactions attached by handlers; an empty list means nobody is handling the event yet.
    /// </summary>
    private List<SkirmishEventReaction> reactions = new List<SkirmishEventReaction>();

    public List<SkirmishEventReaction> Reactions { get { return reactions; } set { reactions = value; } }

    /// <summary>
    /// True once at least one reaction has a sentAircraft other than Invalid.
    /// </summary>
    public bool AircraftSent { get { return reactions.Any(r => r.sentAircraft != AircraftType.Invalid); } }
    /// <summary>
    /// Counts any reaction, even one that sent no aircraft, so an event can be handled while
    /// AircraftSent is still false.
    /// </summary>
    public bool IsBeingHandled { get { return reactions.Count > 0; } }

    public float CustomWeightModifier { get; private set; }

    /// <summary>
    /// Server time at construction; TrackedSkirmishEvent measures lifetime and weight decay from
    /// this moment.
    /// </summary>
    public float InvokeTime { get; private set; }

    protected SkirmishEvent(SkirmishEventType eventType, SkirmishEventInterest interestedTeams, float customWeightModifier = 1)
    {
        InvokeTime = GameLogic.serverTime;
        EventType = eventType;
        CustomWeightModifier = customWeightModifier;
        InterestedTeams = interestedTeams;
    }

    /// <summary>
    /// Both matches either team; None, and any TeamId other than Team1 or Team2, yields false.
    /// </summary>
    public bool IsTeamInterested(TeamId team)
    {
        switch (team)
        {
            case TeamId.Team1:

                return InterestedTeams == SkirmishEventInterest.Both || InterestedTeams == SkirmishEventInterest.Team1;

            case TeamId.Team2:

                return InterestedTeams == SkirmishEventInterest.Both || InterestedTeams == SkirmishEventInterest.Team2;
        }

        return false;
    }

    /// <summary>
    /// Maps Team2 to Team2 and every other value, including non-team ids, to Team1.
    /// </summary>
    public static SkirmishEventInterest GetInterestByTeam(TeamId team)
    {
        return team == TeamId.Team2 ? SkirmishEventInterest.Team2 : SkirmishEventInterest.Team1;
    }

    /// <summary>
    /// Folds each property into a running hash with seed 13 and factor 7. Because AircraftSent and
    /// IsBeingHandled are included, adding a reaction can change the hash of the same event, and
    /// InvokeTime makes two otherwise equal events created at different times hash differently.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = 13;
        hash = (hash * 7) + EventType.GetHashCode();
        hash = (hash * 7) + InterestedTeams.GetHashCode();
        hash = (hash * 7) + TrackingPlayerCount.GetHashCode();
        hash = (hash * 7) + HandledByAircraftType.GetHashCode();
        hash = (hash * 7) + Reactions.GetHashCode();
        hash = (hash * 7) + AircraftSent.GetHashCode();
        hash = (hash * 7) + IsBeingHandled.GetHashCode();
        hash = (hash * 7) + CustomWeightModifier.GetHashCode();
        hash = (hash * 7) + InvokeTime.GetHashCode();

        return hash;
    }
}

/// <summary>
/// Inspector-edited tuning for one event type; TrackedSkirmishEvent reads the lifetime multiplier
/// and the weight range from it.
/// </summary>
[Serializable]
public class SkirmishEventParams
{
    [Tooltip("What kind of event is this? (Should be unique).")]
    public SkirmishEventType eventType;
    
    [Tooltip("How long this event should hang around compared to the default event lifetime?")]
    public float lifetimeMultiplier;
    
    [Tooltip("The weight of the event compared to other events. (Default is 100.)")]
    public int randomWeightMin = 100;
    
    [Tooltip("The weight of the event compared to other events. (Default is 100.)")]
    public int randomWeightMax = 100;
}

public class TrackedSkirmishEvent
{
    /// <summary>
    /// The weight is drawn once here and kept for the tracked event's life. If min is at least max,
    /// min is used as is, so 100 and 100 give exactly 100; otherwise a value comes from
    /// Kite.ServerRandom.Range between them.
    /// </summary>
    public TrackedSkirmishEvent(Player player, SkirmishEvent skirmishEvent, SkirmishEventParams eventParams)
    {
        Player = player;
        Event = skirmishEvent;
        EventParams = eventParams;

        randomizedWeight = EventParams.randomWeightMin >= EventParams.randomWeightMax ? 
            EventParams.randomWeightMin: Kite.ServerRandom.Range(EventParams.randomWeightMin, EventParams.randomWeightMax);
    }

    public SkirmishEvent Event { get; private set; }
    public Player Player { get; private set; }

    public SkirmishEventType EventType { get { return Event.EventType; } }

    /// <summary>
    /// Events live 30 seconds times lifetimeMultiplier after being invoked; a multiplier of 2
    /// deprecates the event 60 seconds after InvokeTime.
    /// </summary>
    public float DeprecationTime { get { return Event.InvokeTime + 30 * EventParams.lifetimeMultiplier; } }
    /// <summary>
    /// Randomized weight scaled by remaining lifetime and the event's custom modifier, clamped so
    /// it never goes below zero past the deprecation time. Example: weight 100 and multiplier 2,
    /// checked 15 seconds after invocation, gives 0.75 * 100 * 1 = 75.
    /// </summary>
    public float CurrentWeight
    {
        get
        {

            var weight = LifetimeNormalized * randomizedWeight;
            return Mathf.Clamp(weight * Event.CustomWeightModifier, 0, float.MaxValue);
        }
    }
    public SkirmishEventParams EventParams { get; private set; }

    /// <summary>
    /// Works out to (DeprecationTime - now) / lifetime: 1 at InvokeTime, 0 at DeprecationTime, and
    /// negative after it, which CurrentWeight clamps away.
    /// </summary>
    public float LifetimeNormalized
    {
        get
        {
            var lifeTime = DeprecationTime - Event.InvokeTime;
            var timeOver = lifeTime - (DeprecationTime - GameLogic.serverTime);

            var normalized = (lifeTime - timeOver) / lifeTime;
            return normalized;
        }
    }

    readonly int randomizedWeight;
}

/// <summary>
/// Event about a unit changing hands or starting to; the aircraft answering it depends on the event
/// type.
/// </summary>
public class CaptureSkirmishEvent : SkirmishEvent
{
    public CaptureSkirmishEvent(SkirmishEventType eventType, SkirmishEventInterest interestedTeams, ServerUnit capturedUnit, float customWeightModifier = 1f) : base(eventType, interestedTeams, customWeightModifier)
    {
        CapturedUnit = capturedUnit;
    }

    public ServerUnit CapturedUnit { get; private set; }

    /// <summary>
    /// Flag captures and losses, started captures and neutral zeppelin captures call for a heavy
    /// bomber. Neutral factory captures and factory or zeppelin losses call for a tactical bomber.
    /// Any other type returns Invalid.
    /// </summary>
    public override AircraftType HandledByAircraftType
    {
        get
        {
            switch (EventType)
            {
                case SkirmishEventType.NeutralFlagCapturedByEnemy:
                case SkirmishEventType.EnemyStartedCapturingFlag:
                case SkirmishEventType.EnemyStartedCapturingFactory:
                case SkirmishEventType.FlagLost:
                case SkirmishEventType.NeutralZeppelinCapturedByEnemy:
                    return AircraftType.HeavyBomber;

                case SkirmishEventType.NeutralFactoryCapturedByEnemy:
                case SkirmishEventType.FactoryLost:
                case SkirmishEventType.ZeppelinLost:
                    return AircraftType.TacBomber;
            }

            return AircraftType.Invalid;
        }
    }
}

/// <summary>
/// Request for air support at a world position; HandledByAircraftType is always TacBomber.
/// </summary>
public class AirSupportRequestSkirmishEvent : SkirmishEvent
{
    public AirSupportRequestSkirmishEvent(SkirmishEventType eventType, SkirmishEventInterest interestedTeams, Vector3 targetPosition, object requestor, UnitCommand.UnitCommandDelegate completionDelegate, float customWeightModifier = 1) : base(eventType, interestedTeams, customWeightModifier)
    {
        TargetPosition = targetPosition;
        onAirSupportCompleted = completionDelegate;
        Requestor = requestor;
    }

    public Vector3 TargetPosition { get; private set; }
    public object Requestor { get; private set; }

    /// <summary>
    /// Completion delegate passed in by the requester; this class only stores it.
    /// </summary>
    public UnitCommand.UnitCommandDelegate onAirSupportCompleted;

    public override AircraftType HandledByAircraftType
    {
        get { return AircraftType.TacBomber; }
    }
}


public class SkirmishEventManager
{
    /// <summary>
    /// Read-only view over the live list, so callers see later additions and removals but cannot
    /// change the list through it.
    /// </summary>
    public ReadOnlyCollection<SkirmishEvent> RecentEvents
    {
        get { return recentEvents.AsReadOnly(); }
    }

    /// <summary>
    /// Resolved through the GameLogic singleton on every access rather than cached.
    /// </summary>
    public List<SkirmishAI> SkirmishAIs
    {
        get { return MonoBehaviourSingleton<GameLogic>.instance.skirmishAIs; }
    }

    List<SkirmishEvent> recentEvents = new List<SkirmishEvent>();

    public SkirmishEventManager()
    {
    }

    /// <summary>
    /// The event is stored before the interest check, so None events are still found by the queries
    /// below.
    /// </summary>
    public void AddEvent(SkirmishEvent newEvent)
    {
        recentEvents.Add(newEvent);
        if (newEvent.InterestedTeams == SkirmishEventInterest.None)
        {
            return;
        }

        foreach (var ai in SkirmishAIs)
        {
            if (!newEvent.IsTeamInterested(ai.Team))
            {
                continue;
            }

            // Each AI player decides in TryAddTrackedEvent whether to track the event.
            ai.AIPlayers.ForEach(ai2 => ai2.TryAddTrackedEvent(newEvent));
        }
    }

    /// <summary>
    /// Events stay in the list until removed here; the manager itself never expires them by time.
    /// </summary>
    public void RemoveEvent(SkirmishEvent skirmishEvent)
    {
        recentEvents.Remove(skirmishEvent);
    }

    internal bool HasEventOfType(SkirmishEventType eventType)
    {
        return RecentEvents.Any(re => re.EventType == eventType);
    }

    /// <summary>
    /// Filters by team as well as by type and handling; GetUnhandledEventsOfType below does not
    /// filter by team.
    /// </summary>
    internal bool HasUnhandledEventOfType(SkirmishEventType eventType, TeamId team)
    {
        return RecentEvents.Any(re => re.IsTeamInterested(team) && re.EventType == eventType && !re.IsBeingHandled);
    }

    /// <summary>
    /// Cast&lt;T&gt; throws if an event of that type is not a T, so T must match the class used to
    /// raise that event type.
    /// </summary>
    internal List<T> GetEventsOfType<T>(SkirmishEventType eventType) where T : SkirmishEvent
    {
        return RecentEvents.Where(re => re.EventType == eventType).Cast<T>().ToList();
    }

    internal List<T> GetUnhandledEventsOfType<T>(SkirmishEventType eventType) where T : SkirmishEvent
    {
        return RecentEvents.Where(re => re.EventType == eventType && !re.IsBeingHandled).Cast<T>().ToList();
    }
}
