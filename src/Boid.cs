/*
 * Simulates one member of a flock for each Move call. Each boid reads shared settings, the goal
 * position, avoidance nodes and its neighbour list from the Flock it was built with. It blends
 * several steering vectors into a heading, then turns and moves its Transform. AntiGoalNode
 * describes a disturbance point, tied either to a unit or to a fixed position, whose influence
 * falls off linearly to zero at its radius. CalcAntiGoal sums every node in the flock's list into
 * an avoidance vector and a speed multiplier. That multiplier also decides whether the boid is
 * fleeing, and fleeing stops both lounging and goal seeking.
 */
using UnityEngine;
using System.Collections.Generic;

public class AntiGoalNode
{
    public Vector3 position;
    public float significance;
    public float radius;
    /// <summary>
    /// lifeTime is fixed at construction; ResetLifeTimeAndSetPosition copies it back into
    /// currentLifeTime, which is otherwise not changed in this class.
    /// </summary>
    public readonly float lifeTime;
    public float currentLifeTime;
    public Unit unit;

    /// <summary>
    /// Radius, significance and lifetime come from the trample properties for the unit, and the
    /// node starts at the unit's server position so ResetLifeTimeAndSetPosition can later follow
    /// the same unit.
    /// </summary>
    public AntiGoalNode(Unit unit)
    {
        FlockTrampleProperties properties = FlockSystemPrototype.instance.GetFlockTrampleProperties( unit );
        position = unit.ServerPosition;
        significance = properties.significance;
        radius = properties.radius;
        lifeTime = properties.lifeTime;
        currentLifeTime = lifeTime;
        this.unit = unit;
    }

    /// <summary>
    /// Position-only variant: properties come from the trample type and unit stays null, so
    /// ResetLifeTimeAndSetPosition must not be called on nodes built this way.
    /// </summary>
    public AntiGoalNode(Vector3 position, FlockTrampleType ftt)
    {
        FlockTrampleProperties properties = FlockSystemPrototype.instance.GetFlockTrampleProperties( ftt );
        this.position = position;
        significance = properties.significance;
        radius = properties.radius;
        lifeTime = properties.lifeTime;
        currentLifeTime = lifeTime;
        this.unit = null;
    }

    public void ResetLifeTimeAndSetPosition()
    {
        currentLifeTime = lifeTime;
        position = unit.ServerPosition;
    }

    /// <summary>
    /// Returns the offset from the node to the boid, scaled by a factor that is 1 at the node and 0
    /// at radius. For example, radius 10 and a boid 4 away give factor 0.6, so the 4-unit offset
    /// comes back 2.4 long. Outside the radius the clamp makes it zero, and the result is not
    /// normalized.
    /// </summary>
    public Vector3 GetRelevantDirection(Vector3 boidPos)
    {
        Vector3 direction = boidPos - position;
        float distance = radius - Vector3.Distance( boidPos, position );
        float factor = distance / radius;
        factor = Mathf.Clamp01( factor );
        return direction * factor;
    }

    /// <summary>
    /// Same linear falloff applied to significance: with significance 2 and the boid halfway to the
    /// edge it returns 1.
    /// </summary>
    public float GetSpeedMultiplier(Vector3 boidPos)
    {
        float distance = radius - Vector3.Distance( boidPos, position );
        float factor = distance / radius;
        factor = Mathf.Clamp01( factor );
        return significance * factor;
    }
}

public class Boid
{
    /// <summary>
    /// These hold the last computed steering vectors; Cohesion, Separation and Alignment keep their
    /// previous values on frames where CalculateUncertainRules skips its random check.
    /// </summary>
    public Vector3 Cohesion;
    public Vector3 Separation;
    public Vector3 Alignment;
    public Vector3 Goal;
    public Vector3 AntiGoal;
    public Vector3 Direction;

    private Animator animator;
    private Vector3 bounding;
    private float rotationSpeed;
    /// <summary>
    /// Reset to 1 each frame and raised by nearby avoidance nodes; it scales both turning and
    /// forward speed, and a value above 1 means fleeing.
    /// </summary>
    private float speedMultiplierByFleeing;

    public bool lounging;

    /// <summary>
    /// Key passed to flock.flockGrid.GetNeighbours to get this boid's neighbour list.
    /// </summary>
    public int hash;

    protected bool fleeing;

    private Transform transform;
    private Flock flock;
    private float timeSpentLounging;
    private bool hasAnimator;

    public Boid(Flock flock, Transform transform)
    {
        this.flock = flock;
        this.transform = transform;
        this.animator = transform.GetComponent<Animator>();
        this.hasAnimator = animator != null && animator.runtimeAnimatorController != null;
        this.DesyncAnimator();
        rotationSpeed = flock.rotationSpeed;
    }

    public Vector3 Position
    {
        get { return transform.position; }
    }

    /// <summary>
    /// Restarts the current layer-0 state at a random normalized time so boids sharing a controller
    /// do not animate in lockstep.
    /// </summary>
    private void DesyncAnimator()
    {
        if(this.hasAnimator)
        {
            AnimatorStateInfo animatorStateInfo = animator.GetCurrentAnimatorStateInfo( 0 );
            animator.Play( animatorStateInfo.fullPathHash, -1, Random.Range( 0f, 1f ) );
        }
    }

    /// <summary>
    /// CalculateLounging runs before CalcAntiGoal, so it sees the fleeing flag from the previous
    /// frame. While lounging the boid neither steers nor moves, but the animation variation still
    /// changes.
    /// </summary>
    public void Move()
    {
        this.CalculateLounging();
        this.CalcAntiGoal();

        if(!lounging)
        {
            this.CalculateCertainRules();
            this.CalculateUncertainRules();
            this.Rotate();
            this.Translate();
        }

        if(this.hasAnimator)
        {
            this.ChangeAnimationVariation();
        }
    }

    private void ChangeAnimationVariation()
    {
        // Each frame, with probability animChangeProbability, picks a new value for the animator's
        // random parameter.
        if(Random.Range( 0f, 1f ) < flock.animChangeProbability)
        {
            this.animator.SetFloat( "random", Random.Range( 0f, 1f ) );
        }
    }

    /// <summary>
    /// A fleeing boid stops lounging at once. A lounging boid accumulates time until it exceeds
    /// loungeTime, then resets the timer and returns to the standard animation. A moving boid
    /// starts lounging with probability loungeProbability per frame.
    /// </summary>
    private void CalculateLounging()
    {
        if(fleeing)
        {
            this.lounging = false;
            return;
        }

        if(this.lounging)
        {
            this.timeSpentLounging += Time.deltaTime;
            if(flock.loungeTime < this.timeSpentLounging)
            {
                this.timeSpentLounging = 0.0f;
                this.lounging = false;

                if(this.hasAnimator)
                {
                    this.animator.SetTrigger( "standard" );
                }
            }
        }
        else if(Random.Range( 0f, 1f ) < flock.loungeProbability)
        {
            this.lounging = true;

            if(this.hasAnimator)
            {
                this.animator.SetTrigger( "lounge" );
            }
        }
    }

    private void CalculateCertainRules()
    {
        CalcGoal();

        if(flock.hardBounding)
            CalcHardBounding();
        else
            CalcBounding();
    }

    private void CalcGoal()
    {
        Goal = Vector3.zero;
        // Goal seeking is off while fleeing, and the goal vector has fixed length weights.goal
        // whatever the distance to the target.
        if(!fleeing && flock.followSpline)
        {
            Goal = flock.CurrentGoalPosition - Position;
            Goal = Goal.normalized * flock.weights.goal;
        }
    }

    private void CalcAntiGoal()
    {
        var oldFleeing = this.fleeing;
        AntiGoal = Vector3.zero;
        speedMultiplierByFleeing = 1f;
        foreach(AntiGoalNode trampleNode in flock.allAntiGoals)
        {
            this.AntiGoal += trampleNode.GetRelevantDirection( Position );
            this.speedMultiplierByFleeing += trampleNode.GetSpeedMultiplier( Position ) * flock.weights.flee;
        }

        // Normalizing the summed directions makes the avoidance strength depend only on
        // weights.antiGoal, not on how many nodes are near; with no node in range the sum stays
        // zero.
        this.AntiGoal = this.AntiGoal.normalized * flock.weights.antiGoal;

        // Each node in range adds its speed multiplier times weights.flee, so any positive
        // contribution pushes the total above 1 and turns fleeing on.
        this.fleeing = this.speedMultiplierByFleeing > 1.0f;

        // Animator triggers are sent only when the fleeing state flips, not every frame.
        if(oldFleeing != this.fleeing && this.hasAnimator)
        {
            if(this.fleeing && this.hasAnimator)
                this.animator.SetTrigger( "flee" );
            else
               this.animator.SetTrigger( "standard" );
        }
    }

    /// <summary>
    /// Soft bounds: on each axis the push is 1 at a face of the box and fades linearly to 0 at
    /// distances.boundingStart inside it. With boundingStart 5 and the boid 2 from the min x face,
    /// min.x is 1 - 0.4 = 0.6, pushing toward +x. The max face gives a negative push, and a nonzero
    /// min push wins over it.
    /// </summary>
    private void CalcBounding()
    {
        bounding = Vector3.zero;

        var min = (Position - flock.boundingBox.bounds.min) / flock.distances.boundingStart;
        min.x = 1f - (Mathf.Clamp01(min.x));
        min.y = 1f - (Mathf.Clamp01(min.y));
        min.z = 1f - (Mathf.Clamp01(min.z));

        var max = (flock.boundingBox.bounds.max - Position) / flock.distances.boundingStart;
        max.x = -(1f - (Mathf.Clamp01(max.x)));
        max.y = -(1f - (Mathf.Clamp01(max.y)));
        max.z = -(1f - (Mathf.Clamp01(max.z)));

        bounding.x = min.x != 0 ? min.x : max.x;
        // With followTerrain only the upper face counts on y, since the ground sets the height.
        bounding.y = min.y != 0 && !flock.followTerrain ? min.y : max.y;
        bounding.z = min.z != 0 ? min.z : max.z;

        bounding *= flock.weights.boundingWeight;
    }

    private void CalcHardBounding()
    {
        // Hard bounds clamp the position inside the box instead of steering.
        transform.position = new Vector3( Mathf.Clamp( Position.x, this.flock.boundingBox.bounds.min.x, this.flock.boundingBox.bounds.max.x ), Mathf.Clamp( Position.y, this.flock.boundingBox.bounds.min.y, this.flock.boundingBox.bounds.max.y ), Mathf.Clamp( Position.z, this.flock.boundingBox.bounds.min.z, this.flock.boundingBox.bounds.max.z ) );
    }

    /// <summary>
    /// Runs only with probability flockBehaviourProbability each frame.
    /// </summary>
    private void CalculateUncertainRules()
    {
        if(Random.Range( 0f, 1f ) < flock.flockBehaviourProbability)
        {
            Cohesion = Vector3.zero;
            Separation = Vector3.zero;
            Alignment = Vector3.zero;
            Vector3 position;
            Boid boid;

            List<Boid> neighbours = flock.flockGrid.GetNeighbours( hash );
            for(int i = 0; i < neighbours.Count; i++)
            {
                boid = neighbours[i];
                position = boid.Position;

                this.Alignment += boid.transform.forward;
                this.Cohesion += position;

                if(Vector3.Distance( position, this.Position ) < flock.distances.separation)
                {
                    this.Separation = this.Separation + (this.Position - position);
                }
            }

            // Cohesion points toward the neighbours' mean position with fixed length. Alignment is
            // the mean forward vector. Separation sums offsets away from neighbours closer than
            // distances.separation, so it grows with crowding and is not normalized.
            this.Cohesion = (this.Cohesion / (float) neighbours.Count - this.Position).normalized * flock.weights.cohesion;
            this.Alignment = this.Alignment / (float) neighbours.Count * flock.weights.aligment;
            this.Separation = this.Separation * flock.weights.separation;
        }
    }

    private void Rotate()
    {
        Direction = Alignment + Cohesion + Separation + Goal + AntiGoal + flock.wind + bounding;
        // With followTerrain the heading is kept horizontal; the zero check below keeps
        // LookRotation from getting a zero vector.
        if(flock.followTerrain)
            Direction.y = 0;

        if(Vector3.zero != Direction)
        {
            // The Slerp fraction scales with frame time and the flee multiplier, so a fleeing boid
            // turns faster.
            float speed = rotationSpeed * Time.deltaTime * flock.weights.speed * speedMultiplierByFleeing;
            transform.rotation = Quaternion.Slerp( transform.rotation, Quaternion.LookRotation( Direction ), speed );
        }
    }

    private void Translate()
    {
        // Moves along the boid's own forward axis, so course changes come only from Rotate.
        transform.Translate( new Vector3( 0, 0, flock.movementSpeed * Time.deltaTime * flock.weights.speed * speedMultiplierByFleeing ) );

        // Height is then snapped to the ground.
        if(flock.followTerrain)
            transform.position = TerrainManager.AlignToGround( transform.position );
    }
}
