/*
 * Carries the details of one hit or other contact with props: where it happened, how wide it
 * reaches, and which kind of interaction it is. The first constructor describes a damaging impact
 * with an attacker. The second describes a damage-free interaction of a given class.
 */
using UnityEngine;
using Kite;
using Prop = PropObject;

internal struct InteractionInfo
{
    internal Vector3                    position;
    internal float                     radius;
    internal float                     damage;
    internal PropInteractionClass interactionClass;
    internal ServerUnit         attacker;
    internal ProjectileType     projectileType;
    internal DamageSystem.AttackerDirection direction;
    internal SpecialDamageType specialDamageType;

    /// <summary>
    /// Always sets the class to Impact and the direction to Side. The caller supplies the damage,
    /// the attacker and the projectile data.
    /// </summary>
    internal InteractionInfo(Vector3 position, float radius, float damage, ServerUnit attacker,
        ProjectileType projectileType, SpecialDamageType specialDamageType)
    {
        this.position = position;
        this.radius = radius;
        this.damage = damage;
        this.attacker = attacker;
        this.projectileType = projectileType;
        this.specialDamageType = specialDamageType;
        this.interactionClass = PropInteractionClass.Impact;
        this.direction = DamageSystem.AttackerDirection.Side;
    }
    /// <summary>
    /// Fills every field the caller does not give with a neutral default: zero damage, no attacker,
    /// Bullet and Normal. A struct constructor has to assign each field before it returns.
    /// </summary>
    internal InteractionInfo(Vector3 position, float radius, PropInteractionClass interaction)
    {
        this.position = position;
        this.radius = radius;
        this.interactionClass = interaction;
        this.damage = 0;
        this.attacker = null;
        this.projectileType = ProjectileType.Bullet;
        this.specialDamageType = SpecialDamageType.Normal;
        this.direction = DamageSystem.AttackerDirection.Side;
    }
}
