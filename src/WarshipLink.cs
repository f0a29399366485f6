/*
 * Turns one ship's mode bitmask into a set of live behaviour handlers and runs them on the server.
 * Initialize builds at most one movement role, choosing Attacker first, then Avoider, then Escort,
 * and adds the FLAK, torpedo and carrier handlers independently. ServerUpdate ticks each built
 * handler and hands out consecutive sequence IDs through a shared counter, skipping the avoider.
 * CountSequences returns how many IDs one ServerUpdate call uses, so it is only meaningful after
 * Initialize.
 */
using UnityEngine;
using Kite;
using KiteSerializer;

/// <summary>
/// A structure instructing a Warship's behavior logic. Combines Protegé or Nemesis, Attacker/Escort/Avoider, AA-Handler, Torpedo Handler and Carrier.
/// Select one or more actions that the Warship is able to perform; the inspector will expose a suitable set of settings.
/// </summary>
[System.Serializable]
public class WarshipLink
{
    [Transient]
    public Unit ship;
    /// <summary>
    /// Copied from ship.serverUnit in Initialize and passed to every handler as the unit they
    /// control.
    /// </summary>
    internal ServerUnit server;
    /// <summary>
    /// Initialize can clear the Escort bit at runtime when no protege is set.
    /// </summary>
    [BitMask(typeof(WarshipMode))]
    public WarshipMode mode;
    /// <summary>
    /// Read only when Attacker and Support are both set (as the support unit) or on the Escort path
    /// (as the unit being escorted).
    /// </summary>
    [Transient, ConditionalHide("mode", HideInInspector = true, AutoLevel = true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = (int)(WarshipMode.Support | WarshipMode.Escort))]
    public Unit protege;
    [Transient, ConditionalHide("mode", HideInInspector = true, AutoLevel = true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = (int)WarshipMode.Escort)]
    public Unit backupProtege;
    [Transient, ConditionalHide("mode", HideInInspector = true, AutoLevel = true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = (int)WarshipMode.Escort)]
    public Unit nemesis;
    internal Escort escort;

    [ConditionalHide("mode", HideInInspector = true, AutoLevel = true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = (int)(WarshipMode.Attacker | WarshipMode.Escort))]
    public AttackerProperties attackerProperties;
    internal Attacker attacker;

    [ConditionalHide("mode", HideInInspector = true, AutoLevel = true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = (int)WarshipMode.Avoider)]
    public AvoiderProperties avoiderProperties;
    internal Avoider avoider;

    [ConditionalHide("mode", HideInInspector = true, AutoLevel = true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = (int)WarshipMode.FLAKHandler)]
    public FLAKHandlerProperties flakHandlerProperties;
    internal FLAKHandler flakHandler;

    [ConditionalHide("mode", HideInInspector = true, AutoLevel = true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = (int)WarshipMode.TorpedoHandler)]
    public TorpedoHandlerProperties torpedoHandlerProperties;
    internal TorpedoHandler torpedoHandler;

    [ConditionalHide("mode", HideInInspector = true, AutoLevel = true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = (int)WarshipMode.Carrier)]
    public DiveBomberProperties diveBomberProperties;
    [ConditionalHide("mode", HideInInspector = true, AutoLevel = true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = (int)WarshipMode.Carrier)]
    public TorpedoBomberProperties torpedoBomberProperties;
    [ConditionalHide("mode", HideInInspector = true, AutoLevel = true, ReferenceMode = ConditionMode.BitwiseOr, ReferenceValue = (int)WarshipMode.Carrier)]
    public FighterEscortProperties fighterEscortProperties;
    internal DiveBomberHandler diveBomberHandler;
    internal TorpedoBomberHandler torpedoBomberHandler;
    internal FighterEscortHandler fighterEscortHandler;

    /// <summary>
    /// The escort keeps within ±75 of its starting distance from the protege. For example, an
    /// escort starting 300 away gets a band from 225 to 375, with 75 passed as the last argument.
    /// </summary>
    private const float escortHalfRange = 75f;

    internal void Initialize()
    {
        // When ship is not set, no handler is built, so ServerUpdate does nothing and
        // CountSequences returns 0.
        if (ship)
        {
            server = ship.serverUnit;

            // Because of the else-if chain, a mode with both Attacker and Escort builds only the
            // Attacker, and Escort is then served only through attackerProperties.
            if (Utils.HasFlag(mode, WarshipMode.Attacker))
            {
                attacker = new Attacker();
                ServerUnit supportUnit = null;
                // Support has no effect by itself; it only supplies a support unit to the
                // Attacker, and null is passed without it.
                if (Utils.HasFlag(mode, WarshipMode.Support) && protege)
                {
                    supportUnit = protege.serverUnit;
                }
                attacker.ServerStart(server, supportUnit, attackerProperties);
            }
            else if (Utils.HasFlag(mode, WarshipMode.Avoider))
            {
                avoider = new Avoider();
                avoider.Initialize(server, avoiderProperties);
            }
            else if (Utils.HasFlag(mode, WarshipMode.Escort))
            {
                if (protege)
                {
                    ServerUnit protegeUnit = protege.serverUnit;
                    // ourPos and ourYaw belong to the protege, so angle is the escort's bearing
                    // measured from the protege's heading. For example, a ship directly off the
                    // protege's right side gives a bearing 90 degrees from its heading.
                    Vec2 ourPos = (Vec2)protegeUnit.ServerPosition;
                    Angle ourYaw = protegeUnit.ServerYaw;
                    Vec2 relPos = (Vec2)server.ServerPosition - ourPos;
                    float dist = relPos.magnitude;
                    Angle angle = Angle.FromDir(relPos) - ourYaw;
                    escort = new Escort();
                    // A single nemesis is wrapped in a one-element array; when no nemesis or
                    // server unit is present, null is passed.
                    escort.Initialize(server, protege.serverUnit, nemesis != null && nemesis.serverUnit != null ? new ServerUnit[] { nemesis.serverUnit } : null, angle, dist - escortHalfRange, dist + escortHalfRange, escortHalfRange);
                    escort.SetBackupAttack(attackerProperties);
                    if (backupProtege != null && backupProtege.serverUnit != null)
                        escort.SetBackupProtege(backupProtege.serverUnit);
                }
                else
                {
                    // With no protege, the Escort bit is cleared from this instance's mode and no
                    // escort is built.
                    mode &= (~WarshipMode.Escort);
                }
            }

            // These three checks are independent, so any of them can be combined with each other
            // and with the movement role above.
            if (Utils.HasFlag(mode, WarshipMode.FLAKHandler))
            {
                flakHandler = new FLAKHandler();
                flakHandler.ServerStart(server, flakHandlerProperties);
            }
            if (Utils.HasFlag(mode, WarshipMode.TorpedoHandler))
            {
                torpedoHandler = new TorpedoHandler();
                torpedoHandler.ServerStart(server, torpedoHandlerProperties);
            }
            if (Utils.HasFlag(mode, WarshipMode.Carrier))
            {
                // The Carrier flag always builds all three aircraft handlers together, each with
                // its own properties.
                diveBomberHandler = new DiveBomberHandler();
                torpedoBomberHandler = new TorpedoBomberHandler();
                fighterEscortHandler = new FighterEscortHandler();

                diveBomberHandler.ServerStart(server, diveBomberProperties);
                torpedoBomberHandler.ServerStart(server, torpedoBomberProperties);
                fighterEscortHandler.ServerStart(server, fighterEscortProperties);
            }
        }
    }

    /// <summary>
    /// Each built handler except the avoider takes the current sequenceId and then advances it by
    /// one, so the caller gets back the next free ID. For example, an Attacker with FLAK starting
    /// at 10 uses 10 and 11 and returns 12.
    /// </summary>
    internal void ServerUpdate(int frameId, ref int sequenceId)
    {
        if (attacker != null)
        {
            attacker.ServerUpdate(frameId, sequenceId);
            sequenceId++;
        }
        if (escort != null)
        {
            escort.ServerUpdate(frameId, sequenceId);
            sequenceId++;
        }
        if (avoider != null)
        {
            // The avoider takes no sequence ID, which matches its omission from CountSequences.
            avoider.ServerUpdate();
        }
        if (flakHandler != null)
        {
            flakHandler.ServerUpdate(frameId, sequenceId);
            sequenceId++;
        }
        if (torpedoHandler != null)
        {
            torpedoHandler.ServerUpdate(frameId, sequenceId);
            sequenceId++;
        }
        if (diveBomberHandler != null)
        {
            diveBomberHandler.ServerUpdate(frameId, sequenceId);
            sequenceId++;
        }
        if (torpedoBomberHandler != null)
        {
            torpedoBomberHandler.ServerUpdate(frameId, sequenceId);
            sequenceId++;
        }
        if (fighterEscortHandler != null)
        {
            fighterEscortHandler.ServerUpdate(frameId, sequenceId);
            sequenceId++;
        }
    }

    /// <summary>
    /// Call after Initialize. Determines the number of sequence IDs to allocate based on configured properties.
    /// </summary>
    /// <returns>The number of sequence IDs to allocate,
    /// or 0 if no sequence ID is required.</returns>
    internal int CountSequences()
    {
        // Adds one per built handler, in step with the increments in ServerUpdate; if a handler is
        // added or removed in one of the two methods, the other must change with it.
        int count = 0;

        if (attacker != null)
        {
            count += 1;
        }
        if (escort != null)
        {
            count += 1;
        }
        if (flakHandler != null)
        {
            count += 1;
        }
        if (torpedoHandler != null)
        {
            count += 1;
        }
        if (diveBomberHandler != null)
        {
            count += 1;
        }
        if (torpedoBomberHandler != null)
        {
            count += 1;
        }
        if (fighterEscortHandler != null)
        {
            count += 1;
        }

        return count;
    }
}
