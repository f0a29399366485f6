using Kite;
using UnityEngine;

[System.Serializable]
public class AttackerProperties : WeaponHandlerProperties
{
    /// <summary>
    /// Indicates if this is the key target
    /// </summary>
    public bool keyTarget;

    /// <summary>
    /// The miminum required distance which the approach target should have changed position in order to update the approach location
    /// </summary>
    public float targetChangeThreshold;

    public float approachRange;

    /// <summary>
    /// Once the approach range is meet, this is the optimum approach range
    /// </summary>
    public float returnRange;

    /// <summary>
    /// The range of the collision avoider.
    /// </summary>
    public float avoidanceRange = 200;

   
}

/// <summary>
/// Weapon handler whose "shot" steers the host toward its target through AttackNavigation; it never
/// fires a weapon itself.
/// </summary>
public class Attacker : WeaponHandler
{
    private AttackerProperties properties;
    
    private ServerUnit target;

    private AttackNavigation navigation = new AttackNavigation();
    
    /// <summary>
    /// The reference unit may be null, in which case the approach goal is the target's own
    /// position.
    /// </summary>
    internal void ServerStart(ServerUnit host, ServerUnit reference, AttackerProperties properties)
    {
        ServerStart(host, properties);
        this.properties = properties;

        navigation.Initialize(host, reference, properties.avoidanceRange, properties.targetChangeThreshold, properties.approachRange, properties.returnRange, properties.keyTarget);
    }

    protected override void ServerUpdate()
    {
        // A dead target is dropped before the base update so a new one can be chosen on this same
        // tick.
        if (target != null && target.IsDeadOrDestroyed)
            target = null;

        if(target == null)
        {
            ResetShot();
        }

        // Navigation runs after target selection so it steers toward the target picked on this
        // tick.
        base.ServerUpdate();

        navigation.ServerUpdate();
    }

    protected override void OutOfSequenceServerUpdate()
    {
        navigation.ServerUpdate();
    }

    /// <summary>
    /// Shooting only records the target and hands it to navigation; no command is issued here.
    /// </summary>
    protected override void Shoot(ServerUnit target, Vector3 targetPoint, bool attack)
    {
        this.target = target;

        navigation.SetTarget(target);
    }

	protected override float GetPriorityModifier (WeaponHandler.FilterContext fc, ServerUnit target, ref Vec2 predictedPos)
	{
        return 1f;
    }

	/// <summary>
	/// Attack movement aims at the target's current position, with no lead prediction.
	/// </summary>
	internal override Vector3 GetPredictedTargetPosition (ServerUnit target, Vector3 shootPos)
	{
        return target.ServerPosition;
	}
}
