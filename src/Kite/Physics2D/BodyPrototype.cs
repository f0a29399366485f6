/*
 * Serializable inputs for a Body: shape, size, density, restitution and drag; density and drag are
 * multiplied by scalers that default to 0.0001 before use.
 */
using System;
using UnityEngine;

namespace Kite.Physics2D {
	[Serializable]
	public class BodyPrototype {
		public Shape.ShapeType shape;

		public float density;
		public float restitution;

		public float densityScaler = 0.0001f;
		public float dragScaler = 0.0001f;

		[Header("X: width, Z: length: shape dimensions and mass; Y: height: mass only")]
		public Vector3 size;

		[Header("Height of the body for drag cross section(e.g.: submerged part)")]
		public float dragHeight;

		public Vec2 dragCoefficient;
		public float radialDragCoefficient;
		public float steeringDragCoefficient;
	}
}
