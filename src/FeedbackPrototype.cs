/*
 * Holds designer-tuned values for hit and death feedback, player label offsets, minimap zeppelin
 * pulsing, camera control and unit formations, with separate naval sets for camera and formations.
 * At runtime the asset used is the one GameLogic holds, reached through the static instance
 * property, and callers read its nested serializable groups directly. Its only logic is
 * zoom-parameter interpolation and a lookup of explosion force by size.
 */
using UnityEngine;
using Kite;

public class FeedbackPrototype : ScriptableObject {

	/// <summary>
	/// Does not load anything itself; it returns whichever FeedbackPrototype GameLogic's instance
	/// references.
	/// </summary>
	public static FeedbackPrototype instance{ 
		get{ 
			return  GameLogic.instance.feedbackPrototype; 
		} 
	}

	[System.Serializable] public class InfantryEffects {
		public GameObject bloodEffect;
		public GameObject bloodSquirtEffect;
		public GameObject weldingEffect;
		public GameObject fuelLoadingEffect;
		public GameObject ammoLoadingEffect;
	}
	[Tooltip("Infantry effects")]
	public InfantryEffects infantyEffects;

	[Tooltip("Time in seconds to wait after ragdoll to start blood effects")]
	public float delayForBloodEffectsAfterRagdoll = 1.5f;

	[Tooltip("Ragdoll impulse given by the last bullet that hit")]
	public float ragdollDeathHitImpulse = 150f;
	[Tooltip("Ragdoll impulse given to died units in buildings")]
	public float ragdollDeathImpulseInBuildings = 30f;
	[Tooltip("Spread of the above ragdoll impulse")]
	public float ragdollImpulseSpread = 10f;

	/// <summary>
	/// Impulse magnitudes for each explosion size, read through GetExplosionForceStrength.
	/// </summary>
	[System.Serializable] public class ImpactForceStrengths {
		public float small;
		public float normal;
		public float big;
	}
	[Tooltip("Impact force strengths from projectile ground hits")]
	public ImpactForceStrengths exploisonForceStrengths;

	 [Tooltip("Parachute destroy time after landing")]
	public float parachuteDestroyTime = 20f;

  	[Tooltip("Upwards factor of impulse from projectile ground hit")]
	public float projectileHitUpwardsModifier = 0.5f;


  	[System.Serializable] public class UI {
		public bool pulseOwnZeppelins = false;

  		[Header("Player name label")]
		public Vector2 infantryPlayerNameLabelOffset = Vector2.zero;
		public Vector2 vehiclePlayerNameLabelOffset = Vector2.zero;
		public Vector2 buildingPlayerNameLabelOffset = Vector2.zero;

  		[Header("Zeppelin minimap icon")]
		public float zeppelinPulseFrequency = 1f;
		public float zeppelinPulseAmplitude = 0.5f;
		public bool pulseZeppelinIcon = true;
		public bool pulseZeppelinBracket = true;
	}
	public UI ui;


  	public WeaponPrototype helpCallingWeaponPrototype;



  	[System.Serializable] public class CameraParams {
		/// <summary>
		/// One set of zoom limits and speeds; Lerp blends two of these sets field by field.
		/// </summary>
		[System.Serializable] public struct ZoomParams {
			public float minDistance, maxDistance;
			public float panSpeedMultiplier;
			[Tooltip("How many mouse wheel \"ticks\" is needed to zoom fully from one end to the other.")]
			public float mouseZoomTicks;
			public float controllerZoomSpeed;

			/// <summary>
			/// Interpolates every field with Mathf.Lerp, which clamps t to 0..1. For example,
			/// halfway between the default basic and extended sets gives maxDistance 150 and
			/// mouseZoomTicks 6.5, while the other fields stay the same.
			/// </summary>
			public static ZoomParams Lerp (ZoomParams zp1, ZoomParams zp2, float t) {
				return new ZoomParams {
					minDistance = Mathf.Lerp(zp1.minDistance, zp2.minDistance, t),
					maxDistance = Mathf.Lerp(zp1.maxDistance, zp2.maxDistance, t),
					panSpeedMultiplier = Mathf.Lerp(zp1.panSpeedMultiplier, zp2.panSpeedMultiplier, t),
					mouseZoomTicks = Mathf.Lerp(zp1.mouseZoomTicks, zp2.mouseZoomTicks, t),
					controllerZoomSpeed = Mathf.Lerp(zp1.controllerZoomSpeed, zp2.controllerZoomSpeed, t)
				};
			}
		}

		[Header("Panning")]
		public float mousePanSpeed = 80;
		public float keyboardPanSpeed = 80;
		public float controllerPanSpeed = 50;
		public float controllerPanSpeedMinimapMode = 400;
		public float moveDecay = 10;

		[Header("Rotation")]
		[Tooltip("Rotation limit in Basic mode")]
		public float maxYaw = 75;
		public float mouseRotateSpeed = 0.1f;
		[Tooltip("Rotation speed in 360 degrees mode")]
		public float keyboardRotateSpeed = 60;
		[Tooltip("Rotation speed in 360 degrees mode")]
		public float controllerRotateSpeed = 60;
		public float rotateDecay = 6;
	
		[Header("Zoom")]
		public float zoomDecay = 10;
		[ReadOnly] public float defaultPitch = 45;
		[ReadOnly] public ZoomParams basicZoomParams = new ZoomParams {
			minDistance = 98,
			maxDistance = 140,
			panSpeedMultiplier = 1f,
			mouseZoomTicks = 6,
			controllerZoomSpeed = 0.8f
		};
		public ZoomParams extendedZoomParams = new ZoomParams {
			minDistance = 98,
			maxDistance = 160,
			panSpeedMultiplier = 1f,
			mouseZoomTicks = 7,
			controllerZoomSpeed = 0.8f
		};
	}
  	/// <summary>
  	/// Two independent copies that start from the same defaults; the naval one is edited on its
  	/// own.
  	/// </summary>
  	public CameraParams cameraParams, navalCameraParams;
  
  	[System.Serializable] public class FormationParams {
  		public float minimumDragLengthForFormations = 10f;
  		public float formationDragScaleFactor = 0.3f;
 		public int initialMaxUnitPerFormationRow = 10;
  		public int minimumUnitPerFormationRow = 2;
  		public float horizontalGapDistance = 11f;
  		public float verticalGapDistance = 11f;
  		public float combatVerticalGapDistance = 11f;
  		public float supportVerticalGapDistance = 11f;
  		public float infantryGapDistance = 2;
 	}
  	/// <summary>
  	/// Same layout as the camera settings: a general set and a naval set, each with its own values.
  	/// </summary>
  	public FormationParams formationParams, navalFormationParams;



	/// <summary>
	/// Maps a force size to its strength. It reads from the static instance rather than from this
	/// asset, and an enum value outside the three cases yields 0.
	/// </summary>
	internal float GetExplosionForceStrength( ExplosionForceType forceType ){
		var f =0f;
		switch(forceType){
		case ExplosionForceType.Small:
			f = instance.exploisonForceStrengths.small;
			break;
		case ExplosionForceType.Normal:
			f = instance.exploisonForceStrengths.normal;
			break;
		case ExplosionForceType.Big:
			f = instance.exploisonForceStrengths.big;
			break;
		}

		return f;
	}

}
