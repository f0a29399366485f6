/*
 * Runs the server-side aiming and targeting for one weapon slot of a unit. ServerStart wires a
 * Gunner to its prototype, its unit and a weapon id, and builds the ServerWeapon subclass that
 * matches the gunner type. After that, each update goes through ServerPreUpdate (target refresh,
 * movement and altitude requests, idle turning and turret turning) and then ServerUpdate (guarded
 * firing). The nested GunnerCommand holds the current order in two layers, ages it with a
 * longevity timer, and writes validity and readiness into the unit's shared per-gunner state.
 * Targets arrive from unit orders through SetCommand, from unit or building group candidate lists,
 * or from private scans that score nearby units by priority and then by distance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using Kite;

public class Gunner
{
    /// <summary>
    /// Profiler section shared by all gunners, opened around the line-of-sight raycast in
    /// IsShootableUnit. Every return after Begin is preceded by End, so any new early return added
    /// past that point must also call End.
    /// </summary>
    private static Profiler.Section profileIsShootableUnit = new Profiler.Section("Gunner.IsShootableUnit", Profiler.Frame.Server);

    /// <summary>
    /// Behaviour properties for this slot. ServerStart takes them from the nested prototype's
    /// properties when that reference is set, otherwise from the GunnerInfo's own properties.
    /// </summary>
    internal GunnerProperties gunnerInfo;
    /// <summary>
    /// Weapon prototype for this slot. When it is null, ServerStart logs an error and returns
    /// before serverWeapon is created, so later calls that touch serverWeapon depend on it being
    /// present.
    /// </summary>
    internal WeaponPrototype weaponInfo;

    /// <summary>
    /// Backing flag for Enabled, stored inverted so that the default false means the gunner is
    /// enabled.
    /// </summary>
    bool isDisabled;

    /// <summary>
    /// Reciprocal of the first projectile's speed, used to turn distance into flight time for
    /// target leading. It stays 0 when there are no projectiles or the speed is not positive, and
    /// GetPredictedTargetPosition skips prediction at 0.
    /// </summary>
    internal float invProjectileSpeed;

    /// <summary>
    /// Set when another gunner turns this turret through TurnTurretTo with overrideTurret, which
    /// makes the next TurnTowardsTarget skip its own turning. TurnTowardsTarget clears it on every
    /// call, so it only suppresses one turn.
    /// </summary>
    bool turretOverride = false;

    /// <summary>
    /// Signed turret angular speed in degrees per second. CalculateTurnSpeed eases it toward the
    /// wanted speed, and TurnTurretTo applies it over a fixed 0.05 step.
    /// </summary>
    float currentTurnSpeed = 0;

    /// <summary>
    /// Elapsed-time moment at which UpdateTurretIdle picks a new idle offset. The initial -1 makes
    /// the first relaxed check pick one at once.
    /// </summary>
    float nextIdleTurnTime = -1;
    /// <summary>
    /// Random idle yaw offset within plus or minus externalRotationLimit. TurnTowardsTarget adds it
    /// to baseRotation when resetPassiveHeading is set, and it is reset to zero whenever the unit
    /// is not in the relaxed state.
    /// </summary>
    float idleTurnAngleOffset;

    /// <summary>
    /// This module's position relative to its owner unit, expressed in the owner's local frame by
    /// InitModuleGunner. For HugeTargets each axis is divided by the owner's aimVolume, so it
    /// becomes a fraction of the hull. For ScatterArea it stays in world units.
    /// </summary>
    Kite.Vec2 aimOffset = Kite.Vec2.zero;

    ServerUnit unit;

    /// <summary>
    /// Turret transform used as the aim origin only when useTurretPivotForAiming is set. When it is
    /// null, GetAimPivot falls back to the unit position.
    /// </summary>
    Kite.ServerTransform pivot;

    /// <summary>
    /// Weapon behaviour chosen from gunnerType in ServerStart. Its weaponId indexes the unit's
    /// per-gunner state array and the crew manager's gunner slots.
    /// </summary>
    internal ServerWeapon serverWeapon;

    /// <summary>
    /// True from setup until a valid command turns the turret, and set again whenever the weapon is
    /// reset to rest elevation. While it is set, GetMaxTurretSpeed halves the turret speed.
    /// </summary>
    internal bool initialState;

    /// <summary>
    /// Countdown that blocks firing after the unit's driver moves. ServerUpdate resets it to the
    /// prototype value while the unit moves and removes 0.05 per update once it stops.
    /// </summary>
    internal float postMovementPreparation = 0;

    GunnerCommand currentCommand;

    /// <summary>
    /// Driver that granted this gunner movement control through AuthorizeControl.
    /// GetAuthorizedControl can still hide it, depending on authority and group rules.
    /// </summary>
    DriverBase authorizedDriver = null;

    internal ServerUnit ownedNurseUnit = null;

    /// <summary>
    /// When set, IsNonAuthoritive returns nonAuthoritiveOverride instead of the prototype's
    /// nonAuthoritive flag.
    /// </summary>
    internal bool doOverrideAuthoritive = false;
    internal bool nonAuthoritiveOverride = false;

    /// <summary>
    /// Half-width in degrees of the allowed turret arc when the crew manager limits rotation. It is
    /// also the amplitude of the random idle turn.
    /// </summary>
    internal const float externalRotationLimit = 20f;

    /// <summary>
    /// Distance added after the skill scaling and before squaring in GetMaxOperationRangeSqr.
    /// </summary>
    private const float rangeTolerance = 10f;

    /// <summary>
    /// Per-gunner phase shift for the once-every-10-frames private targeting schedule. It moves by
    /// one frame whenever a private update collides with a shared group update.
    /// </summary>
    int updateOffset = 0;

    /// <summary>
    /// Fraction of the band between minimum and maximum range that is used as the arrival tolerance
    /// for movement requests.
    /// </summary>
    private const float arrivalToleranceFactor = 0.25f;

    /// <summary>
    /// Target of the gunner whose in-range, ready state last made UpdateMovement request attack
    /// height. It is set back to null whenever elevation is released.
    /// </summary>
    internal ServerUnit elevationControlTarget;

    /// <summary>
    /// Scale applied to the predicted turn angle in the motor-based GetPredictedTargetPosition.
    /// </summary>
    private const float turnPredictionFactor = 0.5f;

    /// <summary>
    /// Weapon id that CanShoot blocks while an amphibious unit is in water.
    /// </summary>
    private const int WeaponID_HullMgOnType2KaMi = 2;

    public Gunner()
    {
    }

    /// <summary>
    /// Holds a gunner's order in two layers. command is the direct target or point being engaged.
    /// parentCommand is a unit order flagged TargetCrew or EnableAutoTarget, whose target's crew
    /// supplies the direct targets. The getters prefer the direct layer and fall back to the
    /// parent, while QueryCommand checks the parent first. Each mutator ends in SyncValidate, so
    /// the unit's shared gunner state mirrors IsValid.
    /// </summary>
    internal class GunnerCommand
    {
        Gunner owner;

        UnitCommand command = null;
        UnitCommand parentCommand = null;

        /// <summary>
        /// Order that caused the current engagement. A non-null value makes IsHighPriority true.
        /// Replacing it through SetSourceCommand clears AggressiveRequest on the old source unless
        /// that source has completed.
        /// </summary>
        internal UnitCommand sourceCommand = null;

        /// <summary>
        /// Marks that a supply-style action has started. While it is set, those command types stop
        /// ageing in Update, and every new command or reset sets it back to false.
        /// </summary>
        internal bool supplyProcessed = false;

        /// <summary>
        /// Alignment of the ordered target, captured when a unit order arrives.
        /// CheckAlignmentSeverity compares later crew targets against it, and None disables that
        /// comparison.
        /// </summary>
        internal Unit.UnitAlignment referenceAlignment = Unit.UnitAlignment.None;

        /// <summary>
        /// Authority of the direct command. The authority property returns _parentAuthority instead
        /// whenever a parent command exists.
        /// </summary>
        CommandAuthority _authority = CommandAuthority.Gunner;
        CommandAuthority _parentAuthority = CommandAuthority.Unit;

        /// <summary>
        /// Seconds left before the command counts as outdated. It is reset to 3 on each new order
        /// and while a unit order's target stays visible, and it is reduced by the time passed to
        /// Update otherwise. UpdateTargets passes 0.05, so a command that keeps ageing becomes
        /// outdated after 60 updates.
        /// </summary>
        internal float longevity = 3f;

        /// <summary>
        /// Ordered point for ScatterArea aiming, captured once per command and marked with the
        /// Handled flag. Later updates scatter around this stored point rather than around the last
        /// scattered point.
        /// </summary>
        Vector3 targetBackup = Vector3.zero;

        internal delegate bool CommandQuery(UnitCommand command);

        GunnerCommand()
        { }

        internal GunnerCommand(Gunner owner)
        { this.owner = owner; }

        /// <summary>
        /// The parent's authority wins whenever a parent command exists, even when a direct command
        /// is also held.
        /// </summary>
        internal CommandAuthority authority
        {
            get { return parentCommand == null ? _authority : _parentAuthority; }
        }

        internal bool IsOutDated()
        {
            return longevity <= 0;
        }

        /// <summary>
        /// A command is valid when some layer exists, when it has not expired (an expired direct
        /// command still counts while a parent is held), and when the effective type's target
        /// passes ValidateTarget. The direct command's type and target are used first when present.
        /// </summary>
        internal bool IsValid()
        {
            // Invalid if there's no commands

            if (command == null && parentCommand == null)
                return false;

            // Invalid if the command has just expired

            if (IsOutDated() && parentCommand == null)
                return false;

            // Invalid if the targets don't check out

            UnitCommandType commandType = command == null ? parentCommand.commandType : command.commandType;
            ServerUnit targetUnit = command == null ? parentCommand.targetUnit : command.targetUnit;

            return ValidateTarget(targetUnit, commandType);
        }

        /// <summary>
        /// True whenever a parent order is held. IsTargetingRestricted uses it so manual flak only
        /// works under a unit order.
        /// </summary>
        internal bool IsValidPrimary()
        {
            return parentCommand != null;
        }

        /// <summary>
        /// High priority means a source order started the current engagement. It is false when no
        /// command exists at all.
        /// </summary>
        internal bool IsHighPriority()
        {
            if (command == null && parentCommand == null)
                return false;

            return sourceCommand != null;
        }

        /// <summary>
        /// Looks only at the direct layer, so a held parent alone does not count. It is false once
        /// longevity reaches 0 regardless of the parent.
        /// </summary>
        internal bool HasValidTarget()
        {
            if (command == null)
                return false;

            if (longevity <= 0)
                return false;

            return ValidateTarget(command.targetUnit, command.commandType);
        }

        /// <summary>
        /// Aiming-only command types are excluded, so a command that only aims never counts as
        /// something to shoot.
        /// </summary>
        internal bool HasValidShootTarget()
        {
            if (command == null)
                return false;

            if (UnitCommand.IsAiming(command.commandType))
                return false;

            return HasValidTarget();
        }

        /// <summary>
        /// Checks that a target still needs the action its command type performs. Types not listed,
        /// such as ground attacks, pass without looking at the target.
        /// </summary>
        private bool ValidateTarget(ServerUnit tu, UnitCommandType uct)
        {
            switch (uct)
            {
                case UnitCommandType.AttackUnit:
                case UnitCommandType.AttackUnitWithGrenade:
                case UnitCommandType.AttackUnitWithPanzersfaust:
                case UnitCommandType.AttackUnitWithGrenadeAT:
                case UnitCommandType.AttackUnitWithSatchelCharge:
                    // Attack variants need a living, non-neutral target.
                    return (tu != null) && (!tu.isDead) && (!tu.IsNeutral());
                case UnitCommandType.Heal:
                    // A heal target must still be suffering. Once it stops, the command turns
                    // invalid and is dropped.
                    return (tu != null) && (!tu.isDead) && (tu.state.isSuffering);
                case UnitCommandType.MedicineHeal:
                case UnitCommandType.ExecuteMedicineHeal:
                    return (tu != null) && (tu.NeedsMedicineHealing());
                case UnitCommandType.Repair:
                    // The Reinforce flag switches the test from needing repair to being
                    // reinforceable.
                    if (Utils.HasFlag(command.flags, CommandFlags.Reinforce))
                    {
                        return (tu != null) && (!tu.isDead) && (tu.CanBeReinforced());
                    }
                    else
                    {
                        return (tu != null) && (!tu.isDead) && (tu.NeedRepair(owner.unit.state.player));
                    }
                case UnitCommandType.DeployBridge:
                    return (tu != null) && (!tu.isDead) && (tu.NeedRepair(owner.unit.state.player));
                case UnitCommandType.Demolish:
                    return (tu != null) && (tu.IsDemolishableObstacle());
                case UnitCommandType.ExecuteRepair:
                    {
                        // A target already claimed by a different repairer fails, so two repair
                        // kits do not work on one unit at the same time.
                        if (tu.repairerUnit != null && tu.repairerUnit != owner.unit)
                            return false;

                        if (Utils.HasFlag(command.flags, CommandFlags.Reinforce))
                        {
                            return (tu != null) && (!tu.isDead) && (tu.CanBeReinforced());
                        }
                        else
                        {
                            return (tu != null) && (!tu.isDead) && (tu.NeedRepair(owner.unit.state.player));
                        }
                    }
                case UnitCommandType.ExecuteAmmoResupply:
                    {
                        if (tu == null || tu.isDead)
                            return false;

                        // A target whose ammo loader is another unit fails, in the same way as the
                        // repairer claim.
                        if (tu.ammoLoaderUnit != null && tu.ammoLoaderUnit != owner.unit)
                            return false;

                        // Transfer-flagged commands test the target's transfer need for ammo.
                        // Plain commands test the amount of ammo it still requires.
                        if (Utils.HasFlag(command.flags, CommandFlags.Transfer))
                        {
                            return Utils.HasFlag(tu.GetSupplyTransferNeed(), ServerUnit.SupplyNeed.Ammo);
                        }
                        else
                        {
                            return tu.GetRequiredAmmoSupply() > 0;
                        }
                    }
                case UnitCommandType.AmmoResupply:
                    return tu != null && !tu.isDead && tu.GetRequiredAmmoSupply() > 0;
                case UnitCommandType.AmmoSelfSupply:
                    // For self-supply the target is the supplier, so it must carry an
                    // AmmoSupplyManager gunner.
                    return tu != null && !tu.isDead && tu.HasGunner(GunnerType.AmmoSupplyManager);
                case UnitCommandType.ExecuteFuelResupply:
                    {
                        if (tu == null || tu.isDead)
                            return false;

                        // A target whose fuel loader is another unit fails.
                        if (tu.fuelLoaderUnit != null && tu.fuelLoaderUnit != owner.unit)
                            return false;

                        if (Utils.HasFlag(command.flags, CommandFlags.Transfer))
                        {
                            return Utils.HasFlag(tu.GetSupplyTransferNeed(), ServerUnit.SupplyNeed.Fuel);
                        }
                        else
                        {
                            return tu.GetRequiredFuelSupply() > 0;
                        }
                    }
                case UnitCommandType.FuelResupply:
                    return tu != null && !tu.isDead && tu.GetRequiredFuelSupply() > 0;
                case UnitCommandType.TransferSupply:
                    // Transfer is valid while the target reports any supply transfer need other
                    // than None.
                    return tu != null && !tu.isDead && tu.GetSupplyTransferNeed() != ServerUnit.SupplyNeed.None;
                case UnitCommandType.DisarmMine:
                    // A mine stays valid until it is dead or destroyed.
                    return tu != null && !tu.isDead && !tu.isDestroyed;
                default:
                    return true;
            }
        }

        /// <summary>
        /// This method and the next two ask the direct command if one exists, otherwise the parent.
        /// Callers need some command to exist first, because the parent is used without a null
        /// check.
        /// </summary>
        internal bool IsAttackingPoint()
        {
            if (command != null)
                return command.IsAttackingPoint();
            return parentCommand.IsAttackingPoint();
        }

        internal bool IsManual()
        {
            if (command != null)
                return command.IsManualCommand();
            return parentCommand.IsManualCommand();
        }

        internal bool IsAttackingOnly()
        {
            if (command != null)
                return command.IsAttackingOnly();
            return parentCommand.IsAttackingOnly();
        }

        /// <summary>
        /// Refreshes aim points from the targets' current positions, applies directional, scatter
        /// and altitude adjustments, then ages or refreshes longevity and resyncs validity. The
        /// setters call it with 0 right after a new order to compute the first aim point without
        /// ageing the order.
        /// </summary>
        internal void Update(float time)
        {
            if (command == null && parentCommand == null)
                return;

            if (command != null && command.targetUnit != null)
            {
                // Supply or engineering work on a bridge goes to the bridge's closest accessible
                // engineer position.
                if (command.targetUnit.IsBridge() && (command.IsSupplyCommand() || command.IsEngineeringCommand()))
                {
                    command.targetPoint = command.targetUnit.GetClosestAccessibleBridgeEngineerPosition(owner.unit);
                }
                else if (command.IsEngineeringCommand())
                {
                    // Other engineering work asks the target for an engineer position for this
                    // unit.
                    command.targetUnit.GetEngineerPosition(owner.unit, out command.targetPoint);
                }
                else if (command.IsDemolishCommand() && command.targetUnit.IsObstacle())
                {
                    // Demolishing an obstacle aims at a demolish point close to the shooter.
                    command.targetPoint = command.targetUnit.GetCloseDemolishPoint(owner.unit.ServerPosition);
                }
                else if (command.targetUnit.ownerUnit != null && command.targetUnit.ownerUnit.GetUnitType() == UnitType.Trench)
                {
                    // Crew inside a trench are aimed at a point one unit above their position.
                    command.targetPoint = command.targetUnit.ServerPosition + new Vector3(0, 1, 0);
                }
                else if (owner.weaponInfo.gunnerType == GunnerType.Regular)
                {
                    // Regular gunners reaching this branch lead moving targets with the default
                    // factor of 1.
                    command.targetPoint = Gunner.GetPredictedTargetPosition(command.targetUnit, owner.unit.ServerPosition, owner.invProjectileSpeed);
                }
                else if (owner.weaponInfo.predictionFactor > 0)
                {
                    // Other gunner types lead only when the weapon sets a positive
                    // predictionFactor, which scales the lead offset.
                    command.targetPoint = Gunner.GetPredictedTargetPosition(command.targetUnit, owner.unit.ServerPosition, owner.invProjectileSpeed, owner.weaponInfo.predictionFactor);
                }
                else if (owner.gunnerInfo.targetingMode == TargetingMode.HugeTargets)
                {
                    command.targetPoint = GetHugeTargetAimPoint(command);
                }
                else if (owner.gunnerInfo.targetingMode == TargetingMode.SubUnitOffset)
                {
                    // inputReleasePoint is read as an offset in the target's local frame and
                    // rotated by the target's yaw into a world aim point.
                    Vector3 offset = command.inputReleasePoint;
                    command.targetPoint = command.targetUnit.ServerPosition + Quaternion.AngleAxis(command.targetUnit.ServerYaw.degrees, Vector3.up) * offset;

                    if (owner.gunnerInfo.attackAngleTangent > 0)
                    {
                        var shooterPos = owner.unit.ServerPosition;
                        var targetPos = command.targetUnit.ServerPosition;
                        var relDirection = (Kite.Vec2)(command.targetPoint - shooterPos);
                        var relPosition = (Kite.Vec2)(shooterPos - targetPos);

                        var shooterDir = owner.unit.ServerYaw.ToDir();
                        var targetDir = command.targetUnit.ServerYaw.ToDir();
                        // Height of the shooter above the operative height, used to work out how
                        // far along the ground a dive at the attack angle reaches.
                        float heightDiff = shooterPos.y - owner.gunnerInfo.operativeHeight;
                        // Horizontal distance at which the drop from the shooter's height matches
                        // attackAngleTangent. For example, height 100, operativeHeight 20 and
                        // tangent 2 give 80 / 2 = 40.
                        float allowedPlanarDistance = heightDiff / owner.gunnerInfo.attackAngleTangent;

                        // Skip computation if current aim is too close, as the Z-offset can be unstable
                        if (Mathf.Abs(Vec2.Dot(shooterDir, relDirection)) < allowedPlanarDistance)
                        {
                            // Do target tracking to deal with airplanes flying into side attack angle
                            float zOffset = Vec2.Dot(relPosition, targetDir);
                            // Sign of the dot product of the two facings: positive when shooter
                            // and target head the same way, negative when they head toward each
                            // other.
                            float sameDirection = Vec2.Dot(shooterDir, targetDir);
                            // Moves the aim along the target's length by allowedPlanarDistance
                            // from the shooter's current along-target offset, on the side chosen
                            // by the sign of sameDirection.
                            float optimalOffset = zOffset + Mathf.Sign(sameDirection) * allowedPlanarDistance;

                            // If computed point lies too far, then stay on the opposite side
                            if (command.targetUnit.prototype.aimVolume.z > 0 &&
                                0.5f * command.targetUnit.prototype.aimVolume.z < Mathf.Abs(optimalOffset))
                                optimalOffset = zOffset - Mathf.Sign(sameDirection) * allowedPlanarDistance;

                            // Keeps the ordered lateral and vertical offsets and replaces only the
                            // along-target component before rotating back into world space.
                            var offset2 = new Vector3(offset.x, offset.y, optimalOffset);
                            command.targetPoint = command.targetUnit.ServerPosition + Quaternion.AngleAxis(command.targetUnit.ServerYaw.degrees, Vector3.up) * offset2;
                        }
                    }
                }
                else
                {
                    // Default branch: aim at the target's own position without leading it.
                    command.targetPoint = command.targetUnit.ServerPosition;
                }
            }

            if (parentCommand != null && parentCommand.targetUnit != null)
            {
                // For parent orders, engineering work uses an engineer position and everything
                // else the target position.
                if (parentCommand.IsEngineeringCommand())
                    parentCommand.targetUnit.GetEngineerPosition(owner.unit, out parentCommand.targetPoint);
                else
                    parentCommand.targetPoint = parentCommand.targetUnit.ServerPosition;
            }

            if (command != null)
            {
                // Directional orders aim at 75 percent of max range along the ordered heading,
                // after the heading relative to the unit is clamped to the turret limits and
                // exclusion zones. With maxRange 400 the point lies 300 units from the unit.
                if (command.IsDirectional())
                {
                    Angle angleToCursor = Angle.FromDegrees(command.direction) - owner.unit.ServerYaw;
                    owner.ClampAngleToLimitsWithExclusion(ref angleToCursor);
                    command.targetPoint = (Vector3)((Vec2)owner.unit.ServerPosition + Vec2.Rotate(Vec2.forward, (owner.unit.ServerYaw + angleToCursor).degrees) * owner.weaponInfo.maxRange * 0.75f);
                }
                else if (owner.gunnerInfo.targetingMode == TargetingMode.ScatterArea)
                {
                    // The ordered point is stored only on the first update of each command,
                    // because targetPoint is overwritten with the scattered point right after.
                    if (!Utils.HasFlag(command.flags2, CommandFlags2.Handled))
                    {
                        targetBackup = command.targetPoint;
                        command.flags2 |= CommandFlags2.Handled;
                    }

                    command.targetPoint = GetScatterAimPoint(targetBackup);
                }

                // Aim altitude is added on every update after the point has been recomputed, so it
                // does not pile up across updates.
                command.targetPoint.y += owner.gunnerInfo.aimAltitude;
            }

            var cmdType = CommandType;

            // Supply, repair, bridge and medicine commands whose action has started count as
            // warming up and stop ageing, so they are not dropped in the middle of the action.
            bool warmingUp = supplyProcessed && (cmdType == UnitCommandType.AmmoResupply || cmdType == UnitCommandType.FuelResupply || cmdType == UnitCommandType.AmmoSelfSupply || cmdType == UnitCommandType.Repair || cmdType == UnitCommandType.DeployBridge || cmdType == UnitCommandType.TransferSupply || cmdType == UnitCommandType.MedicineHeal);
            // Gunner-authority commands age on every update unless they are warming up. Unit and
            // group commands do not age on this rule.
            bool rotOut = (_authority == CommandAuthority.Gunner) && !warmingUp;
            bool rotIn = false;

            // A unit-authority order ages while its main target is hidden from this player and is
            // refreshed to 3 while the target is visible.
            if (authority == CommandAuthority.Unit && MainTargetUnit != null)
            {
                bool isVisible = MainTargetUnit.IsVisible(owner.unit.state.player);

                if (isVisible)
                    rotIn = true;
                else
                    rotOut = true;
            }

            if (rotOut)
                longevity -= time;
            else if (rotIn)
                longevity = 3f;

            // Runs last so the shared state reflects the updated target and longevity.
            SyncValidate();
        }

        /// <summary>
        /// Maps the module's normalised offset onto the target hull by scaling it with the target's
        /// aimVolume. When owner and target face opposite ways (negative dot product of their
        /// facings), the offset is turned a further 180 degrees so it mirrors. For example,
        /// aimOffset (0.5, 0.25) on a target with aimVolume (10, 80) gives a local offset of (5,
        /// 20).
        /// </summary>
        private Vector3 GetHugeTargetAimPoint(UnitCommand cmd)
        {
            Vec2 offset = new Vec2(owner.aimOffset.x * cmd.targetUnit.prototype.aimVolume.x, owner.aimOffset.z * cmd.targetUnit.prototype.aimVolume.z);

            var ownerDir = owner.unit.HasOwner() ? owner.unit.ownerUnit.ServerYaw.ToDir() : owner.unit.ServerYaw.ToDir();
            var commandDir = cmd.targetUnit.ServerYaw.ToDir();
            var sameDir = Vec2.Dot(ownerDir, commandDir);
            var backAttack = sameDir < 0 ? Angle.FromDegrees(180) : Angle.Zero;

            var result = cmd.targetUnit.ServerPosition + (Vector3)Vec2.Rotate(offset, (cmd.targetUnit.ServerYaw + backAttack).degrees);

            return result;
        }

        /// <summary>
        /// Rotates the module offset into world yaw, then pushes each horizontal axis out to at
        /// least Scatter in magnitude while keeping its sign. With Scatter 15, an axis of 4 becomes
        /// 15 and one of -30 stays -30. A zero axis becomes +15, because Mathf.Sign returns 1 for
        /// 0.
        /// </summary>
        private Vector3 GetScatterAimPoint(Vector3 point)
        {
            Angle yaw = owner.unit.HasOwner() ? owner.unit.ownerUnit.ServerYaw : owner.unit.ServerYaw;

            Vec2 offset = Vec2.Rotate(owner.aimOffset, yaw.degrees);

            offset.x = Mathf.Sign(offset.x) * Mathf.Max(Mathf.Abs(offset.x), owner.Scatter);
            offset.z = Mathf.Sign(offset.z) * Mathf.Max(Mathf.Abs(offset.z), owner.Scatter);

            return point + (Vector3)offset;
        }

        private void SetSourceCommand(UnitCommand source)
        {
            // unlock aggressive-command if there is supression
            if (sourceCommand != null && !Utils.HasFlag(sourceCommand.flags2, CommandFlags2.Completed))
                sourceCommand.flags2 &= ~CommandFlags2.AggressiveRequest;

            // Stored after the old source has been released, so only the previous source loses
            // AggressiveRequest.
            sourceCommand = source;
        }

        /// <summary>
        /// Clears only the direct layer and its per-command state, and releases the heal or
        /// medicine claim this command placed on its target. A held parent stays in place, so the
        /// next scan can pick another crew member.
        /// </summary>
        internal void ResetTarget()
        {
            if (command != null && command.targetUnit != null)
            {
                if (command.commandType == UnitCommandType.Heal)
                {
                    command.targetUnit.healerUnit = null;
                }
                else if (command.commandType == UnitCommandType.ExecuteMedicineHeal || command.commandType == UnitCommandType.MedicineHeal)
                {
                    command.targetUnit.medicineHealerUnit = null;
                }
            }

            command = null;
            _authority = CommandAuthority.Gunner;
            longevity = 3f;

            supplyProcessed = false;
            referenceAlignment = Unit.UnitAlignment.None;

            SetSourceCommand(null);

            SyncValidate();
        }

        /// <summary>
        /// Drops the parent layer and restores its default Unit authority, then clears the direct
        /// layer through ResetTarget.
        /// </summary>
        internal void ResetCommand()
        {
            parentCommand = null;
            _parentAuthority = CommandAuthority.Unit;

            ResetTarget();
        }

        /// <summary>
        /// Replaces the direct command with a new unit-targeted one and keeps any parent. It resets
        /// ageing and supply progress and computes the first aim point through Update(0).
        /// </summary>
        internal void SetEngageUnit(UnitCommandType cmd, ServerUnit target, CommandAuthority authority, UnitCommand source)
        {
            command = new UnitCommand(cmd, target);

            SetupCommandFlags();

            _authority = authority;
            longevity = 3f;

            supplyProcessed = false;

            referenceAlignment = Unit.UnitAlignment.None;

            SetSourceCommand(source);

            Update(0);

            SyncValidate();
        }

        /// <summary>
        /// Point-targeted form of SetEngageUnit. The alignment tolerance is passed on to the new
        /// command.
        /// </summary>
        internal void SetEngageTarget(UnitCommandType cmd, Vector3 targetPoint, float alignmentTolerance, CommandAuthority authority, UnitCommand source)
        {
            command = new UnitCommand(cmd, targetPoint, alignmentTolerance);

            SetupCommandFlags();

            _authority = authority;
            longevity = 3f;

            supplyProcessed = false;

            referenceAlignment = Unit.UnitAlignment.None;

            SetSourceCommand(source);

            Update(0);

            SyncValidate();
        }

        /// <summary>
        /// An order without TargetCrew or EnableAutoTarget becomes the direct command and drops any
        /// parent. Otherwise it becomes the parent, and the direct layer is cleared so a crew
        /// member target can be chosen by a later scan.
        /// </summary>
        internal void SetCommand(UnitCommand command, CommandAuthority authority, Unit.UnitAlignment refAlignment)
        {
            if ((command.flags & CommandFlags.TargetCrew) == 0 && (command.flags2 & CommandFlags2.EnableAutoTarget) == 0)
            {
                this.command = command;
                // The source is cleared directly here, without going through SetSourceCommand, so
                // the old source's AggressiveRequest flag is left as it is on this path.
                sourceCommand = null;
                parentCommand = null;
                _authority = authority;
                longevity = 3f;
                supplyProcessed = false;
            }
            else
            {
                parentCommand = command;
                _parentAuthority = authority;

                ResetTarget();
            }

            // Stored after ResetTarget, which sets referenceAlignment to None, so the new order's
            // alignment survives.
            referenceAlignment = refAlignment;

            SetSourceCommand(null);

            Update(0);

            SyncValidate();
        }

        /// <summary>
        /// Captures the effective order (parent first) before any reset. This way the unit is told
        /// which order completed even when reset has already cleared it.
        /// </summary>
        internal void CompleteCommand(ServerUnit owner, bool reset)
        {
            UnitCommand cmd = parentCommand == null ? command : parentCommand;

            if (reset)
                ResetCommand();

            owner.CompleteCommand(cmd);
        }

        private void SetupCommandFlags()
        {
            // Computer players whose unit holds APCR ammo tag primary-gunner attacks on ground
            // vehicles with APCRAttack. CanHandleTarget later turns that flag into an ammo
            // override.
            if (MonoBehaviourSingleton<GameLogic>.instance.IsComputer(owner.unit.state.player) && owner.unit.state.resources.apcrAmmo > 0 && command.targetUnit != null && owner.unit.primaryGunner == owner)
            {
                if (command.targetUnit.IsGroundVehicle())
                    command.flags |= CommandFlags.APCRAttack;
            }
        }

        /// <summary>
        /// Direct target first, parent target as fallback, null when no command is held.
        /// </summary>
        internal ServerUnit TargetUnit
        {
            get
            {
                if (command == null)
                    return parentCommand == null ? null : parentCommand.targetUnit;

                return command.targetUnit;
            }
        }

        /// <summary>
        /// Direct-layer target only, with no parent fallback.
        /// </summary>
        internal ServerUnit CommandTargetUnit
        {
            get { return command == null ? null : command.targetUnit; }
        }

        /// <summary>
        /// Opposite preference to TargetUnit: the parent's target wins whenever a parent exists.
        /// Update uses it to decide whether a unit order's target is visible.
        /// </summary>
        ServerUnit MainTargetUnit
        {
            get
            {
                if (parentCommand == null)
                {
                    return CommandTargetUnit;
                }

                return parentCommand.targetUnit;
            }
        }

        internal Vector3 TargetPoint
        {
            get
            {
                // Vector3.zero when no command is held. Callers check IsValid before trusting it.
                if (command == null)
                    return parentCommand == null ? Vector3.zero : parentCommand.targetPoint;

                return command.targetPoint;
            }
        }

        internal UnitCommandType CommandType
        {
            get
            {
                // Reports Stop when no command is held at all.
                if (command == null)
                    return parentCommand == null ? UnitCommandType.Stop : parentCommand.commandType;

                return command.commandType;
            }
        }

        internal UnitCommand Command
        {
            get
            {
                if (command == null)
                    return parentCommand == null ? null : parentCommand;

                return command;
            }
        }

        internal bool IsOneShotAttack()
        {
            // Falls back to the parent when there is no direct command, and false when neither
            // exists.
            if (command == null)
                return parentCommand == null ? false : parentCommand.IsOneShotAttack();

            return command.IsOneShotAttack();
        }

        /// <summary>
        /// Parent-layer target, the unit whose crew is being picked from. SecondaryTarget below is
        /// the direct-layer target.
        /// </summary>
        internal ServerUnit PrimaryTarget
        {
            get { return parentCommand == null ? null : parentCommand.targetUnit; }
        }

        internal ServerUnit SecondaryTarget
        {
            get { return command == null ? null : command.targetUnit; }
        }

        /// <summary>
        /// isReadyToShoot is refreshed only while the command is valid, so it keeps its last value
        /// once the command turns invalid.
        /// </summary>
        private void SyncValidate()
        {
            owner.state.isCommandValid = IsValid();

            if (owner.state.isCommandValid)
            {
                owner.state.isReadyToShoot = owner.serverWeapon.IsReadyToShoot();
            }
        }

        internal bool EqualsCommand(UnitCommand cmd)
        { return (object)cmd == (object)command || (object)cmd == (object)parentCommand; }

        /// <summary>
        /// Checks the parent first, unlike the getters, so the query sees the originating unit
        /// order when one exists.
        /// </summary>
        internal bool QueryCommand(CommandQuery query)
        {
            if (parentCommand != null)
                return query(parentCommand);

            if (command != null)
                return query(command);

            return false;
        }
    }

    public bool Enabled
    {
        get { return !isDisabled; }
        set { isDisabled = !value; }
    }

    /// <summary>
    /// The noAutoCast state turns auto-targeting off for everyone. Otherwise human players
    /// auto-target only when the weapon allows autocastByPlayer, and all other players auto-target.
    /// </summary>
    bool autoCast
    {
        get
        {
            if (unit.state.noAutoCast)
                return false;

            return MonoBehaviourSingleton<GameLogic>.instance.IsHuman(unit.state.player) ? weaponInfo.autocastByPlayer : true;
        }
    }

    internal GunnerCommand CurrentCommand
    {
        get { return currentCommand; }
    }

    public bool IsNonAuthoritive
    {
        get
        {
            // The override pair takes precedence over the prototype's nonAuthoritive flag when
            // doOverrideAuthoritive is set.
            return doOverrideAuthoritive ? nonAuthoritiveOverride : gunnerInfo.nonAuthoritive;
        }
    }

    /// <summary>
    /// Must run before any other member is used. It creates the command holder, picks properties
    /// and weapon, stores the aim pivot, and builds the ServerWeapon subclass for the gunner type,
    /// falling back to the base ServerWeapon. With no weapon it logs and returns, leaving
    /// serverWeapon null and initialState false.
    /// </summary>
    internal void ServerStart(GunnerInfo prototype, ServerUnit unit, Kite.ServerTransform pivot, int weaponId)
    {
        currentCommand = new GunnerCommand(this);

        gunnerInfo = prototype.prototype ? prototype.prototype.properties : prototype.properties;

        weaponInfo = prototype.weapon;

        this.unit = unit;

        // The pivot is kept only for gunners that aim from the turret pivot; all others aim from
        // the unit position.
        this.pivot = gunnerInfo.useTurretPivotForAiming ? pivot : null;

        // Example: a first projectile speed of 500 gives 0.002 seconds per unit of distance.
        if (weaponInfo != null && weaponInfo.projectiles.Length > 0 && weaponInfo.projectiles[0].speed > 0f)
            invProjectileSpeed = 1f / weaponInfo.projectiles[0].speed;

        if (weaponInfo == null)
        {
            Debug.LogError("Mission weaponInfo: " + unit.name);
            return;
        }

        // A gunner naming its own index as parent is logged, but setup continues.
        // GetMaxTurretSpeed and TurnTurretTo ignore a parent that resolves to this gunner.
        if (gunnerInfo.parentGunner == weaponId)
            Debug.LogError("Weapon in " + unit.name + " refers itself as parent gunner at index " + weaponId);

        switch (weaponInfo.gunnerType)
        {
            case GunnerType.Medkit:
                serverWeapon = new ServerMedkit();
                break;
            case GunnerType.MedicineKit:
                serverWeapon = new ServerMedicineKit();
                break;
            case GunnerType.RepairManager:
                serverWeapon = new ServerRepairManager();
                break;
            case GunnerType.ReinforceManager:
                serverWeapon = new ServerReinforceManager();
                break;
            case GunnerType.Repairkit:
                serverWeapon = new ServerRepairkit();
                break;
            case GunnerType.AmmoSupplyManager:
                serverWeapon = new ServerAmmoSupplyManager();
                break;
            case GunnerType.AmmoSupplykit:
                serverWeapon = new ServerAmmoSupplykit();
                break;
            case GunnerType.AmmoSelfSupply:
                serverWeapon = new ServerAmmoSelfSupply();
                break;
            case GunnerType.FuelSupplyManager:
                serverWeapon = new ServerFuelSupplyManager();
                break;
            case GunnerType.FuelSupplykit:
                serverWeapon = new ServerFuelSupplykit();
                break;
            case GunnerType.SupplyTransfer:
                serverWeapon = new ServerSupplyManager();
                break;
            case GunnerType.Mine:
                serverWeapon = new ServerMine();
                break;
            case GunnerType.MineDetector:
                serverWeapon = new ServerMineDetector();
                break;
            case GunnerType.MineKit:
                serverWeapon = new ServerMinekit();
                break;
            case GunnerType.TNTKit:
                serverWeapon = new ServerTNTkit();
                break;
            case GunnerType.SmokeGrenadeLauncher:
                serverWeapon = new ServerSmokeGrenadeLauncher();
                break;
            case GunnerType.SmokeGrenade:
                serverWeapon = new ServerSmokeGrenade();
                break;
            case GunnerType.Deployer:
                serverWeapon = new ServerDeployer();
                break;
            case GunnerType.Demolisher:
                serverWeapon = new ServerDemolisher();
                break;
            case GunnerType.MedicineHealManager:
                serverWeapon = new ServerMedicineHealManager();
                break;
            case GunnerType.SatchelCharge:
                serverWeapon = new ServerSatchelCharge();
                break;
            case GunnerType.HeavyGun:
                serverWeapon = new ServerHeavyGunDeployer(unit);
                break;
            case GunnerType.Shovel:
                serverWeapon = new ServerDiggedHoleDeployer(unit);
                break;
            case GunnerType.BanzaiCharge:
                serverWeapon = new ServerBanzaiCharge();
                break;
            case GunnerType.NavalDeployer:
                serverWeapon = new NavalDeployer(unit);
                break;
            default:
                serverWeapon = new ServerWeapon();
                break;
        }

        // The weapon id is assigned before the weapon's own ServerStart, which receives the unit,
        // the prototype and this gunner.
        serverWeapon.weaponId = weaponId;
        serverWeapon.ServerStart(unit, prototype, this);

        // The turret starts at half speed until the first valid command turns it.
        initialState = true;
    }

    /// <summary>
    /// Stores the owner-relative offset for HugeTargets and ScatterArea modules mounted on an
    /// owner. Units without an owner keep a zero offset.
    /// </summary>
    internal void InitModuleGunner()
    {
        if (gunnerInfo.targetingMode == TargetingMode.HugeTargets || gunnerInfo.targetingMode == TargetingMode.ScatterArea)
        {
            // Note: Apply subUnit offset at ship command level

            if (unit.HasOwner())
            {
                // World offset from the owner, rotated by the negative of the owner's yaw into the
                // owner's local frame.
                aimOffset = unit.ServerPosition - unit.ownerUnit.ServerPosition;
                aimOffset = Vec2.Rotate(aimOffset, -unit.ownerUnit.ServerYaw.degrees);

                // HugeTargets divides each axis by the owner's aimVolume extent and uses 0 when
                // that extent is not positive. For example, offset (6, 30) on an owner with
                // aimVolume (12, 60) becomes (0.5, 0.5).
                if (gunnerInfo.targetingMode == TargetingMode.HugeTargets)
                {
                    if (unit.ownerUnit.prototype.aimVolume.x > 0f)
                        aimOffset.x /= unit.ownerUnit.prototype.aimVolume.x;
                    else
                        aimOffset.x = 0f;

                    if (unit.ownerUnit.prototype.aimVolume.z > 0f)
                        aimOffset.z /= unit.ownerUnit.prototype.aimVolume.z;
                    else
                        aimOffset.z = 0f;
                }
            }
        }
    }

    /// <summary>
    /// Per-update aiming step run before ServerUpdate. It returns false for disabled or dummy
    /// gunners and for exclusive gunners that are not primary. Otherwise it returns whether the
    /// weapon is reloading; for gunners with disableTargetingWhenReloading, only while nextShotTime
    /// is still above ReloadTime minus postShotTime.
    /// </summary>
    internal bool ServerPreUpdate()
    {
        // Check if the object has become obsolete

        if (!Enabled || weaponInfo.gunnerType == GunnerType.Dummy)
            return false;

        // Primary-exclusive gunners do nothing unless they are the unit's primary gunner.
        if (gunnerInfo.primaryExclusive && unit.primaryGunner != this)
            return false;

        // Targets are refreshed first, so the weapon's pre-update, the movement requests and the
        // turret turn all see the same command in this update.
        UpdateTargets();

        // Have the gunner take note of whatever happens to its targets

        serverWeapon.ServerPreUpdate();

        // Movement requests come before turning, so the driver hears about a target the turret
        // cannot reach in the same update.
        UpdateMovement();

        // The idle offset is refreshed before TurnTowardsTarget reads it.
        UpdateTurretIdle();

        // Take the gunner towards the current target, or some default orientation

        TurnTowardsTarget();

        // Example: with ReloadTime 6 and postShotTime 1, a gunner that disables targeting reports
        // reloading only while nextShotTime is above 5.
        return serverWeapon.IsReloading() && (!gunnerInfo.disableTargetingWhenReloading || state.nextShotTime > ReloadTime - weaponInfo.postShotTime);
    }

    /// <summary>
    /// Firing step. Each guard below returns before serverWeapon.ServerUpdate is reached.
    /// </summary>
    internal void ServerUpdate()
    {
        if (!Enabled)
            return;

        if (gunnerInfo.primaryExclusive && unit.primaryGunner != this)
            return;

        // With no crew member in this weapon slot, with a passive unit (satchel-charge units
        // excepted), or with a neutral capturable unit, the weapon is reset instead of fired.
        if (!unit.crewManager.HasGunner(serverWeapon.weaponId) || (unit.prototype.type != UnitType.SatchelCharge && unit.IsPassive()) || unit.IsNeutralCapturable())
        {
            serverWeapon.Reset();
            return;
        }

        // Banzai chargers publish their target's unit index in the unit state.
        if (weaponInfo.gunnerType == GunnerType.BanzaiCharge)
            if (CurrentCommand != null && CurrentCommand.TargetUnit != null)
                unit.state.targetUnit = CurrentCommand.TargetUnit.unitIdx;

        // Weapons that need settling after movement hold fire until the countdown runs out. A
        // prototype value of 1 resumes firing 20 updates after the driver stops.
        if (gunnerInfo.postMovementPreparation > 0f)
        {
            // Determine the state of engagement

            if (unit.currentDriver != null && unit.state.currentDriverState.movementSpeed > 0)
                postMovementPreparation = gunnerInfo.postMovementPreparation;
            else if (postMovementPreparation > 0f)
                postMovementPreparation -= 0.05f;

            // If engagement is still underway keep waiting for the next update

            if (postMovementPreparation > 0)
                return;
        }

        // Check if the target (if any) is visible

        if (currentCommand.TargetUnit != null && !currentCommand.TargetUnit.IsVisible(unit.state.player) && !unit.isMine2Unit)
            return;

        // No firing while the unit is carrying out an UndeployHeavyGun order.
        if (unit.currentCommand != null && unit.currentCommand.commandType == UnitCommandType.UndeployHeavyGun)
            return;

        // Check if we can shoot

        if (CanShoot())
        {
            // Reached only after the crew, passive, settling, visibility and undeploy checks and
            // CanShoot have all passed.
            serverWeapon.ServerUpdate();
        }
    }

    /// <summary>
    /// Blocks firing while the unit's temporary gunner disable timer runs, and blocks the hull
    /// weapon id on amphibious units in water. Defensive units out of combat otherwise hold fire,
    /// unless they are attack-moving, owned by a computer, acting under a unit-authority command,
    /// or this is a medkit-type gunner.
    /// </summary>
    private bool CanShoot()
    {
        if (unit.tempDisableGunnersTimer > 0)
            return false;

        if (unit.prototype.auxType == AuxiliaryType.Amphibious && unit.IsInWater() && serverWeapon.weaponId == WeaponID_HullMgOnType2KaMi)
            return false;

        // Defensives can't aim and shoot simultaneously

        return !unit.IsDefensive() || !unit.state.isOutOfCombat || (unit.currentCommand != null && unit.currentCommand.IsAttackMove()) ||
            MonoBehaviourSingleton<GameLogic>.instance.IsComputer(unit.state.player) || currentCommand.authority == CommandAuthority.Unit ||
            weaponInfo.gunnerType == GunnerType.Medkit || GunnerType.MedicineKit == weaponInfo.gunnerType;
    }

    /// <summary>
    /// Busy means holding a valid command or reloading. A gunner without a weapon counts as busy
    /// only by its command.
    /// </summary>
    internal bool IsBusy()
    {
        if (currentCommand != null && currentCommand.IsValid())
            return true;

        return serverWeapon != null && serverWeapon.IsReloading();
    }

    internal void AuthorizeControl(DriverBase driver)
    {
        authorizedDriver = driver;
    }

    /// <summary>
    /// Clears only when the resigning driver is the one holding control, so a resign from an
    /// earlier driver leaves the current grant in place.
    /// </summary>
    internal void ResignControl(DriverBase driver)
    {
        if (authorizedDriver == driver)
            authorizedDriver = null;
    }

    /// <summary>
    /// Non-combat gunner types. The set differs from IsFriendlyGunner: it adds mines, mine
    /// detectors, mine kits and banzai charges.
    /// </summary>
    internal bool IsSpecialGunner()
    {
        return weaponInfo.gunnerType == GunnerType.Repairkit || weaponInfo.gunnerType == GunnerType.RepairManager ||
            weaponInfo.gunnerType == GunnerType.ReinforceManager ||
            weaponInfo.gunnerType == GunnerType.Medkit ||
            weaponInfo.gunnerType == GunnerType.AmmoSupplykit || weaponInfo.gunnerType == GunnerType.AmmoSupplyManager || weaponInfo.gunnerType == GunnerType.AmmoSelfSupply ||
            weaponInfo.gunnerType == GunnerType.FuelSupplykit || weaponInfo.gunnerType == GunnerType.FuelSupplyManager ||
            weaponInfo.gunnerType == GunnerType.Mine || weaponInfo.gunnerType == GunnerType.MineDetector || weaponInfo.gunnerType == GunnerType.MineKit ||
            weaponInfo.gunnerType == GunnerType.BanzaiCharge || weaponInfo.gunnerType == GunnerType.MedicineHealManager || weaponInfo.gunnerType == GunnerType.MedicineKit;
    }

    /// <summary>
    /// Grenade gunners and Panzerfaust weapons count as short range.
    /// </summary>
    internal bool IsShortRangeGunner()
    {
        return weaponInfo.gunnerType == GunnerType.Grenade || weaponInfo.weaponType == WeaponType.Panzerfaust;
    }

    /// <summary>
    /// Special and short-range gunners measure targets by the weapon's targeting range instead of
    /// its firing range.
    /// </summary>
    internal bool UseTargetingRange()
    {
        return IsSpecialGunner() || IsShortRangeGunner();
    }

    /// <summary>
    /// Returns the driver this gunner may steer, or null in three cases. First, the gunner is
    /// non-authoritive. Second, checkLimitation is set for a non-special gunner on an idle unit
    /// holding position. Third, a unit in a non-attack group not run by skirmish AI has a direct
    /// target outside the group's defense radius around its base.
    /// </summary>
    internal DriverBase GetAuthorizedControl(bool checkLimitation = false)
    {
        if (IsNonAuthoritive)
            return null;

        if (checkLimitation && !IsSpecialGunner() && unit.IsIdle(UnitCommandType.Stop) && unit.IsHoldMove())
            return null;

        if (unit.unitGroup != null && unit.unitGroup.type != UnitGroup.UnitGroupType.Attack && !unit.unitGroup.IsSkirmishAI() &&
            currentCommand != null && currentCommand.CommandTargetUnit != null &&
            !serverWeapon.IsInRangeFrom(currentCommand.CommandTargetUnit, unit.unitGroup.basePosition, unit.unitGroup.defenseRadius))
        {
            return null;
        }

        return authorizedDriver;
    }

    internal bool GetCombatLocation(ref Vec2 point)
    {
        if (currentCommand != null && currentCommand.IsValid())
        {
            // The Vector3 target point is narrowed to the Vec2 output.
            point = currentCommand.TargetPoint;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Entry point for unit orders; it returns whether the order was taken. Orders flagged
    /// ValidateTurretAlignment are refused when the turret cannot face the point or the point is
    /// outside shooting range. Accepted orders raise a voice line fitting their kind and are handed
    /// to the command holder with Unit authority.
    /// </summary>
    internal bool SetCommand(UnitCommand command)
    {
        // Validate spread-fire and aim-and-launch orders

        if (Utils.HasFlag(command.flags, CommandFlags.ValidateTurretAlignment))
        {
            if (!CanTurretHandleTarget(command.targetPoint) ||
                !serverWeapon.IsInShootingRange(null, command.targetPoint))
            {
                return false;
            }
        }

        if (command.IsWarshipModuleAttackCommand() && unit.HasOwner())
        {
            // Warship module attack orders report through the owner ship rather than the module.
            unit.ownerUnit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Attack, VoiceLibrary.ReportCause.DefaultGunner, VoiceLibrary.ReportChannel.Transmission, informNotAccordingAircraftType: false));
        }
        else if (command.IsAttackingOnly() && !IsSpecialGunner() && !Utils.HasFlag(command.flags, CommandFlags.SuppressVoice))
            unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Attack, VoiceLibrary.ReportCause.DefaultGunner, VoiceLibrary.ReportChannel.Transmission, informNotAccordingAircraftType: false));
        else if (command.IncludesUnitTarget() || command.IsSupplyCommand())
            unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Movement, VoiceLibrary.ReportCause.DefaultGunner, VoiceLibrary.ReportChannel.Transmission, informNotAccordingAircraftType: false));

        // The alignment of the order's target as seen by this player, or -1 cast to UnitAlignment
        // when the order has no target unit.
        currentCommand.SetCommand(command, CommandAuthority.Unit, (Unit.UnitAlignment)(command.targetUnit == null ? -1 : (int)command.targetUnit.GetUnitAlignment(unit.state.player)));
        return true;
    }

    internal Vector3 GetCommandTargetPosition()
    {
        if (currentCommand == null || !currentCommand.IsValid())
            return Vector3.zero;

        return currentCommand.TargetPoint;
    }

    /// <summary>
    /// Drops both command layers and resets the weapon.
    /// </summary>
    internal void ResetCommand()
    {
        currentCommand.ResetCommand();

        serverWeapon.Reset();
    }

    /// <summary>
    /// Like ResetCommand, but the weapon is reset into its reload state instead.
    /// </summary>
    internal void ResetCommandAndReload()
    {
        currentCommand.ResetCommand();

        serverWeapon.ResetToReload();
    }

    /// <summary>
    /// Uses the best projectile for the target's prototype type unless an index is given. An index
    /// of -1 after that choice means nothing usable, so the result is false. The projectile must
    /// accept the unit type. With checkVisibility the target must also be visible; computer players
    /// also accept a target they can hear.
    /// </summary>
    internal bool CanAffectTarget(ServerUnit targetUnit, bool checkVisibility = true, int projectileIdx = -1)
    {

        if (projectileIdx == -1)
            projectileIdx = serverWeapon.GetBestProjectileIdx(targetUnit.prototype.type);

        if (projectileIdx == -1)
            return false;

        ProjectilePrototype projectile = weaponInfo.projectiles[projectileIdx];

        return projectile.ValidateTargetType(targetUnit.GetUnitType()) &&
            (!checkVisibility || targetUnit.IsVisible(unit.state.player) || MonoBehaviourSingleton<GameLogic>.instance.IsComputer(unit.state.player) && targetUnit.IsHeard(unit.state.player));
    }

    /// <summary>
    /// Filters for self-chosen targets. Supply depots are taken only by AmmoSelfSupply gunners.
    /// With exclusiveTargeting, a target another gunner of the same unit already holds is skipped.
    /// Non-computer players never auto-target mines.
    /// </summary>
    bool CanPrivatelyEngageTarget(ServerUnit targetUnit)
    {
        if (targetUnit.IsSupplyDepot() && weaponInfo.gunnerType != GunnerType.AmmoSelfSupply)
        {
            return false;
        }

        if (gunnerInfo.exclusiveTargeting)
        {
            // Linear scan over the unit's gunners, skipping this one.
            foreach (Gunner gunner in unit.gunners)
            {
                if (gunner == this)
                    continue;
                if (gunner.CurrentCommand.TargetUnit == targetUnit)
                    return false;
            }
        }

        if (MonoBehaviourSingleton<GameLogic>.instance.IsComputer(unit.state.player))
            return true;

        return targetUnit.GetUnitType() != UnitType.Mine;
    }

    /// <summary>
    /// Maps the ref order's special-attack flags to an ammo override and a projectile index, then
    /// requires both the target conditions and CanAffectTarget to pass. A Reinforce override
    /// without a matching projectile fails at once. Other overrides whose lookup returns -1 fall
    /// back to the best-projectile choice inside CanAffectTarget.
    /// </summary>
    internal bool CanHandleTarget(ServerUnit targetUnit, UnitCommand refCommand, bool checkFaction, bool explicite)
    {
        // Some additional logic for the refCommand

        int projectileIdx = -1;
        // Flags are checked in a fixed order, so APCR wins over ImprovedHE, which wins over
        // ImprovedFirePower2, which wins over Reinforce.
        AmmoType ammoOverride = AmmoType.None;

        if (refCommand != null)
        {
            if (Utils.HasFlag(refCommand.flags, CommandFlags.APCRAttack))
                ammoOverride = AmmoType.APCR;
            else if (Utils.HasFlag(refCommand.flags, CommandFlags.ImprovedHEAttack))
                ammoOverride = AmmoType.ImprovedHE;
            else if (Utils.HasFlag(refCommand.flags, CommandFlags.ImprovedFirePower2Attack))
                ammoOverride = AmmoType.ImprovedFirePower2;
            else if (Utils.HasFlag(refCommand.flags, CommandFlags.Reinforce) && refCommand.commandType != UnitCommandType.ExecuteRepair)
                ammoOverride = AmmoType.Reinforce;
        }

        if (ammoOverride == AmmoType.Reinforce)
        {
            projectileIdx = serverWeapon.GetProjectileIdx(ProjectileType.Reinforce, ammoOverride);
            if (projectileIdx == -1)
                return false;
        }
        else if (ammoOverride != AmmoType.None)
        {
            // The HE and FirePower2 overrides look for explosive projectiles, and APCR looks for
            // piercing ones.
            ProjectileType type = (ammoOverride == AmmoType.ImprovedHE || ammoOverride == AmmoType.ImprovedFirePower2) ? ProjectileType.Explosive : ProjectileType.Piercing;
            projectileIdx = serverWeapon.GetProjectileIdx(type, ammoOverride);
        }

        // Check CC conditions

        return CheckTargetConditions(targetUnit, checkFaction, explicite, refCommand) && CanAffectTarget(targetUnit, true, projectileIdx);
    }

    //Check weapon can handle this command
    internal bool IsSuitableForCommandType(UnitCommandType commandType)
    {
        // Maps each special command type to the weapon or gunner type that carries it out, and the
        // first matching check decides. Types matched by none of them fall through. A human
        // player's gunner without autocastByPlayer then gets false, plain attacks need an
        // attacking weapon type, and anything else is accepted.
        if (commandType == UnitCommandType.AttackUnitWithGrenade || commandType == UnitCommandType.AttackGroundWithGrenade)
            return weaponInfo.weaponType == WeaponType.Grenade;

        if (commandType == UnitCommandType.AttackUnitWithSatchelCharge || commandType == UnitCommandType.AttackGroundWithSatchelCharge)
            return weaponInfo.weaponType == WeaponType.SatchelCharge;

        if (commandType == UnitCommandType.DeployFighter || commandType == UnitCommandType.DeployBomber || commandType == UnitCommandType.DeployTorpedoBomber)
            return weaponInfo.weaponType == WeaponType.Normal;

        if (commandType == UnitCommandType.AttackUnitWithPanzersfaust || commandType == UnitCommandType.AttackGroundWithPanzerfaust)
            return weaponInfo.weaponType == WeaponType.Panzerfaust;

        if (commandType == UnitCommandType.AttackUnitWithGrenadeAT || commandType == UnitCommandType.AttackGroundWithGrenadeAT)
            return weaponInfo.weaponType == WeaponType.GrenadeAT;

        if (commandType == UnitCommandType.Heal)
            return weaponInfo.gunnerType == GunnerType.Medkit;

        if (commandType == UnitCommandType.ExecuteMedicineHeal)
            return weaponInfo.gunnerType == GunnerType.MedicineKit;

        if (commandType == UnitCommandType.Repair || commandType == UnitCommandType.DeployBridge)
            return weaponInfo.gunnerType == GunnerType.RepairManager || weaponInfo.gunnerType == GunnerType.ReinforceManager;

        if (commandType == UnitCommandType.Demolish)
            return weaponInfo.gunnerType == GunnerType.Demolisher;

        if (commandType == UnitCommandType.ExecuteRepair)
            return weaponInfo.gunnerType == GunnerType.Repairkit;

        if (commandType == UnitCommandType.AmmoResupply)
            return weaponInfo.gunnerType == GunnerType.AmmoSupplyManager;

        if (commandType == UnitCommandType.AmmoSelfSupply)
            return weaponInfo.gunnerType == GunnerType.AmmoSelfSupply;

        if (commandType == UnitCommandType.ExecuteAmmoResupply)
            return weaponInfo.gunnerType == GunnerType.AmmoSupplykit;

        if (commandType == UnitCommandType.FuelResupply)
            return weaponInfo.gunnerType == GunnerType.FuelSupplyManager;

        if (commandType == UnitCommandType.TransferSupply)
            return weaponInfo.gunnerType == GunnerType.SupplyTransfer;

        if (commandType == UnitCommandType.ExecuteFuelResupply)
            return weaponInfo.gunnerType == GunnerType.FuelSupplykit;

        if (commandType == UnitCommandType.LayMine)
            return weaponInfo.gunnerType == GunnerType.MineKit;

        if (commandType == UnitCommandType.DigIn)
            return weaponInfo.gunnerType == GunnerType.Shovel;

        if (commandType == UnitCommandType.DeployHeavyGun)
            return weaponInfo.gunnerType == GunnerType.HeavyGun;

        if (commandType == UnitCommandType.LayTNT)
            return weaponInfo.gunnerType == GunnerType.TNTKit;

        if (commandType == UnitCommandType.DisarmMine)
            return weaponInfo.gunnerType == GunnerType.MineDetector && unit.prototype.subtype == Subtype.Rifle;

        if (commandType == UnitCommandType.AttackGroundWithSmokeGrenade)
            return weaponInfo.weaponType == WeaponType.Smoke;

        if (commandType == UnitCommandType.AttackUnitWithBanzaiCharge || commandType == UnitCommandType.AttackMoveWithBanzaiCharge)
            return weaponInfo.gunnerType == GunnerType.BanzaiCharge;

        if (commandType == UnitCommandType.MedicineHeal)
            return weaponInfo.gunnerType == GunnerType.MedicineHealManager;

        if (commandType == UnitCommandType.ExecuteMedicineHeal)
            return weaponInfo.gunnerType == GunnerType.MedicineKit;

        // Torpedo commands need any projectile with Torpedo ammo, wherever it sits in the
        // projectile list.
        if (commandType == UnitCommandType.AimTorpedoes || commandType == UnitCommandType.LaunchTorpedoes)
        {
            for (int i = 0; i < weaponInfo.projectiles.Length; ++i)
                if (weaponInfo.projectiles[i].ammo == AmmoType.Torpedo)
                    return true;

            return false;
        }

        if (commandType == UnitCommandType.AimFlak || commandType == UnitCommandType.StartFlakBarrage)
            return weaponInfo.weaponType == WeaponType.ManualFlak;

        if (commandType == UnitCommandType.AttackMoveWithBanzaiCharge)
            return weaponInfo.gunnerType == GunnerType.BanzaiCharge;

        // Human Override AutoCast
        if (MonoBehaviourSingleton<GameLogic>.instance.IsHuman(unit.state.player) && !weaponInfo.autocastByPlayer)
            return false;

        // Final Check for Attackable type  
        if (commandType == UnitCommandType.AttackUnit || commandType == UnitCommandType.AttackGround)
            return weaponInfo.IsAttackingType();

        return true;
    }

    internal bool CanAttackGround()
    {
        // True when the weapon has any projectile suited for area attacks.
        return serverWeapon.GetBestAreaProjectileIdx() != -1;
    }

    /// <summary>
    /// Manual flak only targets while a unit-authority parent order is held. UpdateTargets clears
    /// its command whenever this returns true.
    /// </summary>
    internal bool IsTargetingRestricted()
    {
        if (weaponInfo.weaponType == WeaponType.ManualFlak)
        {
            return !currentCommand.IsValidPrimary() || currentCommand.authority != CommandAuthority.Unit;
        }

        return false;
    }

    internal float GetMaxRange()
    {
        return GetMaxRange(currentCommand.TargetUnit);
    }

    /// <summary>
    /// Non-airborne targets and calls with no target use maxRange, raised for non-special gunners
    /// when the handheld weapon training skill is available. With maxRange 300 and a 10 percent
    /// increase this returns 300 × 1.1 = 330. Airborne aircraft use maxAerialRange with no bonus.
    /// </summary>
    internal float GetMaxRange(ServerUnit target)
    {
        if (target == null || !target.IsAirborneAircraft())
        {
            // Skill affects
            if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.HandheldWeaponTraining, unit.prototype.subtype) && !IsSpecialGunner())
            {
                return weaponInfo.maxRange * (1 + 0.01f * DamageSystemPrototype.instance.maxRangeIncreaseOfWeaponTraining);
            }

            return weaponInfo.maxRange;
        }

        return weaponInfo.maxAerialRange;
    }

    internal float GetMinRange()
    {
        return weaponInfo.minRange;
    }

    /// <summary>
    /// Non-human manager-type gunners search their unit's whole sight range, so AI support units
    /// reach farther than the weapon's targeting range.
    /// </summary>
    internal float GetTargetingRange()
    {
        if (!MonoBehaviourSingleton<GameLogic>.instance.IsHuman(unit.state.player))
        {
            if (weaponInfo.gunnerType == GunnerType.AmmoSupplyManager || weaponInfo.gunnerType == GunnerType.RepairManager || weaponInfo.gunnerType == GunnerType.FuelSupplyManager
                || weaponInfo.gunnerType == GunnerType.MedicineHealManager || weaponInfo.gunnerType == GunnerType.ReinforceManager)
            {
                return unit.prototype.sight;
            }
        }

        return weaponInfo.targetingRange;
    }

    /// <summary>
    /// Scales the base DPS by preference. The value is halved when the best projectile is not the
    /// first one, and halved again when the target is not a primary type for that projectile. For
    /// example, a base of 40 DPS from projectile 1 against a secondary type gives 40 × 0.5 × 0.5 =
    /// 10. Non-attacking weapons score 0.
    /// </summary>
    internal float GetPriorityDPS(ServerUnit targetUnit, bool calcWithArmor = true)
    {
        if (!weaponInfo.IsAttackingType())
            return 0;

        int projectileIdx = serverWeapon.GetBestProjectileIdx(targetUnit.GetUnitType());

        // If we have no way of attacking the target, it means we're not actually interested

        if (projectileIdx == -1)
            return 0;

        ProjectilePrototype projectile = weaponInfo.projectiles[projectileIdx];
        float priorityFactor = projectileIdx > 0 ? 0.5f : 1f;

        if (!projectile.ValidatePrimaryTargetType(targetUnit.GetUnitType()))
        {
            priorityFactor *= 0.5f;
        }

        float baseDPS = GetBaseDPS(projectile, targetUnit, calcWithArmor);

        return priorityFactor * baseDPS;
    }

    /// <summary>
    /// Same projectile choice as GetPriorityDPS but without the preference factors, so group
    /// evaluation sees raw damage output.
    /// </summary>
    internal float GetAIGroupDPS(ServerUnit targetUnit, bool calcWithArmor = true)
    {
        if (!weaponInfo.IsAttackingType())
            return 0;

        int projectileIdx = serverWeapon.GetBestProjectileIdx(targetUnit.GetUnitType());

        // If we have no way of attacking the target, it means we're not actually interested

        if (projectileIdx == -1)
            return 0;

        ProjectilePrototype projectile = weaponInfo.projectiles[projectileIdx];

        return GetBaseDPS(projectile, targetUnit, calcWithArmor);
    }

    /// <summary>
    /// Scales projectile damage by the damage system multiplier for projectile type, shooter
    /// subtype and target type. When calcWithArmor is set it subtracts the armour facing the
    /// shooter, floored at 0, and then divides by the firing cycle time. It returns 0 as soon as
    /// the scaled damage is 0.
    /// </summary>
    internal float GetBaseDPS(ProjectilePrototype projectilePrototye, ServerUnit targetUnit, bool calcWithArmor = true)
    {
        float dps;
        float damage = projectilePrototye.damage;
        damage *= DamageSystemPrototype.instance.GetDamageMultiplier(projectilePrototye.projectileType, unit.prototype.subtype, targetUnit.GetUnitType());
        if (damage == 0) return 0;

        if (calcWithArmor)
        {
            // Armour is read from the top by default. Regular gunners read it from the side facing
            // the shooter, or from the front when there is no line of sight.
            var attackerDirection = DamageSystem.AttackerDirection.Top;

            // gunner Regular
            if (weaponInfo.gunnerType == GunnerType.Regular)
            {
                if (!IsShootableUnit(targetUnit))
                    attackerDirection = DamageSystem.AttackerDirection.Front;
                else
                    attackerDirection = targetUnit.damageSystem.GetAttackerDirection(unit.ServerPosition);
            }

            damage = Mathf.Max(0, damage - targetUnit.damageSystem.GetArmor(attackerDirection, projectilePrototye.ammo));
        }

        // Magazine weapons spread their damage over a full cycle. For example, damage 30 with 4
        // shots, ReloadTime 6, ReshotTime 1 and preShotTime 0.5 gives 120 / (6 + 3 + 2) ≈ 10.9.
        if (weaponInfo.reloadAfterShotNumber > 0)
        {
            float shotDamage = damage * weaponInfo.reloadAfterShotNumber;
            float maxShotTime = ReloadTime + (weaponInfo.reloadAfterShotNumber - 1) * ReshotTime + weaponInfo.reloadAfterShotNumber * weaponInfo.preShotTime;
            dps = shotDamage / maxShotTime;
        }
        else
        {
            // Single-shot cycle: damage divided by ReshotTime plus preShotTime.
            dps = damage / (ReshotTime + weaponInfo.preShotTime);
        }

        return dps;
    }

    /// <summary>
    /// Per-weapon slot in the unit's shared state, indexed by weaponId. It is usable only after
    /// ServerStart has created serverWeapon.
    /// </summary>
    internal UnitState.GunnerState state
    {
        get { return unit.state.gunners[serverWeapon.weaponId]; }
    }

    internal Angle GetTurretDir()
    {
        return serverWeapon.turretDir;
    }

    internal Angle GetWeaponElevation()
    {
        return serverWeapon.elevation;
    }

    /// <summary>
    /// A primary gunner that follows another gunner's turret reports that gunner's speed. Otherwise
    /// turretSpeed drops to 80 percent with an incomplete crew and is halved while initialState is
    /// set; for example, 40 becomes 40 × 0.8 × 0.5 = 16 with both.
    /// </summary>
    internal float GetMaxTurretSpeed()
    {
        // If this gunner is controlled by another gunner, let it handle it

        if (unit.primaryGunner == this && gunnerInfo.parentGunner >= 0)
        {
            Gunner parentGunner = unit.GetGunner(gunnerInfo.parentGunner);
            if (parentGunner != null && parentGunner != this)
                return parentGunner.GetMaxTurretSpeed();
        }

        float turretSpeed = gunnerInfo.turretSpeed;

        if (!unit.completelyCrewed)
            turretSpeed *= 0.8f;

        if (initialState)
            turretSpeed *= 0.5f;

        return turretSpeed;
    }

    /// <summary>
    /// A gunner without a positive turret speed is treated as fixed and must turn the whole unit to
    /// aim.
    /// </summary>
    internal bool HasTurret()
    {
        return GetMaxTurretSpeed() > 0;
    }

    internal Vector3 GetAimPivot()
    {
        // Aims from the turret pivot when one was kept at setup, otherwise from the unit position.
        return pivot == null ? unit.ServerPosition : pivot.position;
    }

    internal bool GetTurretLimits(ref float left, ref float right)
    {
        return GetTurretLimits(gunnerInfo, unit.crewManager, ref left, ref right);
    }

    /// <summary>
    /// Writes left and right limits in degrees relative to the unit's yaw and returns whether any
    /// limits apply. A crew that limits rotation forces plus or minus externalRotationLimit.
    /// Otherwise non-zero prototype limits are added to baseRotation and normalised through Angle,
    /// so left can end up greater than right, which callers treat as a wrapped arc. Both zero means
    /// unlimited.
    /// </summary>
    internal static bool GetTurretLimits(GunnerProperties gunnerInfo, CrewManager crewManager, ref float left, ref float right)
    {
        if (crewManager != null && crewManager.LimitsTurretRotation())
        {
            left = -externalRotationLimit;
            right = externalRotationLimit;
        }
        else if (gunnerInfo.rotationLimitLeft != 0 || gunnerInfo.rotationLimitRight != 0)
        {
            left = Kite.Angle.FromDegrees(gunnerInfo.baseRotation + gunnerInfo.rotationLimitLeft).degrees;
            right = Kite.Angle.FromDegrees(gunnerInfo.baseRotation + gunnerInfo.rotationLimitRight).degrees;
        }
        else
        {
            return false;
        }

        return true;
    }

    internal bool GetTurretExclusion(ref float left, ref float right)
    {
        return GetTurretExclusion(gunnerInfo, ref left, ref right);
    }

    /// <summary>
    /// Blocked sector inside the arc, built the same way from the exclusion limits. It returns
    /// false when both exclusion limits are zero.
    /// </summary>
    internal static bool GetTurretExclusion(GunnerProperties gunnerInfo, ref float left, ref float right)
    {
        if (gunnerInfo.rotationExclusionLeft != 0 || gunnerInfo.rotationExclusionRight != 0)
        {
            left = Kite.Angle.FromDegrees(gunnerInfo.baseRotation + gunnerInfo.rotationExclusionLeft).degrees;
            right = Kite.Angle.FromDegrees(gunnerInfo.baseRotation + gunnerInfo.rotationExclusionRight).degrees;
        }
        else
            return false;

        return true;
    }

    /// <summary>
    /// Requires a turret, then measures the target's direction from the aim pivot relative to the
    /// unit's yaw. When left is less than right the arc is the span between them. Otherwise it
    /// wraps: with left 150 and right -150, directions of 170 or -170 pass and 0 fails. Unlimited
    /// turrets accept any direction.
    /// </summary>
    internal bool CanTurretHandleTarget(Vec2 targePoint)
    {
        if (!HasTurret())
            return false;

        float left = 0;
        float right = 0;

        if (GetTurretLimits(ref left, ref right))
        {
            Angle dir = Angle.FromDir(targePoint - (Vec2)GetAimPivot()) - unit.ServerYaw;

            if (left < right)
                return (dir.degrees >= left) && (dir.degrees <= right);
            else
                return (dir.degrees >= left) || (dir.degrees <= right);
        }

        return true;
    }

    /// <summary>
    /// A turret that can reach the point is enough. Otherwise the body must turn, which only the
    /// primary gunner or an infantry unit can ask for. A driver must exist and either be the one
    /// this gunner controls or not be busy with another gunner.
    /// </summary>
    internal bool CanTurnTo(Vec2 target)
    {
        if (GetMaxTurretSpeed() > 0 && CanTurretHandleTarget(target))
            return true;

        if (unit.primaryGunner != this && unit.GetUnitType() != UnitType.Infantry)
            return false;

        DriverBase currentDriver = unit.currentDriver;

        if (currentDriver == null)
            return false;

        return currentDriver == GetAuthorizedControl(true) || !currentDriver.IsBusyWithOther(this);
    }

    /// <summary>
    /// Gunners without an operativeHeight can always elevate. For the others, only the primary
    /// gunner, or a gunner whose master is the primary, may change altitude. A unit-ordered target
    /// in targeting range allows it; otherwise the driver must report SecondaryFree.
    /// </summary>
    internal bool CanElevate()
    {
        if (gunnerInfo.operativeHeight <= 0f)
            return true;

        if (unit.primaryGunner != this && unit.primaryGunner.serverWeapon.weaponId != gunnerInfo.masterGunner)
            return false;

        if (currentCommand != null && currentCommand.TargetUnit != null && currentCommand.authority == CommandAuthority.Unit && IsInTargetingRange(currentCommand.TargetUnit))
            return true;

        DriverBase motor = unit.currentDriver;

        return motor != null && motor.CheckMovementFlags(MovementFlags.SecondaryFree);
    }

    /// <summary>
    /// Types that act on own or allied units. UpdatePrivateTarget scans the friendly proximity list
    /// instead of the enemy one for them.
    /// </summary>
    internal bool IsFriendlyGunner()
    {
        switch (weaponInfo.gunnerType)
        {
            case GunnerType.RepairManager:
            case GunnerType.AmmoSupplyManager:
            case GunnerType.FuelSupplyManager:
            case GunnerType.AmmoSelfSupply:
            case GunnerType.MedicineHealManager:
            case GunnerType.ReinforceManager:
            case GunnerType.MedicineKit:
            case GunnerType.Medkit:
            case GunnerType.Repairkit:
            case GunnerType.AmmoSupplykit:
            case GunnerType.FuelSupplykit:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Uses the larger of maxRange and targetingRange, or maxAerialRange when some projectile
    /// accepts aircraft and that value is larger. The result is scaled by the training percentage
    /// whether or not the skill is available, padded by rangeTolerance, and squared. For example, a
    /// range of 200 with 10 percent gives (220 + 10)² = 52900.
    /// </summary>
    internal float GetMaxOperationRangeSqr()
    {
        float range = Mathf.Max(weaponInfo.maxRange, weaponInfo.targetingRange);
        foreach (var p in weaponInfo.projectiles)
        {
            if (p.ValidateTargetType(UnitType.Aircraft))
            {
                range = Mathf.Max(weaponInfo.maxAerialRange, range);
                break;
            }
        }
        return Utils.Sqr((range) * (1f + 0.01f * DamageSystemPrototype.instance.maxRangeIncreaseOfWeaponTraining) + rangeTolerance);
    }

    bool IsOmniTargetingGunner()
    {
        // AmmoSelfSupply gunners may target units that report themselves as untargetable, such as
        // the supply providers they draw from.
        return weaponInfo.gunnerType == GunnerType.AmmoSelfSupply;
    }

    /// <summary>
    /// Shared gate for targets. Dead, smoke-affected and in-aircraft units fail, and untargetable
    /// units fail unless checkTargetable is false or the gunner is AmmoSelfSupply. With
    /// checkFaction, the gunner type decides by alignment and need. Without it, alignment is mostly
    /// ignored and default combat types are compared against refAlignment. explicite relaxes need
    /// thresholds for ordered actions, such as any missing ammo instead of falling below
    /// lowAmmoIndicator.
    /// </summary>
    bool CheckTargetConditions(ServerUnit target, bool checkFaction, bool explicite, UnitCommand refCommand, Unit.UnitAlignment refAlignment = Unit.UnitAlignment.None, bool checkTargetable = true)
    {
        if (target == null || target.isDead || target.state.smokeAffectionTimer > 0)
            return false;

        // Common final rule for grinding unit and special supply action

        if (checkTargetable && !target.IsTargetable() && !IsOmniTargetingGunner())
            return false;

        if (target.IsInAircraft())
            return false;

        // Special Banzai grinder rule

        if (weaponInfo.gunnerType == GunnerType.BanzaiCharge && refCommand != null && refCommand.targetUnit != null && refCommand.targetUnit.prototype.type != UnitType.Infantry)
            return false;

        // Alignment of the target as seen by this gunner's player.
        Unit.UnitAlignment alignment = target.GetUnitAlignment(unit.state.player);

        if (checkFaction)
        {
            switch (weaponInfo.gunnerType)
            {
                case GunnerType.Medkit:
                    // An automatic heal skips targets that are in fire; an explicit order does
                    // not.
                    return (alignment == Unit.UnitAlignment.Own || alignment == Unit.UnitAlignment.Allied) && 
                           target.state.isSuffering && (explicite || !target.IsInFire);
                case GunnerType.MedicineKit:
                    return (alignment == Unit.UnitAlignment.Own || alignment == Unit.UnitAlignment.Allied) && target.NeedsMedicineHealing();
                case GunnerType.Repairkit:
                    {
                        // A ref order that is a reinforce command accepts any friendly target,
                        // without checking its repair need.
                        bool forReinforce = refCommand != null && refCommand.IsReinforceCommand();

                        if (target.repairerUnit != null && target.reinforcerUnit != unit)
                            return false;

                        return (alignment == Unit.UnitAlignment.Own || alignment == Unit.UnitAlignment.Allied) && ((forReinforce) || (!forReinforce && target.NeedRepair(unit.state.player)));
                    }
                case GunnerType.RepairManager:
                    // Enemies are accepted only under explicit orders, while repairable bridges
                    // pass regardless of alignment. Every case still needs repair.
                    return (alignment == Unit.UnitAlignment.Own || alignment == Unit.UnitAlignment.Allied ||
                        (alignment == Unit.UnitAlignment.Enemy && explicite) || target.IsRepairableBridge()) && target.NeedRepair(unit.state.player);
                case GunnerType.MedicineHealManager:
                    return target.NeedsMedicineHealing() && (alignment == Unit.UnitAlignment.Own || alignment == Unit.UnitAlignment.Allied || (alignment == Unit.UnitAlignment.Enemy && explicite));
                case GunnerType.ReinforceManager:
                    return (alignment == Unit.UnitAlignment.Own || alignment == Unit.UnitAlignment.Allied || (alignment == Unit.UnitAlignment.Enemy && explicite)) && target.CanBeReinforced();
                case GunnerType.AmmoSupplykit:
                    {
                        if (target.ammoLoaderUnit != null && target.ammoLoaderUnit != unit)
                            return false;

                        if (target.GetUnitAlignment(unit.state.player) != Unit.UnitAlignment.Own && target.GetUnitAlignment(unit.state.player) != Unit.UnitAlignment.Allied)
                            return false;

                        // Explicit orders refill any shortfall, while automatic supply waits until
                        // the target is below the low-ammo indicator.
                        return explicite ? target.GetRequiredAmmoSupply() > 0 : target.IsOutOfAmmo(GameParams.UnitParams.lowAmmoIndicator);
                    }
                case GunnerType.AmmoSelfSupply:
                    {
                        if (!target.HasGunner(GunnerType.AmmoSupplyManager))
                            return false;

                        if (target.GetUnitAlignment(unit.state.player) != Unit.UnitAlignment.Own && target.GetUnitAlignment(unit.state.player) != Unit.UnitAlignment.Allied)
                            return false;

                        // The need is measured on this unit, not on the target, because the target
                        // is the supplier. This gunner's requiresAdditionalAction state also
                        // counts when not explicit.
                        return explicite ? unit.GetRequiredAmmoSupply() > 0 : unit.IsOutOfAmmo(GameParams.UnitParams.lowAmmoIndicator) || state.requiresAdditionalAction;
                    }
                case GunnerType.AmmoSupplyManager:
                    {
                        if (target.GetUnitAlignment(unit.state.player) != Unit.UnitAlignment.Own && target.GetUnitAlignment(unit.state.player) != Unit.UnitAlignment.Allied)
                            return false;

                        // Explicit manager supply respects the restricted-resupply cap through
                        // GetRequiredAmmoSupplyForTarget.
                        return explicite ? GetRequiredAmmoSupplyForTarget(target) > 0 : target.IsOutOfAmmo(GameParams.UnitParams.lowAmmoIndicator);
                    }
                case GunnerType.FuelSupplykit:
                    {
                        if (target.fuelLoaderUnit != null && target.fuelLoaderUnit != unit)
                            return false;

                        if (target.GetUnitAlignment(unit.state.player) != Unit.UnitAlignment.Own && target.GetUnitAlignment(unit.state.player) != Unit.UnitAlignment.Allied)
                            return false;

                        return explicite ? target.GetRequiredFuelSupply() > 0 : target.IsOutOfFuel(GameParams.UnitParams.lowFuelIndicator);
                    }
                case GunnerType.FuelSupplyManager:
                    {
                        if (target.GetUnitAlignment(unit.state.player) != Unit.UnitAlignment.Own && target.GetUnitAlignment(unit.state.player) != Unit.UnitAlignment.Allied)
                            return false;

                        return explicite ? GetRequiredFuelSupplyForTarget(target) > 0 : target.IsOutOfFuel(GameParams.UnitParams.lowFuelIndicator);
                    }
                case GunnerType.MineDetector:
                    {
                        // Only rifle units sweep mines, and only non-friendly ones.
                        if (unit.prototype.subtype != Subtype.Rifle)
                            return false;

                        if (alignment == Unit.UnitAlignment.Own || alignment == Unit.UnitAlignment.Allied)
                            return false;

                        return target.prototype.type == UnitType.Mine;
                    }
                default:
                    // Combat gunners need a non-neutral enemy.
                    return !target.IsNeutral() && target.GetUnitAlignment(unit.state.player) == Unit.UnitAlignment.Enemy;
            }
        }
        else
        {
            switch (weaponInfo.gunnerType)
            {
                case GunnerType.Medkit:
                    // Without the faction check, medkits still skip targets in fire unless the
                    // order is explicit.
                    return target.state.isSuffering && (explicite || !target.IsInFire);
                case GunnerType.MedicineHealManager:
                case GunnerType.MedicineKit:
                    return target.NeedsMedicineHealing();
                case GunnerType.RepairManager:
                case GunnerType.ReinforceManager:
                case GunnerType.Repairkit:
                    {
                        // The ref order alone decides between the reinforce test and the repair
                        // test for all three repair-type gunners.
                        bool forReinforce = refCommand != null && refCommand.IsReinforceCommand();
                        if (forReinforce)
                            return target.CanBeReinforced();
                        else
                            return target.NeedRepair(unit.state.player);
                    }
                case GunnerType.Demolisher:
                    return target.IsDemolishableObstacle();
                case GunnerType.AmmoSupplykit:
                    {
                        if (explicite)
                        {
                            return target.GetRequiredAmmoSupply() > 0 || Utils.HasFlag(target.GetSupplyTransferNeed(), ServerUnit.SupplyNeed.Ammo);
                        }
                        else
                        {
                            return target.IsOutOfAmmo(GameParams.UnitParams.lowAmmoIndicator);
                        }
                    }
                case GunnerType.AmmoSelfSupply:
                    {
                        if (!target.HasGunner(GunnerType.AmmoSupplyManager))
                            return false;

                        return explicite ? unit.GetRequiredAmmoSupply() > 0 : unit.IsOutOfAmmo(GameParams.UnitParams.lowAmmoIndicator) || state.requiresAdditionalAction;
                    }
                case GunnerType.AmmoSupplyManager:
                    return GetRequiredAmmoSupplyForTarget(target) > 0;
                case GunnerType.FuelSupplykit:
                    {
                        if (explicite)
                        {
                            return GetRequiredFuelSupplyForTarget(target) > 0 || Utils.HasFlag(target.GetSupplyTransferNeed(), ServerUnit.SupplyNeed.Fuel);
                        }
                        else
                        {
                            return target.IsOutOfFuel(GameParams.UnitParams.lowFuelIndicator);
                        }
                    }
                case GunnerType.FuelSupplyManager:
                    return GetRequiredFuelSupplyForTarget(target) > 0;
                case GunnerType.SupplyTransfer:
                    return target.GetSupplyTransferNeed() != ServerUnit.SupplyNeed.None;
                default:
                    // Combat gunners accept any non-neutral target whose alignment passes
                    // CheckAlignmentSeverity against the order's reference alignment.
                    return !target.IsNeutral() && CheckAlignmentSeverity(target.GetUnitAlignment(unit.state.player), refAlignment);
            }
        }
    }


    /// <summary>
    /// Under a restricted fuel resupply order, a target already at or above fuelRefillRatio needs
    /// nothing. Otherwise it needs its full fuel requirement.
    /// </summary>
    private float GetRequiredFuelSupplyForTarget(ServerUnit target)
    {
        if (unit.currentCommand != null && unit.currentCommand.commandType == UnitCommandType.FuelResupply && unit.currentCommand.isRestrictedResupplyCommand)
        {
            return target.state.resources.fuel >= MultiplayerPrototype.instance.skirmishSupport.fuelRefillRatio ? 0f : target.GetRequiredFuelSupply();
        }

        return target.GetRequiredFuelSupply();
    }

    /// <summary>
    /// Under a restricted ammo resupply order, the need is the sum over the target's gunners of
    /// their requirement capped at ammoRefillRatio. Otherwise it is the full requirement.
    /// </summary>
    private float GetRequiredAmmoSupplyForTarget(ServerUnit target)
    {
        if (unit.currentCommand != null && unit.currentCommand.commandType == UnitCommandType.AmmoResupply && unit.currentCommand.isRestrictedResupplyCommand)
        {
            int requiredAmmo = 0;
            for (int i = 0; i < target.gunners.Length; i++)
            {
                requiredAmmo += target.GetRequiredAmmoSupplyCapped(i, MultiplayerPrototype.instance.skirmishSupport.ammoRefillRatio);
            }

            return requiredAmmo;
        }

        return target.GetRequiredAmmoSupply();
    }

    /// <summary>
    /// Relies on the numeric order of UnitAlignment values. None on either side passes. A check
    /// value below the reference fails. When the check is Allied or Own, a reference below it also
    /// fails, so those two pass only on an exact match; other values at or above the reference
    /// pass.
    /// </summary>
    bool CheckAlignmentSeverity(Unit.UnitAlignment check, Unit.UnitAlignment reference)
    {
        if (check == Unit.UnitAlignment.None || reference == Unit.UnitAlignment.None)
            return true;

        // No point in attacking same faction as usual

        if (check < reference)
            return false;

        // Clones can't be borrowed by others

        if (check == Unit.UnitAlignment.Allied || check == Unit.UnitAlignment.Own)
        {
            if (reference < check)
                return false;
        }

        return true;
    }

    /// <summary>
    /// The parent target is tested without the targetable check, and it must still have an active,
    /// living crew member, because the gunner's direct targets come from that crew.
    /// </summary>
    bool CheckParentTargetConditions(ServerUnit target, bool checkFaction, UnitCommand refCommand, bool explicite, Unit.UnitAlignment refAlignment)
    {
        if (!CheckTargetConditions(target, checkFaction, explicite, refCommand, refAlignment, false))
            return false;

        // Check if there is any crewmember left to do the job

        for (int i = 0, ic = target.crewManager.units.Count; i < ic; ++i)
        {
            // Returns as soon as one active, living crew member is found.
            if (target.crewManager.units[i].isActive &&
                target.crewManager.units[i].IsAlive())
                return true;
        }

        return false;
    }

    /// <summary>
    /// Manager-type gunners in the same non-attack group as the target act only inside the group's
    /// defense radius around its base. Special, short-range and airborne shooters then use the
    /// weapon's targeting range. For the rest, computer-owned ownerless units with driver control
    /// accept any target. Otherwise the target must be in weapon range, and also either reachable
    /// through driver control or in line of sight.
    /// </summary>
    public bool IsInTargetingRange(ServerUnit u)
    {
        if (unit.unitGroup != null && unit.unitGroup == u.unitGroup && unit.unitGroup.type != UnitGroup.UnitGroupType.Attack)
        {
            if (weaponInfo.gunnerType == GunnerType.AmmoSupplyManager || weaponInfo.gunnerType == GunnerType.FuelSupplyManager ||
                weaponInfo.gunnerType == GunnerType.RepairManager || weaponInfo.gunnerType == GunnerType.AmmoSupplyManager ||
                weaponInfo.gunnerType == GunnerType.MedicineHealManager || weaponInfo.gunnerType == GunnerType.ReinforceManager)
            {
                //Limit repairer range in certain area if it's a defensive unit

                if (((Vec2)u.ServerPosition - unit.unitGroup.basePosition).sqrMagnitude < Utils.Sqr(unit.unitGroup.defenseRadius))
                {
                    return true;
                }

                return false;
            }
        }

        // Weapons that are not built for long-distance combat always use targeting ranges

        if (UseTargetingRange() || unit.IsAirborneAircraft())
        {
            // Checked against the target's current position only.
            return serverWeapon.IsInTargetingRange(u.ServerPosition);
        }
        else
        {
            if (MonoBehaviourSingleton<GameLogic>.instance.IsComputer(unit.state.player) && !unit.HasOwner() && GetAuthorizedControl(true) != null)
            {
                // The driver can close the distance, so range is not checked here.
                return true;
            }

            if (serverWeapon.IsInRange(u))
            {
                // Indirect-fire weapons count as having line of sight for this check.
                return GetAuthorizedControl(true) != null || IsShootableUnit(u, true);
            }
        }

        return false;
    }

    bool IsInTargetingRangeFrom(Vector3 aimPos, ServerUnit u)
    {
        return IsInTargetingRangeFrom(aimPos, u.ServerPosition, u);
    }

    /// <summary>
    /// Same rule as IsInTargetingRange's range part, but measured from a given aim position and
    /// target position, such as a group's view of a hostile.
    /// </summary>
    bool IsInTargetingRangeFrom(Vector3 aimPos, Vector3 targetPos, ServerUnit u)
    {
        return UseTargetingRange() || unit.IsAirborneAircraft() ?
            serverWeapon.IsInTargetingRangeFrom(aimPos, targetPos) : serverWeapon.IsInRangeFrom(u, targetPos, aimPos, 0f);
    }

    internal bool IsInGroupRange(ServerUnit u, UnitGroup unitGroup)
    {
        return IsInGroupRange(u.ServerPosition, u, unitGroup);
    }

    /// <summary>
    /// Defender, scout, freelancer and artillery groups restrict targets to their defense radius
    /// around the group's targeting centre. Other group types, and units with no group, accept
    /// every target.
    /// </summary>
    internal bool IsInGroupRange(Vector3 targetPoint, ServerUnit refTarget, UnitGroup unitGroup)
    {
        if (unitGroup == null)
            return true;
        if (unitGroup.type == UnitGroup.UnitGroupType.Defender || unitGroup.type == UnitGroup.UnitGroupType.Scout || unitGroup.type == UnitGroup.UnitGroupType.Freelancer || unitGroup.type == UnitGroup.UnitGroupType.Artillery)
        {
            return serverWeapon.IsInRangeFrom(refTarget, targetPoint, unitGroup.GetTargetingCentre(), unitGroup.defenseRadius);
        }
        return true;
    }

    internal void CompleteCommand(bool resetCurrent = false)
    {
        currentCommand.CompleteCommand(unit, resetCurrent);
    }

    /// <summary>
    /// Runs after each command update. A direct target that fails its conditions completes the
    /// order only when the order came from the unit and has no parent target. Gunner- or
    /// group-chosen targets and crew picks just announce success and get replaced by later scans. A
    /// failing parent target, or an outdated unit order, completes and resets.
    /// </summary>
    internal void CheckCommandCompletion()
    {
        ServerUnit primaryTarget = currentCommand.PrimaryTarget;
        ServerUnit secondaryTarget = currentCommand.SecondaryTarget;

        // Conditions are checked with explicite set for any non-gunner authority, so ordered
        // actions use the relaxed need thresholds.
        if (secondaryTarget != null && !CheckTargetConditions(secondaryTarget, false, currentCommand.authority != CommandAuthority.Gunner, currentCommand.Command, currentCommand.referenceAlignment))
        {
            if (currentCommand.authority == CommandAuthority.Gunner || currentCommand.authority == CommandAuthority.Group || primaryTarget != null)
            {
                if (currentCommand.IsAttackingOnly() && !IsSpecialGunner())
                {
                    // Live-channel success report; the command is left for the next scan to
                    // replace.
                    unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Attack, VoiceLibrary.ReportCause.Success, VoiceLibrary.ReportChannel.Live, informNotAccordingAircraftType: false));
                }
            }
            else
            {
                // Without a parent target, complete the command

                if (currentCommand.IsAttackingOnly() && !IsSpecialGunner())
                {
                    // Transmission-channel report, used when the order itself is finished.
                    unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Attack, VoiceLibrary.ReportCause.Success, VoiceLibrary.ReportChannel.Transmission, informNotAccordingAircraftType: false));
                }

                CompleteCommand(true);
            }
        }

        // The parent target needs a surviving crew; without one the whole order completes.
        if (primaryTarget != null && !CheckParentTargetConditions(primaryTarget, false, currentCommand.Command, currentCommand.authority != CommandAuthority.Gunner, currentCommand.referenceAlignment))
        {
            CompleteCommand(true);
        }

        // A unit order whose target stayed hidden until longevity ran out completes as well.
        if (currentCommand.authority == CommandAuthority.Unit && currentCommand.IsOutDated())
        {
            CompleteCommand(true);
        }
    }

    /// <summary>
    /// Per-update targeting pipeline. The order is: eligibility guards, ageing through
    /// Update(0.05), completion checks (skipped for manual flak), an ammo check, and finally a
    /// scheduled rescan through building group, unit group, passive or private logic. Units without
    /// a commander, neutral, undeployed, passive or capturable units, and restricted manual flak
    /// hold no command.
    /// </summary>
    internal void UpdateTargets()
    {
        // If there's no commander, the gunner can't spot anything

        if (!unit.crewManager.HasCommander() || unit.IsNeutral() || !unit.state.deployed || unit.IsPassive() || unit.IsNeutralCapturable() || IsTargetingRestricted())
        {
            if (currentCommand.IsValid())
                currentCommand.ResetCommand();
            return;
        }

        // Units carried by an owner, unless they are modules or are using self-protection, target
        // only from inside a building. A non-mortar unit, or a mortar in a trench, continues with
        // its non-group command cleared each update; any other carried unit drops its command and
        // stops here.
        if (unit.HasOwner() && (!unit.state.isUsingSelfProtection && !unit.IsModule()))
        {
            if (unit.IsInBuilding() && (unit.prototype.subtype != Subtype.Mortar || unit.ownerUnit.prototype.type == UnitType.Trench))
            {
                if (currentCommand.authority != CommandAuthority.Group)
                    currentCommand.ResetCommand();
            }
            else
            {
                if (currentCommand.IsValid())
                    currentCommand.ResetCommand();
                return;
            }
        }

        // Captured before ageing, so an expiry during this update can trigger an unscheduled
        // rescan below.
        bool wasValid = !currentCommand.IsOutDated();

        // One update is treated as 0.05 seconds of ageing.
        currentCommand.Update(0.05f);

        if (weaponInfo.weaponType != WeaponType.ManualFlak)
            CheckCommandCompletion();

        // Check ammo

        if (serverWeapon.GetAmmoCount() == 0 || (gunnerInfo.disableTargetingWhenReloading && serverWeapon.IsReloading()))
        {
            // Empty gunners, or gunners that disable targeting while reloading, only prune manual
            // commands and skip scanning.
            UpdateEmptyTarget();
            return;
        }

        // Manual-targeting gunners don't target anything automatically

        if (gunnerInfo.IsManualTargetingOnly())
            return;

        // True when the building or unit group runs its shared targeting this frame. The private
        // schedule computed below fires once every 10 frames per gunner: at frame 123, unit index
        // 7 and offset 0, (123 + 7 + 0) % 10 = 0, so it runs.
        bool sharedTargetUpdate = false;

        // See if the gunner is part of an unit group

        if (unit.buildingGroup != null)
        {
            // 건물 그룹이 타게팅 가능 상태일 때만 타겟 업데이트를 진행합니다.

            if (unit.unitGroup == null || unit.unitGroup.IsTargetingEnabled())
            {
                // Building groups share targeting only while the unit's group, if any, has
                // targeting enabled.
                sharedTargetUpdate = unit.buildingGroup.DoesUpdateInThisFrame();
            }
        }
        else if (unit.unitGroup != null)
        {
            sharedTargetUpdate = unit.unitGroup.IsTargetingEnabled() && unit.unitGroup.DoesUpdateInThisFrame();
        }

        // Given enough engagement time, the gunner may receive targeting snapshots after longer intervals

        bool privateTargetingUpdate = (MonoBehaviourSingleton<GameLogic>.instance.frameCount + unit.unitIdx + updateOffset) % 10 == 0;

        // Avoid burst updates and combat seizures when too many units request updates during the same frame

        if (privateTargetingUpdate && sharedTargetUpdate)
        {
            // When a private update falls on the same frame as a shared one, it is skipped and the
            // phase is shifted by one frame. The modulo keeps the offset between -9 and 0, so
            // later private updates spread out.
            updateOffset = (updateOffset - 1) % 10;
            privateTargetingUpdate = false;
        }

        // Do an unscheduled update if we believe that may improve targeting

        else if (wasValid && currentCommand.IsOutDated())
        {
            // An order that expired this update triggers an immediate private rescan instead of
            // waiting for the schedule.
            privateTargetingUpdate = true;
        }

        // Building group members register candidates on shared frames and fall back to private
        // scans on scheduled frames. Unit group members only scan privately here, because their
        // shared step is UpdateUnitGroupTarget.
        if (unit.buildingGroup != null)
        {
            // 건물 그룹이 타게팅 가능 상태일 때만 타겟 업데이트를 진행합니다.

            if (unit.unitGroup == null || unit.unitGroup.IsTargetingEnabled())
            {
                if (unit.buildingGroup.DoesUpdateInThisFrame())
                {
                    UpdateBuildingGroupTarget();
                }
                else if (privateTargetingUpdate)
                {
                    UpdatePrivateTarget();
                }
            }
        }
        else if (unit.unitGroup != null)
        {
            if (unit.unitGroup.IsTargetingEnabled() && privateTargetingUpdate)
            {
                UpdatePrivateTarget();
            }
        }
        else if (gunnerInfo.targetingMode == TargetingMode.PassiveNoTarget || gunnerInfo.targetingMode == TargetingMode.PatrolPoint)
        {
            // Passive and patrol-point gunners never scan, and follow the carrier's order instead.
            UpdatePassiveTarget();
        }
        else if (privateTargetingUpdate)
        {
            UpdatePrivateTarget();
        }
    }

    /// <summary>
    /// Fires at the carrier's target point only while the carrier is on an active patrol segment or
    /// a manual order, and keeps an existing valid command in that case. Otherwise the direct
    /// target is dropped.
    /// </summary>
    void UpdatePassiveTarget()
    {
        if (unit.currentCommand != null && (unit.currentCommand.IncludesPatrolActiveSegment() || unit.currentCommand.IsManualCommand()))
        {
            // If the carrier is permitted to engage at any time, we'll do the same

            if (!currentCommand.IsValid())
                currentCommand.SetEngageTarget(UnitCommandType.AttackGround, unit.currentCommand.targetPoint, gunnerInfo.alignmentTolerance, CommandAuthority.Gunner, null);
        }
        else
        {
            // Dissolve the current target, if any

            currentCommand.ResetTarget();
        }
    }

    internal bool IsSelfTargetingGunner()
    {
        // RepairManager gunners may pick their own unit as a target.
        return weaponInfo.gunnerType == GunnerType.RepairManager;
    }

    /// <summary>
    /// Keeps a valid direct target untouched. Otherwise a gunner that may not auto-target drops its
    /// self-chosen command, while unit or group orders are kept.
    /// </summary>
    void UpdateEmptyTarget()
    {
        if (currentCommand.HasValidTarget())
            return;

        // Banzai chargers that do not auto-cast may still auto-target when the unit can
        // attack-move with a banzai charge.
        bool autoTarget = autoCast;
        if (!autoTarget && weaponInfo.gunnerType == GunnerType.BanzaiCharge)
        {
            autoTarget = unit.CanAttackMoveWithBanzaiCharge();
        }

        // If this is a manual order either complete it as soon as the target disappears, or don't bother if there wasn't any in the first place

        if (!autoTarget && currentCommand.authority == CommandAuthority.Gunner)
        {
            currentCommand.ResetCommand();
            return;
        }
    }

    /// <summary>
    /// Keeps a valid direct target unless it is a unit order the unit can neither move toward nor
    /// turn to, or a medicine healer's target that stopped suffering while another friend suffers
    /// unattended. Otherwise it scans candidates and engages the best one.
    /// </summary>
    void UpdatePrivateTarget()
    {
        bool resetCurrentTargeting = false;

        if (currentCommand.HasValidTarget())
        {
            // Medicine healers drop a target that no longer suffers when HasSuffering finds
            // another suffering friend with no healer assigned.
            bool revokeCommand = weaponInfo.gunnerType == GunnerType.MedicineHealManager && currentCommand.TargetUnit != null && !currentCommand.TargetUnit.state.isSuffering && HasSuffering(currentCommand.TargetUnit);

            if ((currentCommand.authority == CommandAuthority.Unit) && ((!unit.CanMove() && !serverWeapon.IsCurrentlyInShootingRange()) || (!unit.CanTurn() && !CanTurretHandleTarget(currentCommand.TargetPoint))) || revokeCommand)
            {
                // The current target is kept until the scan finds a replacement, so the order does
                // not end with nothing to follow.
                resetCurrentTargeting = true;
            }
            else
            {
                return;
            }
        }

        bool autoTarget = autoCast;
        if (!autoTarget && weaponInfo.gunnerType == GunnerType.BanzaiCharge)
        {
            autoTarget = unit.CanAttackMoveWithBanzaiCharge();
        }

        // Gunners that may not auto-target drop their own commands, and smoke weapons in unit
        // groups leave targeting to the group.
        if ((!autoTarget && currentCommand.authority == CommandAuthority.Gunner) || (unit.unitGroup != null && weaponInfo.weaponType == WeaponType.Smoke))
        {
            currentCommand.ResetCommand();
            return;
        }

        float bestTargetRangeSqr = Mathf.Infinity;
        float bestTargetPriority = 0f;
        ServerUnit currentTarget = null;

        // Note: Defines if primary target should be attacked by controller or not

        if (gunnerInfo.masterGunner >= 0)
        {
            // A gunner with a master follows the master's valid target. Passive followers attack
            // it as ground, and Slave followers attack it as a unit, or the ground when the master
            // has no target unit.
            Gunner masterGunner = unit.GetGunner(gunnerInfo.masterGunner);

            if (masterGunner != null && masterGunner.currentCommand != null && masterGunner.currentCommand.IsValid())
            {
                if (gunnerInfo.targetingMode == TargetingMode.Passive)
                {
                    // On passive mode, uses only existing target

                    currentCommand.SetEngageUnit(UnitCommandType.AttackGround, masterGunner.currentCommand.TargetUnit, CommandAuthority.Gunner, null);
                    return;
                }
                else if (gunnerInfo.targetingMode == TargetingMode.Slave)
                {
                    currentCommand.SetEngageUnit(masterGunner.currentCommand.TargetUnit == null ? UnitCommandType.AttackGround : UnitCommandType.AttackUnit, masterGunner.currentCommand.TargetUnit, CommandAuthority.Gunner, null);
                    return;
                }
            }
        }

        // Crew slot inside a building, used so candidates are checked against this slot's firing
        // direction. It stays -1 outside building groups.
        int primaryTargetCrewIndex = -1;
        BuildingServerModel buildingModel = unit.ownerUnit != null ? unit.ownerUnit.serverModel as BuildingServerModel : null;

        if (buildingModel != null && unit.buildingGroup != null)
        {
            primaryTargetCrewIndex = buildingModel.GetCrewIndex(unit);
        }

        ServerUnit primaryTarget = currentCommand.PrimaryTarget;
        // Friend or enemy proximity list by gunner kind. A parent target replaces the list with
        // its crew.
        List<ServerUnit> nearTargets = IsFriendlyGunner() ? unit.proximity.gunnerProximityFriends : unit.proximity.gunnerProximityEnemies;

        if (primaryTarget != null)
            nearTargets = primaryTarget.crewManager.units;

        // Copied before this unit is appended, so the shared proximity list is left unchanged.
        if (IsSelfTargetingGunner())
            nearTargets = new List<ServerUnit>(nearTargets) { unit };

        if (gunnerInfo.targetingMode == TargetingMode.TargetArea)
        {
            if (unit.GetSightRange(true) > 0f)
            {
                // TargetArea gunners scan units within sight radius of the patrol position, not of
                // the unit itself.
                UnitGrid.Enumerator enumerator = MonoBehaviourSingleton<GameLogic>.instance.unitGrid.GetUnitsInAround(unit.state.patrolPosition, unit.prototype.sight);
                while (enumerator.MoveNext())
                {
                    ProcessTargetCandidate(enumerator.unit, primaryTargetCrewIndex, ref currentTarget, ref bestTargetRangeSqr, ref bestTargetPriority);
                }
            }
        }
        else if (gunnerInfo.targetingMode == TargetingMode.HugeTargets)
        {
            // HugeTargets gunners consider only the game's list of huge units.
            var targetUnits = MonoBehaviourSingleton<GameLogic>.instance.hugeUnits;
            foreach (ServerUnit targetUnit in targetUnits)
                ProcessTargetCandidate(targetUnit, primaryTargetCrewIndex, ref currentTarget, ref bestTargetRangeSqr, ref bestTargetPriority);
        }
        else if (gunnerInfo.targetingMode == TargetingMode.AirborneTargets)
        {
            // Compared with existing method that checks hostile proximity of unit group, this approach may take unnecessary ones.

            var targetUnits = MonoBehaviourSingleton<GameLogic>.instance.airborneUnits;
            // AirborneTargets gunners consider only the game's list of airborne units.
            foreach (ServerUnit targetUnit in targetUnits)
                ProcessTargetCandidate(targetUnit, primaryTargetCrewIndex, ref currentTarget, ref bestTargetRangeSqr, ref bestTargetPriority);
        }
        else
        {
            for (int i = 0, ic = nearTargets.Count; i < ic; ++i)
            {
                ProcessTargetCandidate(nearTargets[i], primaryTargetCrewIndex, ref currentTarget, ref bestTargetRangeSqr, ref bestTargetPriority);
            }
        }

        // Medicine healers leave the command untouched when the scan picks the same target again.
        if (weaponInfo.gunnerType == GunnerType.MedicineHealManager && currentCommand.TargetUnit == currentTarget)
            return;

        // A held unit order that is no longer usable completes and resets only when a replacement
        // exists. Without one, the old order is kept and SetTarget is skipped.
        if (resetCurrentTargeting && currentTarget != null)
        {
            CompleteCommand(true);

            resetCurrentTargeting = false;
        }

        // A null best target clears the direct command through SetTarget.
        if (!resetCurrentTargeting)
            SetTarget(currentTarget, CommandAuthority.Gunner);

        // Manual flak with no target and a running barrage re-aims at its own offset from the
        // owner, rotated into the owner's frame. The new point sits at the first projectile's
        // detonation altitude above the terrain, with authority None and the previous command as
        // source.
        if (currentTarget == null && weaponInfo.weaponType == WeaponType.ManualFlak && currentCommand.CommandType == UnitCommandType.StartFlakBarrage)
        {
            // Determine a new airburst target based on the reference command

            Vector3 targetPoint = unit.ServerPosition;
            Vector3 offsetPoint = unit.ServerPosition - unit.ownerUnit.ServerPosition;
            offsetPoint = Vec2.Rotate(offsetPoint, -unit.ownerUnit.ServerYaw.degrees);
            targetPoint.x += offsetPoint.x;
            targetPoint.z += offsetPoint.z;
            targetPoint.y = TerrainManager.GetSurfaceHeight(targetPoint) + weaponInfo.projectiles[0].detonationAltitude;

            currentCommand.SetEngageTarget(currentCommand.CommandType, targetPoint, gunnerInfo.alignmentTolerance, CommandAuthority.None, currentCommand.Command);
        }
    }

    /// <summary>
    /// True when some friend other than the given unit is suffering and has neither a healer nor a
    /// medicine healer assigned.
    /// </summary>
    bool HasSuffering(ServerUnit currentTarget)
    {
        foreach (ServerUnit friend in unit.proximity.gunnerProximityFriends)
        {
            if (friend == currentTarget)
                continue;

            if (friend.medicineHealerUnit == null && friend.healerUnit == null)
                if (friend.GetHealthStatus() == HealthStatus.Suffering)
                    return true;
        }

        return false;
    }

    /// <summary>
    /// Scores one candidate into the running best, carried through the refs, which start at null,
    /// infinity and 0. Candidates must pass private engagement, target conditions, effect,
    /// targeting range, and turning or alignment checks. Higher priority wins, and equal priority
    /// goes to the smaller squared distance.
    /// </summary>
    void ProcessTargetCandidate(ServerUnit targetCandidate, int gunnerIdx, ref ServerUnit currentTarget, ref float bestTargetRangeSqr, ref float bestTargetPriority)
    {
        if (targetCandidate == null)
            return;

        if (!CanPrivatelyEngageTarget(targetCandidate))
            return;

        // Private target selection also checks basic command conditions too

        if (!(CheckTargetConditions(targetCandidate, true, false, null) && CanAffectTarget(targetCandidate, !unit.isMine2Unit)))
            return;

        // Only needed for aircraft capability

        if (!IsInTargetingRange(targetCandidate))
            return;

        // If we're not turning to the target, we must be aligned for it

        if (CanTurnTo(targetCandidate.ServerPosition) || serverWeapon.IsAligned(targetCandidate.ServerPosition))
        {
            // Medics don't bother with already well medics when there is more
            // wounded unit not having a medic on the way

            if (weaponInfo.gunnerType == GunnerType.Medkit && targetCandidate.healerUnit != null && targetCandidate.healerUnit != unit)
                return;

            // Medicine healers defer to ServerUnit.CheckMedicineHealing for whether this unit may
            // treat the candidate.
            if (weaponInfo.gunnerType == GunnerType.MedicineHealManager && !ServerUnit.CheckMedicineHealing(unit, targetCandidate))
                return;

            Vector3 delta = targetCandidate.ServerPosition - unit.ServerPosition;

            // Building crew only take targets that lie in their slot's firing direction.
            if (gunnerIdx >= 0 && !unit.buildingGroup.ValidateGunnerDirection(delta, gunnerIdx))
                return;

            if (targetCandidate.ownerUnit != null)
            {
                // Banzai chargers ignore candidates that are carried by an owner unit.
                if (weaponInfo.gunnerType == GunnerType.BanzaiCharge)
                    return;                
            }

            // Lower-strength computer infantry in multiplayer wait until the group's delayed-shoot
            // frame, shifted by a small random jitter, before they accept candidates.
            if (ShouldDelayAfterShoot() && unit.unitGroup != null && MonoBehaviourSingleton<GameLogic>.instance.frameCount < unit.unitGroup.nextPossibleDelayedShootFrameCount + Kite.ServerRandom.Range(-3, 3))
            {
                return;
            }

            // Update the best target

            if (currentTarget == null)
            {
                // The first accepted candidate seeds the best values, whatever its priority.
                currentTarget = targetCandidate;
                bestTargetPriority = GetTargetPriority(targetCandidate);
                bestTargetRangeSqr = delta.sqrMagnitude;
            }
            else
            {
                float targetPriority = GetTargetPriority(targetCandidate);

                if (targetPriority > bestTargetPriority)
                {
                    currentTarget = targetCandidate;
                    bestTargetPriority = targetPriority;
                    bestTargetRangeSqr = delta.sqrMagnitude;
                }
                else if (targetPriority == bestTargetPriority)
                {
                    // Ties on priority go to the nearer candidate by squared distance.
                    float rangeSqr = delta.sqrMagnitude;

                    if (rangeSqr < bestTargetRangeSqr)
                    {
                        currentTarget = targetCandidate;
                        bestTargetPriority = targetPriority;
                        bestTargetRangeSqr = rangeSqr;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Line-of-sight test from one unit above the shooter to one unit above the target, cached per
    /// target in the proximity's shootable and unshootable sets. Self, bridges for repair types,
    /// obstacles for demolishers, and indirect fire when allowed pass without a ray. A prop in the
    /// way fails, and so does any other unit besides the target and its owner. If the owner is hit,
    /// the target passes only as building crew with the hit within 3 units and the shooter within
    /// 90 degrees of the crew's facing.
    /// </summary>
    internal bool IsShootableUnit(ServerUnit targetUnit, bool allowIndirectFireShots = false)
    {
        if (targetUnit == unit)
        {
            return true;
        }

        if (targetUnit.IsBridge())
        {
            if (weaponInfo.gunnerType == GunnerType.RepairManager || weaponInfo.gunnerType == GunnerType.Repairkit ||
                weaponInfo.gunnerType == GunnerType.ReinforceManager)
            {
                return true;
            }
        }

        if (targetUnit.IsObstacle() && weaponInfo.gunnerType == GunnerType.Demolisher)
        {
            return true;
        }

        if (allowIndirectFireShots && weaponInfo.gunnerType == GunnerType.IndirectFire)
        {
            return true;
        }

        // Other units are not valid targets

        if (unit.proximity.IsShootableUnit(targetUnit))
            return true;

        // A cached negative result returns before the ray is cast.
        if (unit.proximity.IsUnShootableUnit(targetUnit))
            return false;

        profileIsShootableUnit.Begin();

        Vector3 rayStart = unit.ServerPosition + new Vector3(0, 1, 0);
        Vector3 rayEnd = targetUnit.ServerPosition + new Vector3(0, 1, 0);

        // The shooter's own owner is excluded from the ray, so a carried unit is not blocked by
        // its carrier.
        var ignoredUnits = (unit.HasOwner()) ? new ServerUnit[] { unit.ownerUnit } : null;

        var hits = new System.Collections.Generic.List<GameLogic.IntersectHit>();
        MonoBehaviourSingletonEditMode<TerrainManager>.Instance.IntersectObstacles(rayStart, rayEnd, TerrainManager.IntersectOptions.LineOfSight, hits, ignoredUnits);

        if (hits.Count > 0)
        {
            bool checkTargetArmor = false;
            bool canDirectHitOwner = false;
            int ownerHitIndex = -1;

            for (int i = 0; i < hits.Count; ++i)
            {
                // Hits with no unit and no prop object do not block.
                if (hits[i].hitUnit == null)
                {
                    if (hits[i].propObject != null)
                    {
                        unit.proximity.AddUnShootableUnit(targetUnit);
                        profileIsShootableUnit.End();

                        return false;
                    }
                }
                else
                {
                    if (hits[i].hitUnit != targetUnit)
                    {
                        if (hits[i].hitUnit != targetUnit.ownerUnit)
                        {
                            canDirectHitOwner = true;
                        }
                    }

                    if (hits[i].hitUnit == targetUnit.ownerUnit)
                    {
                        ownerHitIndex = i;
                    }
                }
            }

            if (!canDirectHitOwner)
            {
                if (ownerHitIndex > -1)
                {
                    var intersectPoint = (Vec2)hits[ownerHitIndex].hitPoint;
                    // take account gun blast
                    var targetPoint = (Vec2)targetUnit.ServerPosition;
                    var distance = (intersectPoint - targetPoint).magnitude;

                    // The owner hit must lie within 3 units of the target, measured on the ground
                    // plane.
                    if (distance < 3f)
                    {
                        if (targetUnit.buildingGroup != null)
                        {
                            var crewDir = targetUnit.buildingGroup.GetCrewUnitDir(targetUnit);
                            // Angle between the crew's facing and the direction from the target to
                            // the shooter. Under 90 degrees the shooter is in front of the crew.
                            var dirToShootingPos = Angle.AngleBetween(crewDir, ((Vec2)(unit.ServerPosition - targetUnit.ServerPosition)).normalized);

                            if (Angle.Abs(dirToShootingPos).degrees < 90)
                            {
                                checkTargetArmor = true;
                            }
                        }
                    }
                }
                else
                {
                    // Only the target itself, or non-blocking geometry, was hit, so the shot is
                    // clear.
                    checkTargetArmor = true;
                }
            }

            if (!checkTargetArmor)
            {
                unit.proximity.AddUnShootableUnit(targetUnit);
                profileIsShootableUnit.End();

                return false;
            }
        }

        profileIsShootableUnit.End();

        // Positive results are cached so later checks skip the raycast.
        unit.proximity.AddShootableUnit(targetUnit);

        return true;
    }

    bool CheckHostile(UnitGroup.HostileProximity hp)
    {
        // Unit group hostiles are checked with the faction rule and the usual visibility for
        // effect.
        return CheckTargetConditions(hp.unit, true, false, null) && CanAffectTarget(hp.unit);
    }

    bool CheckHostile(BuildingGroup.HostileProximity hp)
    {
        // Building group hostiles must match this weapon's command type. Explicit hostiles skip
        // the faction check, and point hostiles only need an area-capable projectile.
        if (!IsSuitableForCommandType(hp.commandType))
            return false;

        return hp.unit != null ? (CheckTargetConditions(hp.unit, !hp.explicite, false, null) && CanAffectTarget(hp.unit)) : CanAttackGround();
    }

    float GetHostileThreat(UnitGroup.HostileProximity hp)
    {
        // Point hostiles carry no threat, full vulnerability and no priority, as the next two
        // methods show too.
        return hp.unit != null ? GetTargetThreat(hp.unit) : 0f;
    }

    float GetHostileVulnerability(UnitGroup.HostileProximity hp)
    {
        return hp.unit != null ? GetTargetVulnerability(hp.unit) : 1f;
    }

    float GetHostilePriority(BuildingGroup.HostileProximity hp)
    {
        return hp.unit != null ? GetTargetPriority(hp.unit) : 0f;
    }

    /// <summary>
    /// Registers an engage candidate on each hostile this gunner can hit from at least one of the
    /// hostile's accessible building positions; the building group later assigns gunners from these
    /// candidates. A gunner that may not auto-target only considers explicit hostiles. The gunner's
    /// own crew slot is passed as preferred when it is among the usable positions.
    /// </summary>
    void UpdateBuildingGroupTarget()
    {
        BuildingGroup buildingGroup = unit.buildingGroup;

        // If manual or player-owned, only use manual commands

        bool manualOnly = !autoCast;

        // In case of necessity specify own crew idx to improve validation speed

        int crewIdx = -1;

        // The owner's model is read as a building model, so the unit is expected to have an owner
        // here.
        BuildingServerModel buildingModel = unit.ownerUnit.serverModel as BuildingServerModel;

        if (buildingModel != null)
        {
            crewIdx = buildingModel.GetCrewIndex(unit);
        }

        for (int i = 0, ic = buildingGroup.hostiles.Count; i < ic; ++i)
        {
            BuildingGroup.HostileProximity hostile = buildingGroup.hostiles[i];

            // A manual gunner may not attack without an explicit command

            if (manualOnly && !hostile.explicite)
                continue;

            if (CheckHostile(hostile))
            {
                // Check if we have any positions that may actually be targeted

                BuildingGroup.GunnerPositions targetableLocations = new BuildingGroup.GunnerPositions();

                // Walks the hostile's accessible positions until GetNextValidPosition returns a
                // negative index.
                int positionIdx = hostile.accessiblePositions.GetNextValidPosition();

                while (positionIdx >= 0)
                {
                    if (serverWeapon.IsInRangeFrom(hostile.unit, hostile.position, buildingGroup.GetGunnerPosition(positionIdx), 0f))
                    {
                        targetableLocations.AddPosition(positionIdx);
                    }

                    positionIdx = hostile.accessiblePositions.GetNextValidPosition(positionIdx);
                }

                if (targetableLocations.Count > 0)
                {
                    int priorityIdx = targetableLocations.IsPositionValid(crewIdx) ? crewIdx : -1;
                    // The candidate carries priority, preferred slot, squared distance from this
                    // unit and the usable positions.
                    hostile.candidates.Add(new BuildingGroup.HostileProximity.EngageCandidate(unit, serverWeapon.weaponId, GetHostilePriority(hostile), priorityIdx, (hostile.position - unit.ServerPosition).sqrMagnitude, targetableLocations));
                }
            }
        }
    }

    /// <summary>
    /// Adds a candidate with threat, vulnerability and an in-range flag to each group hostile that
    /// passes CheckHostile and the group's range. Disabled, non-primary exclusive, unarmed, empty,
    /// and reload-disabled gunners waiting on a shot register nothing.
    /// </summary>
    internal void UpdateUnitGroupTarget()
    {
        if (!Enabled)
            return;

        if (gunnerInfo.primaryExclusive && unit.primaryGunner != this)
            return;

        // A disarmed gunner may not attack

        if (!serverWeapon.weaponInfo.IsAttackingType())
            return;

        // Empty gunner may not attack
        
        if (serverWeapon.GetAmmoCount() == 0)
            return;

        // For special disableTargetingWhenReloading gunners
        // that is bomber or siege weapons don't provide any 
        // information to group until they just shot something

        if (serverWeapon.gunnerInfo.disableTargetingWhenReloading && state.nextShotTime > 0)
            return;

        // 그룹에 타겟을 등록합니다.

        UnitGroup unitGroup = unit.unitGroup;

        // Reads the unit's group without a null check, so callers must ensure the unit belongs to
        // one.
        for (int i = 0, ic = unitGroup.hostiles.Count; i < ic; ++i)
        {
            UnitGroup.HostileProximity hostile = unitGroup.hostiles[i];

            if (CheckHostile(hostile) && IsInGroupRange(hostile.position, hostile.unit, unitGroup))
            {
                var vulnerability = GetHostileVulnerability(hostile);

                // Do not shoot the firing fire smoke
                if (vulnerability == 0 && weaponInfo.weaponType != WeaponType.Smoke)
                    continue;

                UnitGroup.HostileProximity.EngageCandidate candidate = new UnitGroup.HostileProximity.EngageCandidate(unit, serverWeapon.weaponId);

                candidate.targetThreat = GetHostileThreat(hostile);
                candidate.targetVulnerability = vulnerability;
                // Whether the hostile is reachable from the unit's current position, not from the
                // group centre.
                candidate.isInRange = IsInTargetingRangeFrom(unit.ServerPosition, hostile.position, hostile.unit);

                hostile.candidates.Add(candidate);
            }
        }
    }

    /// <summary>
    /// Releases the medkit claim this gunner placed on its target, then clears the direct command
    /// layer.
    /// </summary>
    internal void ResetTarget()
    {
        if (weaponInfo.gunnerType == GunnerType.Medkit && currentCommand.TargetUnit != null)
            currentCommand.TargetUnit.healerUnit = null;

        currentCommand.ResetTarget();
    }

    /// <summary>
    /// True only in multiplayer for infantry of computer players below Hard strength, excluding the
    /// 40mm anti-tank bazooka weapon type.
    /// </summary>
    internal bool ShouldDelayAfterShoot()
    {
        if (!Multiplayer.instance.IsMultiplayerGame)
            return false;

        var player = unit.GetPlayer();
        if (player == null)
            return false;

        if (player.control == Player.ControlType.Computer && player.aiStrength != Player.AIStrength.Hard && unit.IsInfantry() && weaponInfo.weaponType != WeaponType.AntiTank40mmBazooka)
            return true;

        return false;
    }

    /// <summary>
    /// Unit group hostiles always name a unit, so they go straight to SetTarget.
    /// </summary>
    internal void TargetHostile(UnitGroup.HostileProximity hp, CommandAuthority auth)
    {
        SetTarget(hp.unit, auth);
    }

    /// <summary>
    /// Point hostiles become point engagements with the hostile's own command type and source
    /// command. Manual hostiles engage their unit with that command type, and all others go through
    /// SetTarget.
    /// </summary>
    internal void TargetHostile(BuildingGroup.HostileProximity hp, CommandAuthority auth)
    {
        if (hp.unit == null)
        {
            // Targets that can't be chosen automatically; used mainly for area strike missions

            currentCommand.SetEngageTarget(hp.commandType, hp.position, gunnerInfo.alignmentTolerance, auth, hp.command);
        }
        else if (hp.manual)
        {
            currentCommand.SetEngageUnit(hp.commandType, hp.unit, auth, hp.command);
        }
        else
        {
            SetTarget(hp.unit, auth, hp.manual);
        }
    }

    /// <summary>
    /// Turns a chosen unit into the engage command fitting the gunner type, with a voice line for
    /// most types. SupplyTransfer gunners set nothing. A null target clears the direct command.
    /// </summary>
    internal void SetTarget(ServerUnit currentTarget, CommandAuthority auth = CommandAuthority.Gunner, bool highPriority = false, UnitCommand source = null)
    {
        if (currentTarget != null)
        {
            switch (weaponInfo.gunnerType)
            {
                case GunnerType.Medkit:
                    {
                        // Ensure that the healer is the only healer unit

                        unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Movement, VoiceLibrary.ReportCause.Acknowledge, VoiceLibrary.ReportChannel.Live, informNotAccordingAircraftType: false));
                        currentCommand.SetEngageUnit(UnitCommandType.Heal, currentTarget, auth, source);
                        // Claims the target, so other medkits skip it in ProcessTargetCandidate
                        // and ResetTarget can release it.
                        currentTarget.healerUnit = unit;
                        break;
                    }
                case GunnerType.Repairkit:
                    {
                        currentCommand.SetEngageUnit(UnitCommandType.ExecuteRepair, currentTarget, auth, source);
                        break;
                    }
                case GunnerType.RepairManager:
                case GunnerType.ReinforceManager:
                    {
                        unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Movement, VoiceLibrary.ReportCause.Acknowledge, VoiceLibrary.ReportChannel.Live, informNotAccordingAircraftType:false));
                        currentCommand.SetEngageUnit(UnitCommandType.Repair, currentTarget, auth, source);
                        break;
                    }
                case GunnerType.AmmoSupplykit:
                    {
                        currentCommand.SetEngageUnit(UnitCommandType.ExecuteAmmoResupply, currentTarget, auth, source);
                        break;
                    }
                case GunnerType.AmmoSupplyManager:
                    {
                        unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Movement, VoiceLibrary.ReportCause.Acknowledge, VoiceLibrary.ReportChannel.Live, informNotAccordingAircraftType:false));
                        currentCommand.SetEngageUnit(UnitCommandType.AmmoResupply, currentTarget, auth, source);
                        break;
                    }
                case GunnerType.AmmoSelfSupply:
                    {
                        unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Movement, VoiceLibrary.ReportCause.Acknowledge, VoiceLibrary.ReportChannel.Live, informNotAccordingAircraftType: false));
                        currentCommand.SetEngageUnit(UnitCommandType.AmmoSelfSupply, currentTarget, auth, source);
                        break;
                    }
                case GunnerType.FuelSupplykit:
                    {
                        currentCommand.SetEngageUnit(UnitCommandType.ExecuteFuelResupply, currentTarget, auth, source);
                        break;
                    }
                case GunnerType.FuelSupplyManager:
                    {
                        unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Movement, VoiceLibrary.ReportCause.Acknowledge, VoiceLibrary.ReportChannel.Live, informNotAccordingAircraftType: false));
                        currentCommand.SetEngageUnit(UnitCommandType.FuelResupply, currentTarget, auth, source);
                        break;
                    }
                case GunnerType.SupplyTransfer:
                    {
                        break;
                    }
                case GunnerType.MedicineHealManager:
                    {
                        unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Movement, VoiceLibrary.ReportCause.Acknowledge, VoiceLibrary.ReportChannel.Live, informNotAccordingAircraftType: false));
                        currentCommand.SetEngageUnit(UnitCommandType.MedicineHeal, currentTarget, auth, source);
                        break;
                    }
                default:
                    {
                        // The attack acknowledgement is voiced only when the gunner can shoot now.
                        // The command is set either way.
                        if (CanShoot())
                        {
                            if (unit.IsWarshipModule() && unit.HasOwner())
                            {
                                if (weaponInfo.projectiles.Length > 0)
                                {
                                    // Warship modules report naval attacks through the owner ship,
                                    // except weapons whose first projectile prefers aircraft.
                                    if (!weaponInfo.projectiles[0].ValidatePrimaryTargetType(UnitType.Aircraft))
                                        unit.ownerUnit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.NavalAttack, VoiceLibrary.ReportCause.Acknowledge, VoiceLibrary.ReportChannel.Transmission, informNotAccordingAircraftType: false));
                                }
                            }
                            else
                            {
                                unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Attack, VoiceLibrary.ReportCause.Acknowledge, VoiceLibrary.ReportChannel.Live, informNotAccordingAircraftType: false));
                            }
                        }

                        currentCommand.SetEngageUnit(UnitCommandType.AttackUnit, currentTarget, auth, source);
                        break;
                    }
            }
        }
        else
        {
            ResetTarget();
        }
    }

    /// <summary>
    /// Medicine healers score 2 for suffering targets and 1 for injured ones. Unaffectable or
    /// hidden targets get a floor of 0.002. Combat priority starts from GetPriorityDPS and is then
    /// adjusted by targeting mode, current target bonus, range, line of sight and the owner's focus
    /// target.
    /// </summary>
    private float GetTargetPriority(ServerUnit targetUnit)
    {
        if (!CanAffectTarget(targetUnit) || !targetUnit.IsVisible(unit.state.player))
            return 0.002f;

        if (weaponInfo.gunnerType == GunnerType.MedicineHealManager)
        {
            if (!targetUnit.NeedsMedicineHealing())
                return 0.002f;

            switch (targetUnit.GetHealthStatus())
            {
                case HealthStatus.Suffering:
                    return 2f;
                case HealthStatus.Injured:
                    return 1f;
                default:
                    return 0.002f;
            }
        }

        float priority = GetPriorityDPS(targetUnit);

        switch (gunnerInfo.targetingPriority)
        {
            case TargetingPriority.HighestDPSAgainstStrongestTarget:
                // Strongest-target mode adds the hp fraction times full HP, so healthy, heavy
                // units rise to the top.
                priority += targetUnit.state.hp * targetUnit.GetFullHP();
                break;
            case TargetingPriority.HighestDPSAgainstMostDamagedTarget:
                // Most-damaged mode scales by the missing hp fraction. For example, 10 DPS against
                // a target at 0.4 hp gives (1 + 10) × 0.6 = 6.6.
                priority = (1 + priority) * Mathf.Clamp(1 - targetUnit.state.hp, 0, 1);
                break;
        }

        if (currentCommand.CommandTargetUnit != null && currentCommand.CommandTargetUnit == targetUnit)
        {
            // The current target gets a 10 percent bonus so the gunner does not switch over small
            // differences. Other targets outside shooting range return a tenth of their score.
            priority *= 1.1f;
        }
        else if (!serverWeapon.IsInShootingRange(targetUnit))
        {
            // Don't give any point for targets that can't be hit

            return 0.1f * priority;
        }

        if (!IsShootableUnit(targetUnit))
        {
            // Targets without line of sight are halved.
            priority *= 0.5f;
        }

        // NOTE: Give highest priority to provoker

        if (unit.IsWarshipModule() && unit.ownerUnit.focusTarget == targetUnit)
        {
            // A warship module's owner focus target overrides every other score.
            priority = int.MaxValue;
        }

        return priority;
    }

    /// <summary>
    /// Damage-based score for group evaluation: 0 when the target cannot be affected, is hidden or
    /// takes no damage, and 0 for banzai chargers against units carried by an owner. Targets
    /// without line of sight are halved.
    /// </summary>
    private float GetTargetVulnerability(ServerUnit targetUnit)
    {
        if (!CanAffectTarget(targetUnit) || !targetUnit.IsVisible(unit.state.player))
            return 0;

        // On this case better to evaluate from AI group perspective
        float dps = GetAIGroupDPS(targetUnit);

        // There is no point in concentrating on those that we can't hit
        if (dps == 0)
            return 0;

        // Special check for banzai grinder
        if (weaponInfo.gunnerType == GunnerType.BanzaiCharge && targetUnit.ownerUnit != null)
            return 0;

        if (!IsShootableUnit(targetUnit))
        {
            dps *= 0.5f;
        }

        return dps;
    }

    /// <summary>
    /// Sums the DPS of each of the target's gunners that can affect this unit, ignoring visibility
    /// and armour.
    /// </summary>
    private float GetTargetThreat(ServerUnit targetUnit)
    {
        float threat = 0;

        for (int i = 0, ic = targetUnit.GetGunnerCount(); i < ic; ++i)
        {
            Gunner gunner = targetUnit.GetGunner(i);
            if (!gunner.CanAffectTarget(unit, false))
                continue;

            threat += gunner.GetAIGroupDPS(unit, false);
        }

        return threat;
    }

    /// <summary>
    /// Example: max range 400 and min range 50 give (400 - 50) × 0.25 = 87.5.
    /// </summary>
    internal float GetArrivalTolerance()
    {
        return (GetMaxRange() - weaponInfo.minRange) * arrivalToleranceFactor;
    }

    /// <summary>
    /// Does nothing for non-authoritive gunners. It has two parts: altitude requests for primary
    /// gunners of flying units, then movement. Without authorized control, the primary gunner asks
    /// the driver only to turn the unit when the turret cannot cover the target. With control, it
    /// drives the unit toward its command, using moves for unit orders and detours for its own
    /// choices.
    /// </summary>
    void UpdateMovement()
    {
        if (IsNonAuthoritive)
            return;

        // Gunners with an operativeHeight request attack height when this gunner, or one slaved to
        // it, holds a valid, in-range command and is not reloading, and the weapon is armed. Naval
        // torpedo bombers instead need an active patrol segment. Otherwise elevation is released
        // with -1.
        if (gunnerInfo.operativeHeight > 0 && unit.primaryGunner == this)
        {
            var driver = unit.currentDriver;
            if (driver != null)
            {
                if (CanElevate())
                {
                    bool canElevate = false;
                    if (unit.aircraftType == AircraftType.NavalTorpedoBomber)
                    {
                        canElevate = unit.currentCommand != null && unit.currentCommand.IncludesPatrolActiveSegment();
                    }
                    else
                    {
                        for (int i = 0, ic = unit.GetGunnerCount(); i < ic; ++i)
                        {
                            var g = unit.GetGunner(i);
                            if (g == null || (g != this && g.gunnerInfo.masterGunner != serverWeapon.weaponId))
                                continue;

                            if (!g.serverWeapon.IsReloading() && g.CurrentCommand.IsValid() && g.serverWeapon.IsInRange(g.CurrentCommand.TargetUnit, g.CurrentCommand.TargetPoint))
                            {
                                canElevate = true;
                                elevationControlTarget = g.CurrentCommand.TargetUnit;
                                break;
                            }
                        }
                    }

                    if (canElevate && serverWeapon.IsArmed())
                    {
                        // The second argument is true for naval bombers and naval torpedo bombers.
                        driver.RequestElevation(driver.prototype.attackHeight, unit.aircraftType == AircraftType.NavalBomber || 
                            unit.aircraftType == AircraftType.NavalTorpedoBomber);
                    }
                    else
                    {
                        driver.RequestElevation(-1f);
                        elevationControlTarget = null;
                    }
                }
                else
                {
                    driver.RequestElevation(-1f);
                    elevationControlTarget = null;
                }
            }
        }
        else if (unit.aircraftType == AircraftType.EXTERNAL_AIR_SUPPORT_COUNT && unit.primaryGunner == this)
        {
            // For the EXTERNAL_AIR_SUPPORT_COUNT aircraft type, altitude follows the attack
            // geometry. Attack height is requested when the target is behind the shooter while the
            // shooter is ahead of the target. The target's height, or the driver's bottom if that
            // is higher, is requested when the target lies ahead. Elevation is released in the
            // other cases.
            var driver = unit.currentDriver;
            if (driver != null)
            {
                if (CanElevate())
                {
                    var target = currentCommand.TargetUnit;
                    if (target != null)
                    {
                        Vec2 seeker = unit.ServerPosition;
                        Angle seekerDir = unit.ServerYaw;
                        Vec2 target2 = target.ServerPosition;
                        Angle targetDir = target.ServerYaw;

                        Vec2 relPosition = target2 - seeker;
                        Vec2 relPositionInv = seeker - target2;

                        // Projection of the target's offset onto the shooter's heading; negative
                        // means the target is behind.
                        float projectionSeeker = Vec2.Dot(relPosition, seekerDir.ToDir());
                        // Projection of the shooter's offset onto the target's heading; positive
                        // means the shooter is ahead of the target.
                        float projectionTarget = Vec2.Dot(relPositionInv, targetDir.ToDir());

                        // Use desirable elevation that conforms with forward and backward attack runs
                        if (projectionSeeker < 0)
                        {
                            if (projectionTarget > 0)
                            {
                                driver.RequestElevation(driver.prototype.attackHeight);
                            }
                            else
                            {
                                driver.RequestElevation(-1f);
                            }
                        }
                        else
                        {
                            // With respect to GradualObstacles
                            driver.RequestElevation(Mathf.Max(currentCommand.TargetUnit.ServerPosition.y, driver.prototype.bottom));
                        }
                    }
                    else
                        driver.RequestElevation(-1f);
                }
                else
                    driver.RequestElevation(-1f);
            }
        }

        // The limitation check applies only to gunner-authority commands, so unit orders can still
        // claim the driver on an idle unit holding position.
        if (GetAuthorizedControl(currentCommand.authority == CommandAuthority.Gunner) == null)
        {
            var driver = unit.currentDriver;

            // Any move detour this gunner placed earlier is withdrawn while it lacks control.
            if (driver != null)
                driver.RevokeMoveDetour(this);

            if (unit.primaryGunner == this && driver != null)
            {
                if (currentCommand.IsValid())
                {
                    bool turretCanTurn = CanTurretHandleTarget(currentCommand.TargetPoint);

                    // A turret that reaches the target only keeps the current detour, without
                    // alignment checks. Otherwise the unit must turn, through a move for unit
                    // orders or a detour for the gunner's own choices.
                    if (!driver.IsBusyWithOther(this))
                    {
                        if (turretCanTurn)
                        {
                            driver.UpdateDetour(this, CommandFlags.SkipAlignmentCheck);
                        }
                        else
                        {
                            CommandFlags flags = CommandFlags.IgnoreForcedDirection;

                            if (currentCommand.authority == CommandAuthority.Unit)
                            {
                                if (currentCommand.IsAttackingPoint())
                                    driver.RequestMove(new UnitCommand() { commandType = UnitCommandType.AttackGroundAlignOnly, flags = flags, targetPoint = currentCommand.TargetPoint, arrivalTolerance = GetArrivalTolerance(), alignmentTolerance = gunnerInfo.alignmentTolerance }, unit);
                                else
                                    driver.RequestMove(new UnitCommand() { commandType = UnitCommandType.AttackUnitAlignOnly, flags = flags, targetUnit = currentCommand.TargetUnit, arrivalTolerance = GetArrivalTolerance(), alignmentTolerance = gunnerInfo.alignmentTolerance }, unit);
                            }
                            else
                            {
                                if (currentCommand.IsAttackingPoint())
                                    driver.RequestDetour(new UnitCommand() { commandType = UnitCommandType.AttackGroundAlignOnly, flags = flags, targetPoint = currentCommand.TargetPoint, arrivalTolerance = GetArrivalTolerance(), alignmentTolerance = gunnerInfo.alignmentTolerance }, this);
                                else
                                    driver.RequestDetour(new UnitCommand() { commandType = UnitCommandType.AttackUnitAlignOnly, flags = flags, targetUnit = currentCommand.TargetUnit, arrivalTolerance = GetArrivalTolerance(), alignmentTolerance = gunnerInfo.alignmentTolerance }, this);
                            }
                        }
                    }
                }
                else
                {
                    // The primary gunner without a valid command withdraws its detour.
                    driver.RevokeDetour(this);
                }
            }

            return;
        }

        if (currentCommand.IsValid())
        {
            UnitCommandType uct;
            CommandFlags flags = CommandFlags.None;

            // Execute-style supply and repair commands keep their own type when the target's model
            // has engineer positions. Otherwise they fall back to an aligned unit attack so the
            // unit still approaches.
            if (currentCommand.CommandType == UnitCommandType.ExecuteRepair ||
                currentCommand.CommandType == UnitCommandType.ExecuteAmmoResupply ||
                currentCommand.CommandType == UnitCommandType.ExecuteFuelResupply ||
                currentCommand.CommandType == UnitCommandType.ExecuteMedicineHeal)
            {
                ServerModel targetModel = currentCommand.TargetUnit.serverModel;

                if (targetModel != null && targetModel.engineerTransforms.Count > 0)
                {
                    // Make sure that we get the right movement command
                    uct = currentCommand.CommandType;
                }
                else
                {
                    // Making do with the supply transform, or we'll be just sitting around doing nothing
                    uct = UnitCommandType.AttackUnitAligned;
                }
            }
            else
            {
                bool turretCanTurn = CanTurretHandleTarget(currentCommand.TargetPoint);

                // Turret-capable and SubUnitOffset gunners use full attack commands. Others get
                // align-only variants, with IgnoreForcedDirection added.
                uct = turretCanTurn || gunnerInfo.targetingMode == TargetingMode.SubUnitOffset ? (currentCommand.IsAttackingPoint() ? UnitCommandType.AttackGround : UnitCommandType.AttackUnit) : (currentCommand.IsAttackingPoint() ? UnitCommandType.AttackGroundAlignOnly : UnitCommandType.AttackUnitAlignOnly);

                if (!turretCanTurn)
                {
                    flags |= CommandFlags.IgnoreForcedDirection;
                }
            }

            if (currentCommand.authority == CommandAuthority.Unit)
            {
                // Unit orders go through RequestMove and carry the original order's group and
                // offset.
                if (currentCommand.IsAttackingPoint())
                    authorizedDriver.RequestMove(new UnitCommand() { commandType = uct, flags = flags, targetPoint = currentCommand.TargetPoint, arrivalTolerance = GetArrivalTolerance(), alignmentTolerance = gunnerInfo.alignmentTolerance, group = currentCommand.Command.group, offset = currentCommand.Command.offset }, unit);
                else
                {
                    // Compensate command deficiency caused by unit attack offsets to chase targets that have incorrect ServerPosition of units
                    if (IsShootableUnit(currentCommand.TargetUnit, true))
                        authorizedDriver.RequestMove(new UnitCommand() { commandType = uct, flags = flags, targetUnit = currentCommand.TargetUnit, arrivalTolerance = GetArrivalTolerance(), alignmentTolerance = gunnerInfo.alignmentTolerance, group = currentCommand.Command.group, offset = currentCommand.Command.offset }, unit);
                    else
                    {
                        // A target without line of sight is approached by moving to a point
                        // outside its building window at approach fighting range, with an arrival
                        // tolerance of 1.
                        Vector3 targetPoint = GetNonShootableTarget(currentCommand.TargetUnit);
                        authorizedDriver.RequestMove(new UnitCommand() { commandType = UnitCommandType.MoveToPoint, flags = flags, targetPoint = targetPoint, arrivalTolerance = 1f, alignmentTolerance = gunnerInfo.alignmentTolerance, group = currentCommand.Command.group, offset = currentCommand.Command.offset }, unit);
                    }
                }
            }
            else
            {
                if (currentCommand.IsAttackingPoint())
                    authorizedDriver.RequestDetour(new UnitCommand() { commandType = uct, flags = flags, targetPoint = currentCommand.TargetPoint, arrivalTolerance = GetArrivalTolerance(), alignmentTolerance = gunnerInfo.alignmentTolerance }, this);
                else
                {
                    // Compensate command deficiency caused by unit attack offsets to chase targets that have incorrect ServerPosition of units
                    if (IsShootableUnit(currentCommand.TargetUnit, true))
                        authorizedDriver.RequestDetour(new UnitCommand() { commandType = uct, flags = flags, targetUnit = currentCommand.TargetUnit, arrivalTolerance = GetArrivalTolerance(), alignmentTolerance = gunnerInfo.alignmentTolerance }, this);
                    else
                    {
                        Vector3 targetPoint = GetNonShootableTarget(currentCommand.TargetUnit);
                        authorizedDriver.RequestDetour(new UnitCommand() { commandType = UnitCommandType.MoveToPoint, flags = flags, targetPoint = targetPoint, arrivalTolerance = 1f, alignmentTolerance = gunnerInfo.alignmentTolerance }, this);
                    }
                }
            }
        }
        else
        {
            // An invalid command withdraws this gunner's detour.
            authorizedDriver.RevokeDetour(this);
        }
    }

    /// <summary>
    /// Returns the target's position unless it has building window info. In that case the point is
    /// moved out along the window direction by GetApproachFightingRange.
    /// </summary>
    private Vector3 GetNonShootableTarget(ServerUnit target)
    {
        Vector3 sightBlockersPosition = target.ServerPosition;

        var toTarget = Vec2.forward;
        if (target.GetBuildingWindowInfo(ref sightBlockersPosition, ref toTarget))
        {
            sightBlockersPosition = sightBlockersPosition + (Vector3)(toTarget * GetApproachFightingRange());
        }

        return sightBlockersPosition;
    }
    
    internal float GetApproachMinRange()
    {
        // Point 35 percent of the way from min to max range. With min 50 and max 400 this is 50 +
        // 350 × 0.35 = 172.5.
        return GetMinRange() + (GetMaxRange() - GetMinRange()) * 0.35f;
    }

    internal float GetApproachFightingRange()
    {
        // Midpoint of the range band. With min 50 and max 400 this is 225.
        return GetMinRange() + (GetMaxRange() - GetMinRange()) * 0.5f;
    }

    /// <summary>
    /// Defensive units without a master unit pick a new random idle offset within plus or minus 20
    /// degrees every 5 to 10 seconds. All other units hold a zero offset.
    /// </summary>
    private void UpdateTurretIdle()
    {
        bool relaxed = unit.state.behaviour == UnitState.Behaviour.Defensive && !unit.HasMasterUnit();

        if (!relaxed)
        {
            idleTurnAngleOffset = 0f;
            return;
        }

        float currentTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;

        if (currentTime > nextIdleTurnTime)
        {
            float turnAngle = externalRotationLimit;
            float timeFrom = 5f;
            float timeTo = 10f;

            idleTurnAngleOffset = Kite.ServerRandom.Range(-turnAngle, turnAngle);
            nextIdleTurnTime = currentTime + Kite.ServerRandom.Range(timeFrom, timeTo);
        }
    }

    private void TurnTowardsTarget()
    {
        // Without a command, the wanted yaw is baseRotation plus the idle offset when
        // resetPassiveHeading is set. Otherwise it is the current turret direction, so the turret
        // stays where it is.
        Angle desiredTurretYaw = Angle.FromDegrees(gunnerInfo.resetPassiveHeading ? gunnerInfo.baseRotation + idleTurnAngleOffset : serverWeapon.turretDir.degrees);

        if (CurrentCommand.IsValid())
        {
            Vector3 targetPoint = CurrentCommand.TargetPoint;
            Vector3 pivotPoint = GetAimPivot();

            // Target direction from the aim pivot, made relative to the unit's yaw, because turret
            // angles are local.
            desiredTurretYaw = Angle.FromDir(targetPoint - pivotPoint) - unit.ServerYaw;
            serverWeapon.ElevateTo(targetPoint);

            initialState = false;
        }
        else if (gunnerInfo.resetPassiveHeading || !unit.state.deployed || initialState)
        {
            // Idle gunners that reset their heading, undeployed gunners and gunners still in their
            // initial state drop to rest elevation.
            serverWeapon.ResetElevation();

            initialState = true;
        }

        // Gun | Turret should operate by local coordinate

        if (HasTurret() && !turretOverride)
        {
            // Only the turret limits are applied here, not the exclusion zones.
            ClampAngleToLimits(ref desiredTurretYaw);

            TurnTurretTo(desiredTurretYaw);
        }

        // Cleared on every call, so a turn made on this turret's behalf suppresses only one of its
        // own turns.
        turretOverride = false;
    }

    /// <summary>
    /// Clamps a relative angle to the turret arc. A normal arc clamps directly. In a wrapped arc,
    /// an angle in the gap snaps to the nearer edge by comparing it with the gap's centre: with
    /// left 150 and right -150, an angle of 10 is above the centre 0 and goes to 150.
    /// </summary>
    void ClampAngleToLimits(ref Angle angle)
    {
        float left = 0;
        float right = 0;

        // Clamp the angle to turret limits

        if (this.GetTurretLimits(ref left, ref right))
        {
            if (left < right)
            {
                angle = Angle.FromDegrees(Mathf.Clamp(angle.degrees, left, right));
            }
            else if (angle.degrees < left && angle.degrees > right)
            {
                float center = (left + right) * 0.5f;
                angle = Angle.FromDegrees(angle.degrees > center ? left : right);
            }
        }
    }

    void ClampAngleToLimitsWithExclusion(ref Angle angle)
    {
        ClampAngleToLimitsWithExclusion(ref angle, gunnerInfo, unit.crewManager);
    }

    /// <summary>
    /// Same clamp as ClampAngleToLimits, but based on the given properties and crew manager. It
    /// then pushes an angle inside the exclusion sector out to its nearer edge: with exclusion -30
    /// to 30, an angle of 10 moves to 30.
    /// </summary>
    internal static void ClampAngleToLimitsWithExclusion(ref Angle angle, GunnerProperties gunnerInfo, CrewManager crewManager)
    {
        float left = 0;
        float right = 0;

        // Clamp the angle to turret limits

        if (GetTurretLimits(gunnerInfo, crewManager, ref left, ref right))
        {
            if (left < right)
            {
                angle = Angle.FromDegrees(Mathf.Clamp(angle.degrees, left, right));
            }
            else if (angle.degrees < left && angle.degrees > right)
            {
                float center = (left + right) * 0.5f;
                angle = Angle.FromDegrees(angle.degrees > center ? left : right);
            }
        }

        if (GetTurretExclusion(gunnerInfo, ref left, ref right))
        {
            float center = (left + right) * 0.5f;

            // Check if it's possible to stop using exclusion

            if (angle.degrees > left && angle.degrees < right)
            {
                angle = Angle.FromDegrees(angle.degrees < center ? left : right);
            }
        }
    }

    /// <summary>
    /// Accelerates toward full speed while the remaining angle exceeds the stopping distance from
    /// GetAccelerationRange, and otherwise decelerates toward zero. Under 0.1 degrees it stops at
    /// once. Speed changes by turretAcceleration × 0.05 per call. With limits, the direction flips
    /// when going the short way would cross the blocked sector.
    /// </summary>
    private void CalculateTurnSpeed(float currentDegrees, float desiredDegrees)
    {
        float delta = Mathf.Abs(desiredDegrees - currentDegrees);

        if (delta < 0.1f)
        {
            currentTurnSpeed = 0;
        }
        else if (DriverBase.GetAccelerationRange(currentTurnSpeed, 0, gunnerInfo.turretAcceleration) < delta)
        {
            float turretSpeed = GetMaxTurretSpeed();

            if (currentDegrees < desiredDegrees)
            {
                float left = 0, right = 0, dir = 1;

                if (this.GetTurretLimits(ref left, ref right))
                {
                    // Half the width of the blocked sector. Limits of -120 and 120 leave 360 - 120
                    // - 120 = 120 degrees blocked, so this gives 60. For wrapped limits, left
                    // minus right is the blocked width.
                    float restrictionRange = left < right ? 0.5f * (360f - right + left) : 0.5f * (left - right);

                    // if right + restriction goes beyond end of restriction region

                    if (right + restrictionRange > currentDegrees && desiredDegrees > right)
                    {
                        // Turning positive would pass the right limit into the blocked sector, so
                        // the turret goes the long way round instead.
                        dir = -1f;
                    }
                }

                currentTurnSpeed = Mathf.MoveTowards(currentTurnSpeed, dir * turretSpeed, gunnerInfo.turretAcceleration * 0.05f);
            }
            else
            {
                float left = 0, right = 0, dir = -1f;

                if (this.GetTurretLimits(ref left, ref right))
                {
                    float restrictionRange = left < right ? 0.5f * (360f - right + left) : 0.5f * (left - right);

                    // if left - restriction goes beyond end of restriction region

                    if (left - restrictionRange < currentDegrees && desiredDegrees < left)
                    {
                        // Mirror case: turning negative would pass the left limit into the blocked
                        // sector.
                        dir = 1f;
                    }
                }

                currentTurnSpeed = Mathf.MoveTowards(currentTurnSpeed, dir * turretSpeed, gunnerInfo.turretAcceleration * 0.05f);
            }
        }
        else
        {
            currentTurnSpeed = Mathf.MoveTowards(currentTurnSpeed, 0, gunnerInfo.turretAcceleration * 0.05f);
        }
    }

    /// <summary>
    /// Without a crew member in the slot, or while undeployed, the turret drifts to
    /// transportRotation. A deployed turret whose crew does not limit rotation is instead left
    /// where it is. A slaved primary gunner forwards the request to its parent, minus its own
    /// baseRotation. Otherwise one 0.05 step of eased turn speed is applied.
    /// </summary>
    internal void TurnTurretTo(Angle desiredTurretDir, bool overrideTurret = false)
    {
        // Test if this gunner can actually turn
        if (!unit.crewManager.HasGunner(serverWeapon.weaponId) || !unit.state.deployed)
        {
            if (unit.state.deployed && !unit.crewManager.LimitsTurretRotation())
                return;

            // Default behaviour when no one is controlling the turret
            serverWeapon.turretDir = Angle.MoveTowards(serverWeapon.turretDir, Angle.FromDegrees(gunnerInfo.transportRotation), GetMaxTurretSpeed() * 0.05f);
            return;
        }


        // If this gunner is controlled by another gunner, let it handle it

        if (unit.primaryGunner == this && gunnerInfo.parentGunner >= 0)
        {
            Gunner parentGunner = unit.GetGunner(gunnerInfo.parentGunner);
            if (parentGunner != null && parentGunner != this)
            {
                parentGunner.TurnTurretTo(desiredTurretDir - Angle.FromDegrees(gunnerInfo.baseRotation), true);
                return;
            }
        }

        float turretYaw = serverWeapon.turretDir.degrees;

        float turnYaw = desiredTurretDir.degrees;

        // Unwraps the target by 360 degrees toward the nearer form. With the turret at 170 and a
        // target of -170, the target becomes 190, a 20-degree turn instead of 340.
        if (Mathf.Abs(turretYaw - (turnYaw - 360)) < Mathf.Abs(turretYaw - turnYaw))
            turnYaw -= 360;
        else if (Mathf.Abs(turretYaw - (turnYaw + 360)) < Mathf.Abs(turretYaw - turnYaw))
            turnYaw += 360;

        // When this gunner has no parent gunner and GameInput.b is set, the turn speed is worked
        // out toward GameInput.degree instead of the aim direction.
        if(unit.GetGunner(gunnerInfo.parentGunner) == null && GameInput.b)
        {
            CalculateTurnSpeed(turretYaw, GameInput.degree);
        }
        else
        {
            CalculateTurnSpeed(turretYaw, turnYaw);
        }

        serverWeapon.turretDir = serverWeapon.turretDir + Angle.FromDegrees(currentTurnSpeed * 0.05f);
        // Records whether this turn was made on behalf of another gunner, which suppresses this
        // gunner's own next turn.
        turretOverride = overrideTurret;
    }

    /// <summary>
    /// Base reload time, cut by the fire power skill percentage when the skill is available or the
    /// unit is an elite ground vehicle, and raised 10 percent for an incomplete crew. Deployed
    /// heavy guns with more than one crew member are cut again by the fast loading percentage. For
    /// example, 10 with 20 percent skill and an incomplete crew gives 10 × 0.8 × 1.1 = 8.8.
    /// </summary>
    internal float ReloadTime
    {
        get
        {
            float reload = weaponInfo.reloadTime;

            // Skill affects.

            if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.FirePower, unit.prototype.subtype) ||
                (unit.IsGroundVehicle() && unit.state.elite))
            {
                reload *= 1f - 0.01f * SkillSystemPrototype.instance.skillParams.firePower;
            }

            // Penalty for incomplete crews

            if (!unit.completelyCrewed)
                reload *= 1.1f;

            if (unit.prototype.auxType == AuxiliaryType.DeployedHeavyGun && unit.GetCrewNumber() > 1)
            {
                reload *= 1f - 0.01f * SkillSystemPrototype.instance.skillParams.supportGunnerFastLoading;
            }

            return reload;
        }
    }

    /// <summary>
    /// Time between shots, with the same skill cut and crew penalty as ReloadTime but no heavy gun
    /// bonus.
    /// </summary>
    internal float ReshotTime
    {
        get
        {
            float reshot = weaponInfo.reshotTime;

            // Skill affects

            if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.FirePower, unit.prototype.subtype) ||
                (unit.IsGroundVehicle() && unit.state.elite))
            {
                reshot *= 1f - 0.01f * SkillSystemPrototype.instance.skillParams.firePower;
            }

            // Penalty for incomplete crews

            if (!unit.completelyCrewed)
                reshot *= 1.1f;

            return reshot;
        }
    }

    /// <summary>
    /// Aim scatter, cut by the weapon training percentage when the skill is available or the unit
    /// is an elite ground vehicle. For example, scatter 20 with 25 percent becomes 15.
    /// </summary>
    internal float Scatter
    {
        get
        {
            float scatter = weaponInfo.scatter;

            // Skill affects

            if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.HandheldWeaponTraining, unit.prototype.subtype) ||
                (unit.IsGroundVehicle() && unit.state.elite))
            {
                return scatter * (1f - 0.01f * DamageSystemPrototype.instance.scatterDecreaseOfWeaponTraining);
            }

            return scatter;
        }
    }

    /// <summary>
    /// Leads only moving targets, and only when the projectile speed is known. Flight time is
    /// distance times invProjectileSpeed: for example, 300 units at 0.002 gives 0.6 seconds.
    /// </summary>
    internal static Vector3 GetPredictedTargetPosition(ServerUnit target, Vector3 shootPos, float invProjectileSpeed, float factor = 1f)
    {
        Vector3 position = target.ServerPosition;

        if (invProjectileSpeed > 0)
        {
            DriverBase motor = target.currentDriver;

            if (motor != null && motor.IsInMotion())
            {
                float distance = (shootPos - position).magnitude;
                float hitTime = distance * invProjectileSpeed;

                return GetPredictedTargetPosition(target, motor, hitTime, factor);
            }
        }

        return position;
    }

    /// <summary>
    /// Offsets the position by velocity times hitTime, rotated by a predicted turn of half of
    /// hitTime times turning speed, in degrees. For ground units that angle is divided by the
    /// negated turn radius. Vertical speed adds height, and factor scales the whole offset.
    /// </summary>
    internal static Vector3 GetPredictedTargetPosition(ServerUnit target, DriverBase motor, float hitTime, float factor = 1f)
    {
        Vector3 position = target.ServerPosition;

        float predictedAngle = turnPredictionFactor * hitTime * motor.syncState.turningSpeed * Mathf.Rad2Deg;

        if (!target.IsAirborneAircraft())
            predictedAngle /= -motor.prototype.turnRadius;

        Vector3 hDelta = Vec2.Rotate(hitTime * motor.syncState.velocity, predictedAngle);
        float vDelta = hitTime * motor.syncState.verticalSpeed;

        position += (hDelta + Vector3.up * vDelta) * factor;

        return position;
    }
}
