/*
 * Animates one tree falling or bending after an impact. AddImpact captures the tree's current
 * rotation and picks a random fall curve and spin speed from the TerrainManager parameters for the
 * fall category. It also computes a slope-aware target tilt and fires the contact and leaf
 * effects. Update then drives the pose from Time.time: it tilts the tree by the curve value times
 * the target angle while spinning it about world up, and returns true once the curve's duration
 * has elapsed. When the curve passes 0.95, the ground-hit effect fires once and the spin eases to
 * zero by the curve's end.
 */
using UnityEngine;
using System;
using Kite;

public class FallenTree {
	internal Tree tree;
	Vector3 fallDir;
	float fallStartTime;
	Quaternion initialRotation;
	AnimationCurve fallCurve;
	float treeHeight; // y

	/// <summary>
	/// Tilt in degrees reached when the curve hits 1: 90 on level ground, less when the ground
	/// ahead rises, more when it drops (see CalculateFallAngle).
	/// </summary>
	float targetAngle;
	/// <summary>
	/// Signed spin in degrees per second about world up; the current value decays from the initial
	/// one to zero after the bounce.
	/// </summary>
	float initialRotationSpeed;
	float currentRotationSpeed;

	float currentYaw;
	/// <summary>
	/// Frame of the last accepted impact; -1 lets the first AddImpact through as long as the frame
	/// count is not negative.
	/// </summary>
	int lastEffectFrame = -1;

	bool active;

	bool isBurntOrBurning;

	/// <summary>
	/// Set once the tree has hit the ground, or from the start for bend and shake falls; bounceTime
	/// holds the curve time of that moment and is -1 before it.
	/// </summary>
	bool hasBounced;
	float bounceTime = -1;

	/// <summary>
	/// Delegates to AddImpact, so a new tree starts active with its effects already fired.
	/// </summary>
	internal FallenTree(Tree tree, Vec2 fallDir, TerrainManager.FallCategory fall, bool isBurntOrBurning ) {
		this.tree = tree;
		this.isBurntOrBurning = isBurntOrBurning;
		AddImpact( fallDir, fall );
    }
    internal bool isActive { 
		get { 
			return active; 
		} 
	}


	/// <summary>
	/// Starts or restarts the fall from the tree's current rotation, so a second impact mid-fall
	/// continues from wherever the tree now leans. Returns false and changes nothing if an impact
	/// was already taken this frame; otherwise returns true.
	/// </summary>
	internal bool AddImpact( Vec2 fallDir , TerrainManager.FallCategory fall ){
		if (lastEffectFrame >= GameLogic.instance.frameCount){
			return false;
		}
		lastEffectFrame = GameLogic.instance.frameCount; // debounce
		active = true;

		this.fallDir = fallDir;


		fallStartTime = Time.time;
		// Captured before any tilt so Update can layer the fall and the spin on top of it.
		initialRotation = tree.transform.rotation;
		currentYaw = 0;


		TerrainManager.FallParameters fp = TerrainManager.Instance.GetTreeFallParameters( fall );

		// Random.Range with int bounds excludes the upper bound, so the index always falls inside
		// the curves array.
		fallCurve = fp.curves[UnityEngine.Random.Range (0, fp.curves.Length)];


		var treeRend = tree.GetComponentInChildren<MeshRenderer>();
		if ( !treeRend ){
			Debug.LogError ("No MeshRenderer on Tree " + tree.name, tree );
			// Returns before height, angle, spin and effects are set, leaving the values from the
			// previous impact (zeros on the first one).
			return true;
		}
		treeHeight = treeRend.bounds.size.y; // height measured in standing position

		targetAngle = CalculateFallAngle( fallDir );


		initialRotationSpeed = UnityEngine.Random.Range(fp.minRotationSpeed, fp.maxRotationSpeed);
		// Flips the spin direction with even odds.
		initialRotationSpeed = initialRotationSpeed * (UnityEngine.Random.Range(0f,1f) > 0.5f ? 1f : -1f);
		currentRotationSpeed = initialRotationSpeed;

        // Bent and shaken trees count as already bounced, so the spin starts slowing at once
        // and no ground-hit effect plays.
        if (fall >= TerrainManager.FallCategory.Bend) {
            hasBounced = true;
            bounceTime = 0f;
		}

		StartContactEffect();
		if (!isBurntOrBurning) {
			StartFallingLeavesEffect();
		}
		return true;
	}

	/// <summary>
	/// Derives the target tilt from the slope ahead. A point 0.6 tree heights out along fallDir is
	/// snapped to the ground, and the angle between the raw and grounded offsets from the base
	/// gives the slope. For example, ground 20° above the sample as seen from the base gives -20 +
	/// 90 = 70°, and ground 15° below gives 105°.
	/// </summary>
	float CalculateFallAngle( Vec2 fallDir ){
		
		var fallDirPos = tree.transform.position + (Vector3)fallDir.normalized * treeHeight * 0.6f;
		var fallGroundPos = TerrainManager.AlignToGround ( fallDirPos );

		var fallAngle = Vector3.Angle( fallDirPos - tree.transform.position , fallGroundPos - tree.transform.position );

		// make sure the angle is negative if going up because we might also be falling downwards
		if (fallGroundPos.y > tree.transform.position.y){
			fallAngle = fallAngle * -1;
		}

		fallAngle = fallAngle + 90; // to get from the standing tree angle to the fallen tree angle

		return fallAngle;
	}

	/// <summary>
	/// Plays a one-off effect at the trunk base, facing along the fall direction. Trees marked
	/// Disable get none, OnlyContact trees use the contact-only prefab, and all others use the
	/// variant with full sound.
	/// </summary>
	Effect StartContactEffect (){
		if(tree.trampleProperties.effectType == Tree.TrampleProperties.EffectType.Disable){
			return null;
		}
		var contactEffect = tree.trampleProperties.effectType == Tree.TrampleProperties.EffectType.OnlyContact ? TerrainManager.Instance.trampleProperties.treeContactEffectPrefab : TerrainManager.Instance.trampleProperties.treeContactEffectAllSoundPrefab;

		var pos = tree.transform.position;
		var rot = Quaternion.FromToRotation(Vector3.forward, this.fallDir);
		var eff = EffectSystem.instance.CreateEffect( contactEffect , pos , rot , autoDestroy:true );
		return eff;
	}

	/// <summary>
	/// Chooses the leaf-fall prefab by effect size, tree type and whether snow is on; any other
	/// tree type gets no effect. The effect is attached to the tree, so it follows the trunk as it
	/// tilts.
	/// </summary>
	Effect StartFallingLeavesEffect (){
		var contactEffect = (GameObject)null;

		if(tree.trampleProperties.effectSize == Tree.TrampleProperties.EffectSize.Small){
			if(tree.trampleProperties.effectType == Tree.TrampleProperties.EffectType.Normal){
				contactEffect = WeatherControl.Instance.enableSnow ? TerrainManager.Instance.trampleProperties.treeFallingLeavesNormalEffectWinterSmallPrefab : TerrainManager.Instance.trampleProperties.treeFallingLeavesNormalEffectSmallPrefab;
			}else if(tree.trampleProperties.effectType == Tree.TrampleProperties.EffectType.Bare){
				contactEffect = WeatherControl.Instance.enableSnow ? TerrainManager.Instance.trampleProperties.treeFallingLeavesBareEffectWinterSmallPrefab : TerrainManager.Instance.trampleProperties.treeFallingLeavesBareEffectSmallPrefab;
			}else if (tree.trampleProperties.effectType == Tree.TrampleProperties.EffectType.Pine) {
				contactEffect = WeatherControl.Instance.enableSnow ? TerrainManager.Instance.trampleProperties.treeFallingLeavesPineEffectWinterSmallPrefab : TerrainManager.Instance.trampleProperties.treeFallingLeavesPineEffectSmallPrefab;
			}else {
				return null;
			}
		}else if(tree.trampleProperties.effectSize == Tree.TrampleProperties.EffectSize.Normal){
			if(tree.trampleProperties.effectType == Tree.TrampleProperties.EffectType.Normal){
				contactEffect = WeatherControl.Instance.enableSnow ? TerrainManager.Instance.trampleProperties.treeFallingLeavesNormalEffectWinterPrefab : TerrainManager.Instance.trampleProperties.treeFallingLeavesNormalEffectPrefab;
			}else if(tree.trampleProperties.effectType == Tree.TrampleProperties.EffectType.Bare){
				contactEffect = WeatherControl.Instance.enableSnow ? TerrainManager.Instance.trampleProperties.treeFallingLeavesBareEffectWinterPrefab : TerrainManager.Instance.trampleProperties.treeFallingLeavesBareEffectPrefab;
			}else if (tree.trampleProperties.effectType == Tree.TrampleProperties.EffectType.Pine) {
				contactEffect = WeatherControl.Instance.enableSnow ? TerrainManager.Instance.trampleProperties.treeFallingLeavesPineEffectWinterPrefab : TerrainManager.Instance.trampleProperties.treeFallingLeavesPineEffectPrefab;
			}else {
				return null;
			}
		}

		var eff = EffectSystem.instance.CreateAttachedEffect( contactEffect , tree.transform , autoDestroy : true );

		if (eff != null){
			// Lifts the effect 0.6 tree heights up the trunk, into the crown.
			eff.transform.position += tree.transform.up * treeHeight * 0.6f;
		}

		return eff;
	}

	/// <summary>
	/// Uses the same size, type and snow table as the leaf effect, but picks the ground-hit
	/// prefabs. The effect is placed 0.6 heights along the already tilted trunk, near where the
	/// crown lands, and turned to the terrain normal sampled there.
	/// </summary>
	Effect StartGroundHitEffect(){
		var contactEffect = (GameObject)null;

		if(tree.trampleProperties.effectSize == Tree.TrampleProperties.EffectSize.Small){
			if(tree.trampleProperties.effectType == Tree.TrampleProperties.EffectType.Normal){
				contactEffect = WeatherControl.Instance.enableSnow ? TerrainManager.Instance.trampleProperties.treeGroundHitNormalEffectWinterSmallPrefab : TerrainManager.Instance.trampleProperties.treeGroundHitNormalEffectSmallPrefab;
			}else if(tree.trampleProperties.effectType == Tree.TrampleProperties.EffectType.Bare){
				contactEffect = WeatherControl.Instance.enableSnow ? TerrainManager.Instance.trampleProperties.treeGroundHitBareEffectWinterSmallPrefab : TerrainManager.Instance.trampleProperties.treeGroundHitBareEffectSmallPrefab;
			}else if (tree.trampleProperties.effectType == Tree.TrampleProperties.EffectType.Pine) {
				contactEffect = WeatherControl.Instance.enableSnow ? TerrainManager.Instance.trampleProperties.treeGroundHitPineEffectWinterSmallPrefab : TerrainManager.Instance.trampleProperties.treeGroundHitPineEffectSmallPrefab;
			}else {
				return null;
			}
		}else if(tree.trampleProperties.effectSize == Tree.TrampleProperties.EffectSize.Normal){
			if(tree.trampleProperties.effectType == Tree.TrampleProperties.EffectType.Normal){
				contactEffect = WeatherControl.Instance.enableSnow ? TerrainManager.Instance.trampleProperties.treeGroundHitNormalEffectWinterPrefab : TerrainManager.Instance.trampleProperties.treeGroundHitNormalEffectPrefab;
			}else if(tree.trampleProperties.effectType == Tree.TrampleProperties.EffectType.Bare){
				contactEffect = WeatherControl.Instance.enableSnow ? TerrainManager.Instance.trampleProperties.treeGroundHitBareEffectWinterPrefab : TerrainManager.Instance.trampleProperties.treeGroundHitBareEffectPrefab;
			}else if (tree.trampleProperties.effectType == Tree.TrampleProperties.EffectType.Pine) {
				contactEffect = WeatherControl.Instance.enableSnow ? TerrainManager.Instance.trampleProperties.treeGroundHitPineEffectWinterPrefab : TerrainManager.Instance.trampleProperties.treeGroundHitPineEffectPrefab;
			}else {
				return null;
			}
		}

		var pos = tree.transform.position + tree.transform.up * treeHeight * 0.6f;
		var rot = Quaternion.FromToRotation(Vector3.up, TerrainManager.Instance.SampleNormal(pos));
		var eff = EffectSystem.instance.CreateEffect( contactEffect , pos , rot , autoDestroy : true );
		return eff;
	}

	/// <summary>
	/// Duration is the length of the chosen curve; once past it the tree stops being active and
	/// keeps its last pose.
	/// </summary>
	internal bool Update(){ // returns true if done
		var duration = Utils.GetDuration(fallCurve);

        if (Time.time > fallStartTime + duration) {
			active = false;
			return true;
		}



		var responseTime = Time.time - fallStartTime;

		var falling = fallCurve.Evaluate( responseTime ); // from 0 for standing to 1 for fallen

		var targetRotAmount = falling * targetAngle;

		// Horizontal axis across the fall direction; rotating about it tilts the tree within the
		// vertical plane that holds fallDir.
		var fallRotAxis = Vector3.Cross(Vector3.up, fallDir);
		var fallRot = Quaternion.AngleAxis(targetRotAmount, fallRotAxis);


		currentYaw += currentRotationSpeed*Time.deltaTime;
		var yawRot = Quaternion.Euler(0, currentYaw, 0);
		// Order matters here: the yaw spins the original pose about world up first and the fall
		// tilt is applied after, so the spin never moves the fall axis.
		tree.transform.rotation = fallRot*yawRot*initialRotation;

		// The first frame the curve passes 0.95 counts as the ground hit; bent and shaken trees
		// skip this because hasBounced is already set.
		if ( falling > 0.95f && !hasBounced ){
			if (!isBurntOrBurning) {
				StartGroundHitEffect();
			}

			hasBounced = true;
			bounceTime = responseTime;
		}


		if(hasBounced){
			// The spin fades linearly over the time left after the bounce, and Mathf.Lerp clamps t
			// at 1. For example, with a duration of 3 s and a bounce at 1.5 s, t is 0.5 at 2.25 s
			// and the speed is half the initial speed.
			currentRotationSpeed = Mathf.Lerp(initialRotationSpeed,0,(responseTime-bounceTime)/(duration-bounceTime));
		}

		return false;
	}



}
