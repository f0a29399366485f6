/*
 * Holds one order for a server unit and answers questions about it, almost all of them from
 * `commandType` alone or from bits in `flags`. A command is built with one of the constructors or
 * copied with `Clone` or `Duplicate`. `AddAlignment` can then turn a plain move into its
 * directional form. Most predicates read only `commandType` and `flags`, while `IsValid` also
 * reads `targetUnit`, so reassigning these fields after building a command changes every answer
 * derived from them. Several predicates build on each other, so `IsSingularGroupActionType` feeds
 * `IsGroupActionType`, `CanBypassQueue` and `AllowsQueueBypass`.
 */
using Kite;
using UnityEngine;

public class UnitCommand
{
    /// <summary>
    /// Callback signature taking the unit that runs the command and the command itself; used by the
    /// three per-command delegate fields below.
    /// </summary>
    public delegate void UnitCommandDelegate(ServerUnit executor, UnitCommand command);

    /// <summary>
    /// Drives nearly every predicate in the class; the parameterless constructor sets it to Stop,
    /// the other constructors take it as an argument.
    /// </summary>
    public UnitCommandType commandType;
    public ServerUnit targetUnit;
    public Vector3 targetPoint;
    /// <summary>
    /// Heading in degrees when set through the `Angle` constructor or `AddAlignment`; otherwise it
    /// stays 0.
    /// </summary>
    public float direction;
    public float arrivalTolerance;
    public float alignmentTolerance;
    public float range;
    /// <summary>
    /// Bit set tested by the flag predicates (`IsAPCRAttack`, `IsInstantCommand`, `HasIntro` and
    /// others). APCRAttack or ImprovedHEAttack bits change the result of
    /// `IsSingularGroupActionType` whatever the type is.
    /// </summary>
    public CommandFlags flags;
    public CommandFlags2 flags2;
    public SplineData spline;
    public bool forceCommand;
    public int intParam;
    public int intParam2;
    public ReverseMode reverseMode;
    public BlockMap.EBlockFlag blockOverride;
    public bool isRestrictedResupplyCommand;
    public TeamRequestType teamRequestType;

    /// <summary>
    /// Neither `Clone` nor `Duplicate` copies this or the offset, line-formation-release,
    /// `auxTarget`, `teamRequestType` and `isRestrictedResupplyCommand` fields, so copies start
    /// with their defaults.
    /// </summary>
    internal MovementGroup group;
    public Vec2 offset;
    public Vec2 originalOffset;
    public bool offsetChanged;
    public Vector3 inputReleasePoint;
    public bool useLineFormation;
    public ServerUnit auxTarget;

    /// <summary>
    /// Per-command callbacks copied by `Clone` but left null by `Duplicate`; the two group
    /// delegates use `UnitGroup`'s own delegate type instead of `UnitCommandDelegate`.
    /// </summary>
    internal UnitCommandDelegate CompletionDelegate;
    internal UnitCommandDelegate ProcessStartDelegate;
    internal UnitCommandDelegate FinalizeDelegate;
    internal UnitGroup.CommandDelegate GroupCompletionDelegate;
    internal UnitGroup.CommandDelegate GroupFirstArrivedDelegate;

    /// <summary>
    /// With no arguments the command is a Stop, not the enum's zero value.
    /// </summary>
    public UnitCommand()
    {
        commandType = UnitCommandType.Stop;
    }

    public UnitCommand(UnitCommandType commandType)
    {
        this.commandType = commandType;
    }

    public UnitCommand(UnitCommandType commandType, ServerUnit targetUnit)
    {
        this.commandType = commandType;
        this.targetUnit = targetUnit;
    }

    public UnitCommand(UnitCommandType commandType, ServerUnit targetUnit, float alignmentTolerance)
    {
        this.commandType = commandType;
        this.targetUnit = targetUnit;
        this.alignmentTolerance = alignmentTolerance;
    }

    /// <summary>
    /// Point target without a heading; alignment tolerance defaults to 0 here, unlike the heading
    /// overload below.
    /// </summary>
    public UnitCommand(UnitCommandType commandType, Vector3 targetPoint, float alignmentTolerance = 0f)
    {
        this.commandType = commandType;
        this.targetPoint = targetPoint;
        this.alignmentTolerance = alignmentTolerance;
    }

    /// <summary>
    /// Stores only the heading's degrees, and defaults the tolerance to 5, the same value
    /// `AddAlignment` uses.
    /// </summary>
    public UnitCommand(UnitCommandType commandType, Vector3 targetPoint, Angle heading, float alignmentTolerance = 5.0f)
    {
        this.commandType = commandType;
        this.targetPoint = targetPoint;
        this.direction = heading.degrees;
        this.alignmentTolerance = alignmentTolerance;
    }

    /// <summary>
    /// Field-by-field copy that keeps the delegates, so a callback fires for the copy as well as
    /// for the source if both are run. `targetUnit` and `spline` are assigned, not rebuilt, so both
    /// commands share those objects.
    /// </summary>
    public static UnitCommand Clone(UnitCommand command)
    {
        return new UnitCommand
        {
            commandType = command.commandType,
            targetUnit = command.targetUnit,
            targetPoint = command.targetPoint,
            inputReleasePoint = command.inputReleasePoint,
            direction = command.direction,
            arrivalTolerance = command.arrivalTolerance,
            alignmentTolerance = command.alignmentTolerance,
            range = command.range,
            flags = command.flags,
            flags2 = command.flags2,
            spline = command.spline,
            forceCommand = command.forceCommand,
            intParam = command.intParam,
            intParam2 = command.intParam2,
            reverseMode = command.reverseMode,
            blockOverride = command.blockOverride,
            CompletionDelegate = command.CompletionDelegate,
            ProcessStartDelegate = command.ProcessStartDelegate,
            FinalizeDelegate = command.FinalizeDelegate,
            GroupCompletionDelegate = command.GroupCompletionDelegate,
            GroupFirstArrivedDelegate = command.GroupFirstArrivedDelegate,
            useLineFormation = command.useLineFormation
        };
    }

    /// <summary>
    /// Same copy as `Clone` minus the five delegates, giving an order with the same parameters but
    /// no completion, start, finalize or group callbacks.
    /// </summary>
    public static UnitCommand Duplicate(UnitCommand command)
    {
        return new UnitCommand
        {
            commandType = command.commandType,
            targetUnit = command.targetUnit,
            targetPoint = command.targetPoint,
            inputReleasePoint = command.inputReleasePoint,
            direction = command.direction,
            arrivalTolerance = command.arrivalTolerance,
            alignmentTolerance = command.alignmentTolerance,
            range = command.range,
            flags = command.flags,
            flags2 = command.flags2,
            spline = command.spline,
            forceCommand = command.forceCommand,
            intParam = command.intParam,
            intParam2 = command.intParam2,
            reverseMode = command.reverseMode,
            blockOverride = command.blockOverride,
            useLineFormation = command.useLineFormation
        };
    }

    /// <summary>
    /// Only these six types need a target unit; every other type is valid even with `targetUnit`
    /// null, for example AttackUnitWithAPCR or FollowUnit.
    /// </summary>
    public bool IsValid()
    {
        if (commandType == UnitCommandType.AttackUnit ||
            commandType == UnitCommandType.AttackUnitWithGrenade ||
            commandType == UnitCommandType.AttackUnitWithSatchelCharge ||
            commandType == UnitCommandType.AttackUnitWithPanzersfaust ||
            commandType == UnitCommandType.AttackUnitWithGrenadeAT ||
            commandType == UnitCommandType.DisarmMine)
        {
            return targetUnit != null;
        }

        return true;
    }

    /// <summary>
    /// Lists the types that carry a facing. `AddAlignment` converts MoveToPoint and
    /// AttackMoveToPoint into two of these; BackMoveToPoint is not listed, so it reports false even
    /// after a heading is added.
    /// </summary>
    public bool IncludesAlignment()
    {
        return commandType == UnitCommandType.MoveToPointWithDir ||
            commandType == UnitCommandType.AttackMoveToPointWithDir ||
            commandType == UnitCommandType.AttackTurnToDirInPlace ||
            commandType == UnitCommandType.AttackUnitAligned ||
            commandType == UnitCommandType.AttackUnitAlignOnly ||
            commandType == UnitCommandType.AttackGroundAligned ||
            commandType == UnitCommandType.AttackGroundAlignOnly ||
            commandType == UnitCommandType.AttackArea ||
            commandType == UnitCommandType.AttackLane ||
            commandType == UnitCommandType.RequestTow ||
            commandType == UnitCommandType.RequestRescueTow ||
            commandType == UnitCommandType.TurnToDir ||
            commandType == UnitCommandType.TurnToDirInPlace ||
            commandType == UnitCommandType.ExecuteRepair ||
            commandType == UnitCommandType.ExecuteAmmoResupply ||
            commandType == UnitCommandType.ExecuteFuelResupply ||
            commandType == UnitCommandType.AmmoSelfSupply ||
            commandType == UnitCommandType.ExecuteMedicineHeal ||
            commandType == UnitCommandType.DeployHeavyGun;
            
    }

    /// <summary>
    /// Adds a heading only to the three point-move types, with tolerance 5. Any other type is left
    /// completely unchanged, including its `direction`.
    /// </summary>
    public void AddAlignment(float direction)
    {
        switch (commandType)
        {
            case UnitCommandType.MoveToPoint:
                commandType = UnitCommandType.MoveToPointWithDir;
                this.direction = direction;
                alignmentTolerance = 5.0f;
                break;
            
            case UnitCommandType.AttackMoveToPoint:
                commandType = UnitCommandType.AttackMoveToPointWithDir;
                this.direction = direction;
                alignmentTolerance = 5.0f;
                break;
                
            // BackMoveToPoint keeps its own type and gains only the direction and the tolerance of
            // 5.
            case UnitCommandType.BackMoveToPoint:
                commandType = UnitCommandType.BackMoveToPoint;
                this.direction = direction;
                alignmentTolerance = 5.0f;
                break;
        }
    }

    /// <summary>
    /// Defined by exclusion. Only the four in-place turning or aligning types return false, so Stop
    /// and every other type count as moving.
    /// </summary>
    public bool IncludesMovement()
    {
        return commandType != UnitCommandType.TurnToDirInPlace &&
            commandType != UnitCommandType.AttackUnitAlignOnly &&
            commandType != UnitCommandType.AttackGroundAlignOnly &&
            commandType != UnitCommandType.AttackTurnToDirInPlace;
    }

    /// <summary>
    /// DeployHeavyGun and Scatter count as group movement here, though `IsMovementType` includes
    /// Scatter but not DeployHeavyGun.
    /// </summary>
    public bool IsGroupMovementType()
    {
        return commandType == UnitCommandType.MoveToPoint ||
            commandType == UnitCommandType.MoveToPointWithDir ||
            commandType == UnitCommandType.AttackMoveToPoint ||
            commandType == UnitCommandType.AttackMoveToPointWithDir ||
            commandType == UnitCommandType.BackMoveToPoint ||
            commandType == UnitCommandType.Scatter ||
            commandType == UnitCommandType.DeployHeavyGun;
    }

    /// <summary>
    /// Everything singular, plus Default, AttackUnit, AttackGround and FollowUnit. For example,
    /// AttackUnit is a group action with or without the APCRAttack flag, but only counts as
    /// singular with it.
    /// </summary>
    public bool IsGroupActionType()
    {
        return IsSingularGroupActionType() ||
            commandType == UnitCommandType.Default ||
            commandType == UnitCommandType.AttackUnit ||
            commandType == UnitCommandType.AttackGround ||
            commandType == UnitCommandType.FollowUnit;
    }

    public bool IsGroupLandingType()
    {
        return commandType == UnitCommandType.UnloadToPoint;
    }

    /// <summary>
    /// Answers true in three ways: by a flag, by the instant smoke-grenade type, or by the listed
    /// type.
    /// </summary>
    public bool IsSingularGroupActionType()
    {
        // The flag test comes first, so any command carrying APCRAttack or ImprovedHEAttack bits
        // is singular regardless of type. A plain AttackUnit with the APCRAttack bit returns true
        // here.
        if (IsAPCRAttack() || IsImprovedHEAttack())
        {
            return true;
        }

        if (IsInstantSingularGroupActionType())
        {
            return true;
        }

        // Includes RequestTow and RequestRescueTow, which also appear in `IncludesAlignment` and
        // `IncludesUnitTarget`.
        return commandType == UnitCommandType.AttackUnitWithGrenade ||
            commandType == UnitCommandType.AttackUnitWithGrenadeAT ||
            commandType == UnitCommandType.AttackUnitWithAPCR ||
            commandType == UnitCommandType.AttackUnitWithImprovedHE ||
            commandType == UnitCommandType.AttackUnitWithSatchelCharge ||
            commandType == UnitCommandType.AttackUnitWithPanzersfaust ||
            commandType == UnitCommandType.AttackGroundWithGrenade ||
            commandType == UnitCommandType.AttackGroundWithGrenadeAT ||
            commandType == UnitCommandType.AttackGroundWithSatchelCharge ||
            commandType == UnitCommandType.AttackGroundWithPanzerfaust ||
            commandType == UnitCommandType.AttackGroundWithSmokeGrenade ||
            commandType == UnitCommandType.LayMine ||
            commandType == UnitCommandType.DisarmMine ||
            commandType == UnitCommandType.DigIn ||
            commandType == UnitCommandType.LayTNT ||
            commandType == UnitCommandType.Heal ||
            commandType == UnitCommandType.Repair ||
            commandType == UnitCommandType.DeployBridge ||
            commandType == UnitCommandType.TransferSupply ||
            commandType == UnitCommandType.AmmoResupply ||
            commandType == UnitCommandType.FuelResupply ||
            commandType == UnitCommandType.RequestTow ||
            commandType == UnitCommandType.RequestRescueTow;
    }

    /// <summary>
    /// LoadUnit is the only type checked here.
    /// </summary>
    public bool IsSelectiveGroupActionType()
    {
        return commandType == UnitCommandType.LoadUnit;
    }

    /// <summary>
    /// UseSmokeGrenade is the only type here, and `IsSingularGroupActionType` counts it as
    /// singular.
    /// </summary>
    public bool IsInstantSingularGroupActionType()
    {
        return commandType == UnitCommandType.UseSmokeGrenade;
    }

    /// <summary>
    /// Same set as `IsSingularGroupActionType`, including the flag-based cases.
    /// </summary>
    public bool CanBypassQueue()
    {
        return IsSingularGroupActionType();
    }

    /// <summary>
    /// True only for AttackUnit or AttackGround that cannot themselves bypass. AttackUnit with the
    /// APCRAttack flag returns false here because `CanBypassQueue` is true for it; without the flag
    /// it returns true.
    /// </summary>
    public bool AllowsQueueBypass()
    {
        return !CanBypassQueue() &&
            (commandType == UnitCommandType.AttackUnit ||
             commandType == UnitCommandType.AttackGround);
    }

    /// <summary>
    /// Attack-moves include the banzai-charge move and the path form, but not
    /// AttackTurnToDirInPlace.
    /// </summary>
    public bool IsAttackMove()
    {
        return commandType == UnitCommandType.AttackMoveToPoint ||
            commandType == UnitCommandType.AttackMoveToPointWithDir ||
            commandType == UnitCommandType.AttackMoveOnPath ||
            commandType == UnitCommandType.AttackMoveWithBanzaiCharge;
    }

    /// <summary>
    /// Types whose target is a unit, the ones that read `targetUnit`. This is broader than
    /// `IsValid`, which demands a non-null target for only six of them.
    /// </summary>
    public bool IncludesUnitTarget()
    {
        return
            commandType == UnitCommandType.AttackUnit ||
            commandType == UnitCommandType.AttackUnitWithGrenade ||
            commandType == UnitCommandType.AttackUnitWithSatchelCharge ||
            commandType == UnitCommandType.AttackUnitWithPanzersfaust ||
            commandType == UnitCommandType.AttackUnitWithGrenadeAT ||
            commandType == UnitCommandType.AttackUnitWithAPCR ||
            commandType == UnitCommandType.AttackUnitWithImprovedHE ||
            commandType == UnitCommandType.AttackUnitWithFirepower2 ||
            commandType == UnitCommandType.AttackUnitAligned ||
            commandType == UnitCommandType.AttackUnitAlignOnly ||
            commandType == UnitCommandType.FollowUnit ||
            commandType == UnitCommandType.FollowUnitOnPath ||
            commandType == UnitCommandType.FollowUnitOnSpline ||
            commandType == UnitCommandType.LoadUnit ||
            commandType == UnitCommandType.ReturnToParentRepairUnit ||
            commandType == UnitCommandType.Heal ||
            commandType == UnitCommandType.RequestTow ||
            commandType == UnitCommandType.Tow ||
            commandType == UnitCommandType.RequestRescueTow ||
            commandType == UnitCommandType.RescueTow ||
            commandType == UnitCommandType.DisarmMine;
    }

    /// <summary>
    /// Patrol and area-attack commands with no fixed end point, as the name states.
    /// </summary>
    public bool IncludesInfiniteEnd()
    {
        return commandType == UnitCommandType.PatrolArea ||
            commandType == UnitCommandType.AttackArea;
    }

    /// <summary>
    /// Adds AttackLane to the two `IncludesInfiniteEnd` types.
    /// </summary>
    public bool IncludesPatrolActiveSegment()
    {
        return IncludesInfiniteEnd() || commandType == UnitCommandType.AttackLane;
    }

    /// <summary>
    /// Reads the flags, not the type. It asks `UnitGroup` for the flags that go with Patrol mode
    /// and tests them through `Utils.HasFlag`.
    /// </summary>
    public bool IsPatrollingCommand()
    {
        return Utils.HasFlag(flags, UnitGroup.GetCommandFlags(MoveMode.Patrol));
    }

    /// <summary>
    /// The three warship-style actions: deploying cargo, launching torpedoes and starting a flak
    /// barrage.
    /// </summary>
    public bool IsManualCommand()
    {
        return commandType == UnitCommandType.DeployCargo ||
            commandType == UnitCommandType.LaunchTorpedoes ||
            commandType == UnitCommandType.StartFlakBarrage;
    }

    /// <summary>
    /// Includes both spline-following types, so `IsSplineFollow` is a subset of this.
    /// </summary>
    public bool IncludesPath()
    {
        return commandType == UnitCommandType.MoveOnPath ||
            commandType == UnitCommandType.AttackMoveOnPath ||
            commandType == UnitCommandType.FollowUnitOnPath ||
            commandType == UnitCommandType.FollowSpline ||
            commandType == UnitCommandType.FollowUnitOnSpline;
    }

    public bool IsSplineFollow()
    {
        return commandType == UnitCommandType.FollowSpline ||
            commandType == UnitCommandType.FollowUnitOnSpline;
    }

    // Commands that don't break movement group when given.
    internal bool BreaksGroupMovement()
    {
        // True for every type except these four hatch and stance toggles, so Stop also breaks the
        // group.
        return commandType != UnitCommandType.OpenHatch &&
            commandType != UnitCommandType.CloseHatch &&
            commandType != UnitCommandType.SetOffensive &&
            commandType != UnitCommandType.SetDefensive;
    }

    /// <summary>
    /// Instance form delegates to the static overload so callers holding only a type get the same
    /// answer.
    /// </summary>
    internal bool IsMovementType()
    {
        return IsMovementType(commandType);
    }

    /// <summary>
    /// Contains TurnToDir and TurnToDirInPlace but not DeployHeavyGun; see `IsGroupMovementType`
    /// for the differing set.
    /// </summary>
    internal static bool IsMovementType(UnitCommandType type)
    {
        return type == UnitCommandType.MoveToPoint ||
            type == UnitCommandType.BackMoveToPoint ||
            type == UnitCommandType.MoveToPointWithDir ||
            type == UnitCommandType.AttackMoveToPoint ||
            type == UnitCommandType.AttackMoveToPointWithDir ||
            type == UnitCommandType.AttackMoveOnPath ||
            type == UnitCommandType.AttackTurnToDirInPlace ||
            type == UnitCommandType.MoveOnPath ||
            type == UnitCommandType.FollowSpline ||
            type == UnitCommandType.FollowLine ||
            type == UnitCommandType.FollowUnit ||
            type == UnitCommandType.FollowUnitOnPath ||
            type == UnitCommandType.FollowUnitOnSpline ||
            type == UnitCommandType.LoadUnit ||
            type == UnitCommandType.ReturnToParentRepairUnit ||
            type == UnitCommandType.TurnToDir ||
            type == UnitCommandType.TurnToDirInPlace ||
            type == UnitCommandType.DisarmMine ||
            type == UnitCommandType.AttackMoveWithBanzaiCharge ||
            type == UnitCommandType.Scatter;
    }

    /// <summary>
    /// Set only through the Intro bit in `flags`; no constructor sets it.
    /// </summary>
    internal bool HasIntro()
    {
        return (flags & CommandFlags.Intro) != 0;
    }

    /// <summary>
    /// Static only; these three aim types have no instance wrapper in this class.
    /// </summary>
    internal static bool IsAiming(UnitCommandType type)
    {
        return type == UnitCommandType.AimAtGround ||
            type == UnitCommandType.AimTorpedoes ||
            type == UnitCommandType.AimFlak;
    }

    internal bool IsDirectional()
    {
        return IsDirectional(commandType);
    }

    /// <summary>
    /// Only the torpedo aim and launch types are directional.
    /// </summary>
    internal static bool IsDirectional(UnitCommandType type)
    {
        return type == UnitCommandType.AimTorpedoes || type == UnitCommandType.LaunchTorpedoes;
    }

    /// <summary>
    /// Instance wrapper over the static list below.
    /// </summary>
    internal bool IsAttacking()
    {
        return IsAttacking(commandType);
    }

    /// <summary>
    /// Wide set that counts attack-moves, supply and repair execution, aircraft deployment,
    /// ReinforceUnit and banzai charges as attacking.
    /// </summary>
    internal static bool IsAttacking(UnitCommandType type)
    {
        return type == UnitCommandType.AttackUnit ||
            type == UnitCommandType.AttackUnitWithGrenade ||
            type == UnitCommandType.AttackUnitWithSatchelCharge ||
            type == UnitCommandType.AttackUnitWithPanzersfaust ||
            type == UnitCommandType.AttackUnitWithGrenadeAT ||
            type == UnitCommandType.AttackUnitWithAPCR ||
            type == UnitCommandType.AttackUnitWithImprovedHE ||
            type == UnitCommandType.AttackUnitWithFirepower2 ||
            type == UnitCommandType.AttackUnitAligned ||
            type == UnitCommandType.AttackUnitAlignOnly ||
            type == UnitCommandType.AttackGround ||
            type == UnitCommandType.AttackGroundAligned ||
            type == UnitCommandType.AttackGroundAlignOnly ||
            type == UnitCommandType.AttackGroundWithGrenade ||
            type == UnitCommandType.AttackGroundWithSatchelCharge ||
            type == UnitCommandType.AttackGroundWithPanzerfaust ||
            type == UnitCommandType.AttackGroundWithGrenadeAT ||
            type == UnitCommandType.AttackMoveToPoint ||
            type == UnitCommandType.AttackMoveToPointWithDir ||
            type == UnitCommandType.AttackMoveOnPath ||
            type == UnitCommandType.AttackTurnToDirInPlace ||
            type == UnitCommandType.LayTNT ||
            type == UnitCommandType.LayMine ||
            type == UnitCommandType.AttackGroundWithSmokeGrenade ||
            type == UnitCommandType.ExecuteRepair ||
            type == UnitCommandType.ExecuteAmmoResupply ||
            type == UnitCommandType.ExecuteFuelResupply ||
            type == UnitCommandType.ExecuteMedicineHeal ||
            type == UnitCommandType.AmmoSelfSupply ||
            type == UnitCommandType.DisarmMine ||
            type == UnitCommandType.DeployFighter ||
            type == UnitCommandType.DeployBomber ||
            type == UnitCommandType.DeployTorpedoBomber ||
            type == UnitCommandType.ReinforceUnit ||
            type == UnitCommandType.AttackUnitWithBanzaiCharge ||
            type == UnitCommandType.AttackMoveWithBanzaiCharge;
    }

    /// <summary>
    /// Narrower than `IsAttacking`. It drops the four attack-move types, DisarmMine, ReinforceUnit
    /// and both banzai types, so AttackMoveToPoint is attacking but not attacking-only.
    /// </summary>
    internal bool IsAttackingOnly()
    {
        return commandType == UnitCommandType.AttackUnit ||
            commandType == UnitCommandType.AttackUnitWithGrenade ||
            commandType == UnitCommandType.AttackUnitWithSatchelCharge ||
            commandType == UnitCommandType.AttackUnitWithPanzersfaust ||
            commandType == UnitCommandType.AttackUnitWithGrenadeAT ||
            commandType == UnitCommandType.AttackUnitWithAPCR ||
            commandType == UnitCommandType.AttackUnitWithImprovedHE ||
            commandType == UnitCommandType.AttackUnitWithFirepower2 ||
            commandType == UnitCommandType.AttackUnitAligned ||
            commandType == UnitCommandType.AttackUnitAlignOnly ||
            commandType == UnitCommandType.AttackGround ||
            commandType == UnitCommandType.AttackGroundAligned ||
            commandType == UnitCommandType.AttackGroundAlignOnly ||
            commandType == UnitCommandType.AttackGroundWithGrenade ||
            commandType == UnitCommandType.AttackGroundWithSatchelCharge ||
            commandType == UnitCommandType.AttackGroundWithPanzerfaust ||
            commandType == UnitCommandType.AttackGroundWithGrenadeAT ||
            commandType == UnitCommandType.LayTNT ||
            commandType == UnitCommandType.LayMine ||
            commandType == UnitCommandType.AttackGroundWithSmokeGrenade ||
            commandType == UnitCommandType.ExecuteRepair ||
            commandType == UnitCommandType.ExecuteAmmoResupply ||
            commandType == UnitCommandType.ExecuteFuelResupply ||
            commandType == UnitCommandType.ExecuteMedicineHeal ||
            commandType == UnitCommandType.AmmoSelfSupply ||
            commandType == UnitCommandType.DeployFighter ||
            commandType == UnitCommandType.DeployBomber ||
            commandType == UnitCommandType.DeployTorpedoBomber;
    }

    /// <summary>
    /// Same two types as half of `IsManualCommand`; DeployCargo is not included.
    /// </summary>
    internal bool IsWarshipModuleAttackCommand()
    {
        return commandType == UnitCommandType.LaunchTorpedoes ||
            commandType == UnitCommandType.StartFlakBarrage;
    }

    /// <summary>
    /// Point-targeted actions, which also include DigIn and DeployHeavyGun;
    /// AttackGroundWithSmokeGrenade is listed, while AttackGroundWithGrenadeAT and
    /// AttackGroundWithPanzerfaust appear here and in `IsAttackingOnly`.
    /// </summary>
    internal bool IsAttackingPoint()
    {
        return commandType == UnitCommandType.AttackGround ||
            commandType == UnitCommandType.AttackGroundAligned ||
            commandType == UnitCommandType.AttackGroundAlignOnly ||
            commandType == UnitCommandType.AttackGroundWithGrenade ||
            commandType == UnitCommandType.AttackGroundWithGrenadeAT ||
            commandType == UnitCommandType.AttackGroundWithPanzerfaust ||
            commandType == UnitCommandType.LayTNT ||
            commandType == UnitCommandType.LayMine ||
            commandType == UnitCommandType.AttackGroundWithSmokeGrenade ||
            commandType == UnitCommandType.AttackGroundWithSatchelCharge ||
            commandType == UnitCommandType.DeployHeavyGun ||
            commandType == UnitCommandType.DigIn ||
            commandType == UnitCommandType.DeployFighter ||
            commandType == UnitCommandType.DeployBomber ||
            commandType == UnitCommandType.DeployTorpedoBomber;
    }

    /// <summary>
    /// Point attacks plus KeepInRange.
    /// </summary>
    internal bool IsRangeInterval()
    {
        return IsAttackingPoint() || commandType == UnitCommandType.KeepInRange;
    }

    internal bool IsKeepingInRange()
    {
        return commandType == UnitCommandType.KeepInRange;
    }

    /// <summary>
    /// `IsInterruption` is this same set plus Scatter.
    /// </summary>
    internal bool IsStanceChanging()
    {
        return commandType == UnitCommandType.SetLay ||
            commandType == UnitCommandType.SetStand ||
            commandType == UnitCommandType.ChangeWeapon;
    }

    internal bool IsInterruption()
    {
        return commandType == UnitCommandType.SetLay ||
            commandType == UnitCommandType.SetStand ||
            commandType == UnitCommandType.ChangeWeapon ||
            commandType == UnitCommandType.Scatter;
    }

    /// <summary>
    /// Counts ExecuteRepair and ExecuteMedicineHeal as following, alongside the three follow-unit
    /// types.
    /// </summary>
    internal bool IsFollowType()
    {
        return commandType == UnitCommandType.FollowUnit ||
            commandType == UnitCommandType.FollowUnitOnPath ||
            commandType == UnitCommandType.FollowUnitOnSpline ||
            commandType == UnitCommandType.ExecuteRepair ||
            commandType == UnitCommandType.ExecuteMedicineHeal;
    }

    /// <summary>
    /// ReturnToParentRepairUnit counts as loading alongside LoadUnit.
    /// </summary>
    internal bool IsLoadType()
    {
        return commandType == UnitCommandType.LoadUnit ||
            commandType == UnitCommandType.ReturnToParentRepairUnit;
    }

    internal bool IsTowRequestType()
    {
        return commandType == UnitCommandType.RequestTow ||
            commandType == UnitCommandType.RequestRescueTow;
    }

    internal bool IsTowingType()
    {
        return commandType == UnitCommandType.Tow ||
            commandType == UnitCommandType.RescueTow;
    }

    /// <summary>
    /// These flag tests return true if the named bit is set, regardless of the other bits or of
    /// `commandType`.
    /// </summary>
    internal bool IsAPCRAttack()
    {
        return (flags & CommandFlags.APCRAttack) != 0;
    }

    internal bool IsImprovedHEAttack()
    {
        return (flags & CommandFlags.ImprovedHEAttack) != 0;
    }

    internal bool IsImprovedFirePower2Attack()
    {
        return (flags & CommandFlags.ImprovedFirePower2Attack) != 0;
    }

    internal bool IsReinforceCommand()
    {
        return (flags & CommandFlags.Reinforce) != 0;
    }

    internal bool IsInstantCommand()
    {
        return (flags & CommandFlags.Instant) != 0;
    }

    internal bool IsForcedDirection()
    {
        return (flags & CommandFlags.ForcedDirection) != 0;
    }

    internal bool IsIgnoringForcedDirection()
    {
        return (flags & CommandFlags.IgnoreForcedDirection) != 0;
    }

    internal bool IsDependent()
    {
        return (flags & CommandFlags.Dependent) != 0;
    }

    /// <summary>
    /// True if the type is one-shot or if the SingleAction flag is set, so any type can be made
    /// one-shot through `flags`.
    /// </summary>
    internal bool IsOneShotAttack()
    {
        if (IsOneShotAttack( commandType ))
        {
            return true;
        }

        return Utils.HasFlag( flags, CommandFlags.SingleAction );
    }

    /// <summary>
    /// Mostly grenade, charge and explosive actions, plus DigIn, DeployHeavyGun, mine work,
    /// aircraft deployment, AttackUnitWithFirepower2 and ReinforceUnit.
    /// </summary>
    private static bool IsOneShotAttack(UnitCommandType commandType)
    {
        return commandType == UnitCommandType.AttackUnitWithGrenade ||
            commandType == UnitCommandType.AttackUnitWithSatchelCharge ||
            commandType == UnitCommandType.AttackUnitWithPanzersfaust ||
            commandType == UnitCommandType.AttackUnitWithGrenadeAT ||
            commandType == UnitCommandType.AttackGroundWithGrenade ||
            commandType == UnitCommandType.AttackGroundWithSatchelCharge ||
            commandType == UnitCommandType.AttackGroundWithPanzerfaust ||
            commandType == UnitCommandType.AttackGroundWithGrenadeAT ||
            commandType == UnitCommandType.DigIn ||
            commandType == UnitCommandType.DeployHeavyGun ||
            commandType == UnitCommandType.LayTNT ||
            commandType == UnitCommandType.DetonateTNT ||
            commandType == UnitCommandType.LayMine ||
            commandType == UnitCommandType.AttackGroundWithSmokeGrenade ||
            commandType == UnitCommandType.DisarmMine ||
            commandType == UnitCommandType.DeployFighter ||
            commandType == UnitCommandType.DeployBomber ||
            commandType == UnitCommandType.DeployTorpedoBomber ||
            commandType == UnitCommandType.AttackUnitWithFirepower2 ||
            commandType == UnitCommandType.ReinforceUnit;
    }

    /// <summary>
    /// LaunchTorpedoes is the only burst type, and no flag affects it, unlike `IsOneShotAttack`.
    /// </summary>
    internal bool IsOneBurstAttack()
    {
        return IsOneBurstAttack( commandType );
    }

    private static bool IsOneBurstAttack(UnitCommandType commandType)
    {
        return commandType == UnitCommandType.LaunchTorpedoes;
    }

    /// <summary>
    /// The three Execute* engineering actions; ExecuteMedicineHeal is handled by
    /// `IsMedicineHealCommand` instead.
    /// </summary>
    internal bool IsEngineeringCommand()
    {
        return commandType == UnitCommandType.ExecuteRepair ||
            commandType == UnitCommandType.ExecuteAmmoResupply ||
            commandType == UnitCommandType.ExecuteFuelResupply;
    }

    /// <summary>
    /// The order-level supply types, distinct from the Execute* forms in `IsEngineeringCommand`.
    /// </summary>
    internal bool IsSupplyCommand()
    {
        return commandType == UnitCommandType.Repair ||
            commandType == UnitCommandType.DeployBridge ||
            commandType == UnitCommandType.AmmoResupply ||
            commandType == UnitCommandType.FuelResupply ||
            commandType == UnitCommandType.TransferSupply;
    }

    /// <summary>
    /// Both the order and its Execute form count.
    /// </summary>
    internal bool IsMedicineHealCommand()
    {
        return commandType == UnitCommandType.MedicineHeal ||
            commandType == UnitCommandType.ExecuteMedicineHeal;
    }

    internal bool IsDemolishCommand()
    {
        return commandType == UnitCommandType.Demolish;
    }

    /// <summary>
    /// Only Default and Repair may target the issuing unit itself.
    /// </summary>
    internal static bool IsSelfTargetableCommand(UnitCommandType commandType)
    {
        return
            commandType == UnitCommandType.Default ||
            commandType == UnitCommandType.Repair;
    }

    /// <summary>
    /// The five Call* air types; CallArtilleryStrike is checked separately below.
    /// </summary>
    internal static bool IsAirSupportCommand(UnitCommandType commandType)
    {
        return commandType == UnitCommandType.CallFighter ||
               commandType == UnitCommandType.CallHeavyBomber ||
               commandType == UnitCommandType.CallParatroopers ||
               commandType == UnitCommandType.CallRecon ||
               commandType == UnitCommandType.CallTacBomber;
    }

    internal static bool IsArtillerySupportCommand(UnitCommandType commandType)
    {
        return commandType == UnitCommandType.CallArtilleryStrike;
    }

    /// <summary>
    /// Union of the air-support and artillery checks, six types in all.
    /// </summary>
    internal static bool IsExternalSupportCommand(UnitCommandType commandType)
    {
        return IsAirSupportCommand(commandType) || IsArtillerySupportCommand(commandType);
    }

    /// <summary>
    /// The three aircraft deployments plus the torpedo launch; StartFlakBarrage is excluded.
    /// </summary>
    internal static bool IsNavalDeployCommand(UnitCommandType commandType)
    {
        return commandType == UnitCommandType.DeployFighter ||
               commandType == UnitCommandType.DeployBomber ||
               commandType == UnitCommandType.DeployTorpedoBomber ||
               commandType == UnitCommandType.LaunchTorpedoes;
    }

    /// <summary>
    /// The broadest skill list; AttackGroundWithGrenade appears twice, which does not change the
    /// result.
    /// </summary>
    internal bool IsSkillType()
    {
        return commandType == UnitCommandType.AttackUnitWithAPCR ||
               commandType == UnitCommandType.AttackUnitWithImprovedHE ||
               commandType == UnitCommandType.AttackUnitWithFirepower2 ||
               commandType == UnitCommandType.AttackUnitWithSatchelCharge ||
               commandType == UnitCommandType.AttackUnitWithPanzersfaust ||
               commandType == UnitCommandType.AttackUnitWithGrenadeAT ||
               commandType == UnitCommandType.AttackGroundWithGrenade ||
               commandType == UnitCommandType.AttackGroundWithSatchelCharge ||
               commandType == UnitCommandType.AttackGroundWithPanzerfaust ||
               commandType == UnitCommandType.AttackGroundWithGrenadeAT ||
               commandType == UnitCommandType.OpenHatch ||
               commandType == UnitCommandType.CloseHatch ||
               commandType == UnitCommandType.RequestTow ||
               commandType == UnitCommandType.Tow ||
               commandType == UnitCommandType.UnTow ||
               commandType == UnitCommandType.RequestRescueTow ||
               commandType == UnitCommandType.RescueTow ||
               commandType == UnitCommandType.RescueUnTow ||
               commandType == UnitCommandType.Heal ||
               commandType == UnitCommandType.Repair ||
               commandType == UnitCommandType.AmmoResupply ||
               commandType == UnitCommandType.FuelResupply ||
               commandType == UnitCommandType.TransferSupply ||
               commandType == UnitCommandType.Demolish ||
               commandType == UnitCommandType.DigIn ||
               commandType == UnitCommandType.DeployHeavyGun ||
               commandType == UnitCommandType.LayTNT ||
               commandType == UnitCommandType.DetonateTNT ||
               commandType == UnitCommandType.LayMine ||
               commandType == UnitCommandType.DisarmMine ||
               commandType == UnitCommandType.UseMedkit ||
               commandType == UnitCommandType.UseRepairkit ||
               commandType == UnitCommandType.SetFortified ||
               commandType == UnitCommandType.ClearFortified ||
               commandType == UnitCommandType.AttackGroundWithSmokeGrenade ||
               commandType == UnitCommandType.UseSmokeGrenade ||
               commandType == UnitCommandType.AttackUnitWithRAM ||
               commandType == UnitCommandType.AttackUnitWithBanzaiCharge ||
               commandType == UnitCommandType.AttackMoveWithBanzaiCharge ||
               commandType == UnitCommandType.DeployCargo ||
               commandType == UnitCommandType.DeployBridge ||
               commandType == UnitCommandType.AttackGroundWithGrenade ||
               commandType == UnitCommandType.ReinforceUnit;
    }
}
