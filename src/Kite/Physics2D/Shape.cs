/*
 * Abstract base for collision shapes, plus two tables indexed by ShapeType: one picks the
 * collision routine for a pair of bodies, and the other computes mass straight from a prototype.
 * Subclasses set shapeType in their constructors so the lookups land on the right entry.
 * Unsupported pairs return noContact and unsupported mass requests return 0.
 */
using UnityEngine;

namespace Kite.Physics2D {
    public abstract class Shape
	{
        /// <summary>
        /// This order is the row, column and array order of both tables, so reordering it changes
        /// which routine runs; COUNT has no entry.
        /// </summary>
        public enum ShapeType
        {
            None,
            Sphere,
            Box,
            Capsule,
            HalfSpace,

            COUNT
        }

		protected ShapeType shapeType;

		public abstract void Update(Vec2 center, Angle angle, Vector3 size);
		public abstract void Update(Vec2 center, Angle angle);

		public abstract float GetMass(float density);

		public abstract float GetMomentOfInertia(float density);



        //------ Factory methods --------
        internal delegate ContactManifold CollisionMethod(Body a, Body b);
		/// <summary>
		/// Rows are body a's shape and columns are body b's; the capsule-versus-sphere cell reuses
		/// the sphere-versus-capsule routine with the bodies swapped.
		/// </summary>
		private static CollisionMethod[,] collisionMethods = new CollisionMethod[,] {
			//other:    None,					Sphere,									Box,			Capsule,									Halfspace
			/*none*/	{DefaultCollision,		DefaultCollision,						DefaultCollision, DefaultCollision,							DefaultCollision},
			/*sphere*/	{DefaultCollision,		Sphere2D.CalculateSphereVSphereCollision, DefaultCollision, Sphere2D.CalculateSphereVCapsuleCollision, DefaultCollision},
			/*box*/		{DefaultCollision,		DefaultCollision,						DefaultCollision, DefaultCollision,							DefaultCollision},
			/*capsule*/	{DefaultCollision,		Sphere2D.CalculateCapsuleVSphereCollision, DefaultCollision, Capsule.CalculateCapsuleVCapsuleCollision, HalfSpace.CalculateCapsuleVHalfspaceCollision},
			/*halfspace*/{DefaultCollision,		DefaultCollision,						DefaultCollision, HalfSpace.CalculateHalfspaceVCapsuleCollision, DefaultCollision},
		};

		internal static ContactManifold DefaultCollision(Body a, Body b)
        {
            return ContactManifold.noContact;
		}

		internal static ContactManifold CalculateCollision(Body a, Body b)
		{
			// Example: a sphere (1) against a capsule (3) calls
			// CalculateSphereVCapsuleCollision(a, b).
			return collisionMethods[(int)a.shape.shapeType, (int)b.shape.shapeType](a, b);
		}


		internal delegate float MassRequestMethod(BodyPrototype bp);
		/// <summary>
		/// Indexed by bp.shape; it has five entries, one for each type before COUNT.
		/// </summary>
		private static MassRequestMethod[] massRequestMethods = {
			DefaultGetMass, //	None,
			Sphere2D.GetSphereMass, //Sphere,
			DefaultGetMass, //	Box,
			Capsule.GetCapsuleMass, //	Capsule,
			DefaultGetMass  //	HalfSpace
		};

        public static float GetMass(BodyPrototype bp)
        {
            return massRequestMethods[(int)bp.shape](bp);
		}

		public static float DefaultGetMass(BodyPrototype bp)
        {
            return 0.0f;
        }
		//------
	}
}
