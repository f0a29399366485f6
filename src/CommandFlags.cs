/*
 * Bits carried by a command. The distinct members fill all 32 bits of the int, one bit each, and
 * EnqueueBack, ForcedIntro and Repair are aliases that share a bit.
 */
using System;

// Serialized as an int (CommandQueue); Shift gives 8, EnqueueBack, the queued order.
[Flags]
public enum CommandFlags
{
    None = 0,
    Internal = 1 << 0,
    Rush = 1 << 1,
    PlayerCommand = 1 << 2,
    QueueCommand = 1 << 3,
    /// <summary>
    /// Same bit as QueueCommand, so testing either name gives the same result.
    /// </summary>
    EnqueueBack = QueueCommand,
    QueueOriginated = 1 << 4,
    GroupQueueOriginated = 1 << 5,
    GroupDefault = 1 << 6,
    ForceGroupFormation = 1 << 7,
    UseDubinsPath = 1 << 8,
    Intro = 1 << 9,
    ForcedIntro = Intro,
    IntroCompletionDelegate = 1 << 10,
    Dependent = 1 << 11,
    Instant = 1 << 12,
    SingleAction = 1 << 13,
    SuppressVoice = 1 << 14,
    ValidateTurretAlignment = 1 << 15,
    SkipAlignmentCheck = 1 << 16,
    ForcedDirection = 1 << 17,
    IgnoreForcedDirection = 1 << 18,
    Reinforce = 1 << 19,
    Repair = Reinforce,
    Transfer = 1 << 20,
    Deploy = 1 << 21,
    Cruise = 1 << 22,
    CanDrive = 1 << 23,
    Flee = 1 << 24,
    Patrol = 1 << 25,
    TargetCrew = 1 << 26,
    UseRangeForArrive = 1 << 27,
    DestroyAircraftOnLand = 1 << 28,
    APCRAttack = 1 << 29,
    ImprovedHEAttack = 1 << 30,
    /// <summary>
    /// 1 &lt;&lt; 31 is the int sign bit, so this flag alone equals int.MinValue and is negative.
    /// </summary>
    ImprovedFirePower2Attack = 1 << 31
}
