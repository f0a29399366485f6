/*
 * Drives a prop's visible damage on the client. Init builds one entry per integrity level, with
 * the damage-model objects and effect attach points that the prop hierarchy's object names name.
 * OnClientDamage makes only the requested level's objects active and plays that level's effects.
 * It places a ground decal and, at the last level, starts a ruin animation. ClientUpdate must then
 * be called each frame: it grows the decal and moves or turns the wreck. It returns true while
 * either still needs more frames. Init has to run first, because the other methods index its
 * per-level lists.
 */
using System.Collections.Generic;
using Kite;
using UnityEngine;

public class PropDamageModel
{
    /// <summary>
    /// Picks what happens at the last level. Sink, SinkAndRise and Fall get movement in
    /// ClientUpdate. The other non-NoRuin modes only run the timer and reactivate the wreck.
    /// </summary>
    public enum RuinMode { NoRuin, Renderer, Model, Fall, Sink, SinkAndRise }
    /// <summary>
    /// Seconds over which a placed decal grows from 0.01 scale to full scale.
    /// </summary>
    private const float decalSpreadTime = 0.5f;
    private GameObject modelObject;
    private PropDestructionData destruction;
    /// <summary>
    /// Holds one list per integrity level. StartSinking and ClientUpdate treat index Count-2 as the
    /// wreck that sinks or falls, and Count-1 as the ruin that rises.
    /// </summary>
    internal List<List<GameObject>> damageModels;
    /// <summary>
    /// Transform that each level's transition effect is created at. It is the root unless an object
    /// name matches the effect's attach point.
    /// </summary>
    private List<Transform> transitionEffectPoints;
    private List<Transform> continuousEffectPoints;
    /// <summary>
    /// The continuous effect started for each level, or null. It is kept so the next damage call
    /// can stop it.
    /// </summary>
    private List<Effect> continuousEffects;

    /// <summary>
    /// StartEffect handles only Random (random yaw) and Directed (turned by the damage source).
    /// PlaceDecal handles only Directed. The others leave the rotation as created.
    /// </summary>
    public enum EffectOrientation { Default, Random, Directed, AlignWithTerrain }
    public class DamageEffectPair { }

    /// <summary>
    /// SkipEffects suppresses effects, the decal and the ruin animation, and leaves only the model
    /// switch. This class never tests Editor.
    /// </summary>
    [System.Flags]
    internal enum DamageFlags {
        None = 0,
        SkipEffects = 1,
        Editor = 2
    }

    /// <summary>
    /// destructionLevel must lie in 0..Count-1, since it indexes integrityLevels and the effect
    /// point lists directly. Returns true only when a decal was placed or the ruin animation
    /// started. Switching models alone returns false.
    /// </summary>
    internal bool OnClientDamage(Vec2 source, int destructionLevel,
        DamageFlags flags = DamageFlags.None)
    {
        bool hasDamageModel = false;
        bool didSomething = false;

        // Every level other than the requested one is deactivated. Every playing continuous effect
        // is stopped, including the requested level's effect from an earlier call.
        for (int i = 0, c = damageModels.Count; i < c; ++i) {
            bool isRequestedModel = i == destructionLevel;
            if (isRequestedModel)
                hasDamageModel = damageModels[i].Count > 0;

            for (int j = 0, cnt = damageModels[i].Count; j < cnt; ++j) {
                damageModels[i][j].SetActive(isRequestedModel);
            }

            if (continuousEffects[i] && continuousEffects[i].IsPlaying())
                continuousEffects[i].StopEffect(false);
        }

        bool hasAnyModel = true;

        // Without objects for this level, the root object stands in: it is shown at level 0 and
        // hidden at any other level. hasAnyModel false is then passed as the attach flag, so
        // effects are not attached to the hidden model.
        if (!hasDamageModel) {
            if (destructionLevel == 0)
                modelObject.SetActive(true);
            else
                modelObject.SetActive(false);

            hasAnyModel = false;
        }

        if ((flags & DamageFlags.SkipEffects) == 0 &&
            /**/ MonoBehaviourSingleton<EffectSystem>.instance)
        {
            StartEffect(source, destruction.integrityLevels[destructionLevel].transitionEffect,
                transitionEffectPoints[destructionLevel],
                hasAnyModel);
            // Stored so that the next OnClientDamage call can stop this effect.
            continuousEffects[destructionLevel] =
                StartEffect(source, destruction.integrityLevels[destructionLevel].continuousEffect,
                    continuousEffectPoints[destructionLevel],
                    hasAnyModel);
        }

        // Only counts as work when PlaceDecal returns true, that is, when this level's decal has
        // an effect prefab.
        if ((flags & DamageFlags.SkipEffects) == 0 &&
            /**/ MonoBehaviourSingleton<EffectSystem>.instance &&
             /**/ PlaceDecal(source, destruction.integrityLevels[destructionLevel].decal)) {
            didSomething = true;
        }

        // Runs only at the last level. With four integrity levels that is level 3, and a NoRuin
        // prop or SkipEffects flag skips it.
        if (destructionLevel == damageModels.Count - 1 &&
             /**/ destruction.ruinMode != RuinMode.NoRuin &&
             /**/ (flags & DamageFlags.SkipEffects) == 0)
        {
            StartSinking(source);
            didSomething = true;
        }

        return didSomething;
    }

    /// <summary>
    /// Returns null when the level has no effect prefab. Otherwise it creates the effect at link,
    /// and only Random and Directed change the rotation afterwards.
    /// </summary>
    private Effect StartEffect(Vec2 source, PropEffect effect, Transform link, bool attach)
    {
        if (!effect.effect)
            return null;

        Effect e_ = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(effect.effect, link,
            true, false, attach, false, true);

        if (e_) {
            if (effect.orientation == EffectOrientation.Random) {
                // The int overload of Random.Range excludes its maximum, so the extra yaw is a
                // whole degree from -180 to 179.
                e_.transform.localRotation =
                    Quaternion.AngleAxis(UnityEngine.Random.Range(-180, 180), Vector3.up) *
                     e_.transform.localRotation;
            }
            else if (effect.orientation == EffectOrientation.Directed) {
                // When the source sits on the model's position, the direction has zero length and
                // the effect keeps its created rotation.
                Vec2 dirToDamager = source - (Vec2)modelObject.transform.position;
                if (dirToDamager.sqrMagnitude > 0) {
                    // The angle between the damage direction and the model's forward axis, with
                    // 180 added through Angle.AddAngles.
                    float rotation = Angle.AddAngles(Angle.AngleBetween(dirToDamager.normalized,
                        (Vec2)(modelObject.transform.rotation * Vector3.forward)).degrees, 180);
                    e_.transform.localRotation = Quaternion.AngleAxis(rotation, Vector3.up) *
                                                 e_.transform.localRotation;
                }
            }
        }

        return e_;
    }

    /// <summary>
    /// Ruin timer length in seconds. ClientUpdate moves nothing until the timer is at or below
    /// fallStart. A Sink prop therefore waits 10 - 9.3 = 0.7 s before sinking. Fall sets the timer
    /// to 4.65, below 9.3, so it moves at once.
    /// </summary>
    private const float dieTime = 10;
    private const float fallStart = 9.3f;

    /// <summary>
    /// Returns false when the level has no decal effect. The effect prefab must carry a
    /// MaterialContainer, whose material becomes the decal. The decal is created at size*2, then
    /// shrunk to 0.01 with decalTimer reset, so ClientUpdate grows it back over decalSpreadTime.
    /// </summary>
    private bool PlaceDecal(Vec2 source, PropEffect effect)
    {
        if (!effect.effect)
            return false;

        //find settings

        Vector3 dP = TerrainManager.AlignToGround((Vec2)modelObject.transform.position);
        // Random yaw is the default. A Directed decal with a non-zero direction replaces it with
        // the direction toward the source.
        float rotation = UnityEngine.Random.Range(-180, 180);
        float size = effect.scale * effect.scaleFactor;
        if (effect.orientation == EffectOrientation.Directed) {
            decalStartPos = (Vec2)dP;
            Vec2 dirToShooter = source - (Vec2)modelObject.transform.position;
            if (dirToShooter.sqrMagnitude > 0) {
                dirToShooter.Normalize();
                rotation = Angle.FromDir(dirToShooter).degrees;
                // The decal slides half its size away from the source as it grows. For example,
                // with size 4 and the source along +x, the target is 2 units toward -x of the
                // ground point.
                decalTargetPos = decalStartPos - dirToShooter * size * 0.5f;
                directedDecal = true;
            }
        }

        //create decal

        Material decalMaterial =
            effect.effect.GetComponent<MaterialContainer>().material;
        ruinDecal = MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(
            decalMaterial, (Vec2)dP, rotation,
            size * 2, true, GameParams.EffectParams.propDecalLifeTime, true, false, true);
        ruinDecal.scale = Vector2.one * 0.01f;
        decalTimer = decalSpreadTime;
        return true;
    }

    /// <summary>
    /// For Sink modes this is the sink speed in units per second, starting at 1. For Fall it is the
    /// current fall angle in degrees, starting at 0.
    /// </summary>
    private float dieParam = 0;
    private const float dieSpeedAcceleration = 3;
    /// <summary>
    /// How far the ruin objects have already risen back toward their lowered start. It is capped at
    /// riseHeight.
    /// </summary>
    private float riseProgress = 0;
    private Vec2 dieAxis = Vec2.zero;
    /// <summary>
    /// Seconds left of the ruin animation. A value of zero or below means no animation is running.
    /// </summary>
    private float dieTimer = -1;

    private Decal2 ruinDecal = null;
    /// <summary>
    /// Seconds left of decal growth. A value of zero or below means the decal is at its final
    /// scale.
    /// </summary>
    private float decalTimer = -1;
    private Vec2 decalStartPos = Vec2.zero;
    private Vec2 decalTargetPos = Vec2.zero;
    private bool directedDecal = false;

    /// <summary>
    /// Creates exactly one entry per integrity level in every list, so list indexes match
    /// integrityLevels. Effect points default to the root. Only when includesDamage is set are
    /// names scanned. Otherwise the damage lists stay empty and OnClientDamage falls back to
    /// showing or hiding the root.
    /// </summary>
    public void Init(GameObject root, PropDestructionData destruction)
    {
        this.modelObject = root;
        this.destruction = destruction;
        damageModels = new List<List<GameObject>>();
        transitionEffectPoints = new List<Transform>();
        continuousEffectPoints = new List<Transform>();
        continuousEffects = new List<Effect>();

        int levels = destruction.integrityLevels.Length;
        for (int i = 0; i < levels; ++i) {
            damageModels.Add(new List<GameObject>());
            transitionEffectPoints.Add(root.transform);
            continuousEffectPoints.Add(root.transform);
            continuousEffects.Add(null);
        }

        if (destruction.includesDamage) {
            ScanDamageModels(root, damageModels, levels);
            ScanEffectPoints(root, levels);
        }
    }

    /// <summary>
    /// Walks the whole hierarchy depth first. Only objects with a MeshRenderer are sorted, and
    /// their children are always scanned as well. "normal" goes to level 0, "ruin" or "wreck" to
    /// the last level, and "damage0" plus two characters to that numbered level. For example, with
    /// 4 levels, "Wall_Damage01" gives substring "01" at pos+6, level 1, so it is added. "damage03"
    /// is dropped, because 3 is not below 3 and the last level is kept for ruins.
    /// </summary>
    public static void ScanDamageModels(GameObject root, List<List<GameObject>> models, int damageLevels)
    {
        MeshRenderer mf = root.GetComponent<MeshRenderer>();
        if (mf) {
            if (root.name.IndexOf("normal", System.StringComparison.InvariantCultureIgnoreCase) >= 0) {
                if (models.Count == 0) {
                    Debug.LogWarning("Prop " + root.name + "includes a normal model without prop setup");
                }
                else {
                    models[0].Add(root);
                }
            }
            else if (root.name.IndexOf("ruin", System.StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                     root.name.IndexOf("wreck", System.StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                if (models.Count < 2) {
                    Debug.LogWarning("Prop " + root.name + "includes a ruin model without prop setup");
                }
                else {
                    models[models.Count - 1].Add(root);
                }
            }
            else {
                int pos = root.name.IndexOf("damage0", System.StringComparison.InvariantCultureIgnoreCase);
                if (pos >= 0) {
                    int numPos = pos + 6;
                    int numLen = 2; //2 character code is expected
                    if (numPos + numLen <= root.name.Length) {
                        string numStr = root.name.Substring(numPos, numLen);
                        int level = 0;
                        if (int.TryParse(numStr, out level)) {
                            if (level < damageLevels - 1) {
                                //first "model" is for level 0, which is not tagged in model name
                                models[level].Add(root);
                            }
                        }
                    }
                }
            }
        }
        
        foreach (Transform t1 in root.transform)
        {
            ScanDamageModels(t1.gameObject, models, damageLevels);
        }
    }

    /// <summary>
    /// For each level, an object whose name contains that effect's attach point becomes the point.
    /// Parents are visited before children, so the last match in depth-first order wins. An empty
    /// attach point keeps the root.
    /// </summary>
    private void ScanEffectPoints(GameObject root, int damageLevels)
    {
        for (int i = 0; i < destruction.integrityLevels.Length; ++i) {
            if (destruction.integrityLevels[i].transitionEffect.attachPoint.Length > 0 &&
                /**/ root.name.IndexOf(destruction.integrityLevels[i].transitionEffect.attachPoint,
                    System.StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                transitionEffectPoints[i] = root.transform;
            }

            if (destruction.integrityLevels[i].continuousEffect.attachPoint.Length > 0 &&
                /**/ root.name.IndexOf(destruction.integrityLevels[i].continuousEffect.attachPoint,
                    System.StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                continuousEffectPoints[i] = root.transform;
            }
        }

        foreach (Transform t1 in root.transform) {
            ScanEffectPoints(t1.gameObject, damageLevels);
        }
    }

    /// <summary>
    /// Needs at least two levels, since it reads index Count-2. It restarts the wreck objects,
    /// which OnClientDamage just deactivated, and activates the root in both branches.
    /// </summary>
    private void StartSinking(Vec2 source)
    {
        dieTimer = dieTime;
        if (destruction.ruinMode == RuinMode.Fall) {
            dieParam = 0;
            // The fall turns about an axis perpendicular to the direction from the model to the
            // source.
            dieAxis = Vec2.Perpendicular((source - (Vec2)modelObject.transform.position).normalized);
            dieTimer = 4.65f;
        }
        else {
            dieParam = 1;
        }

        int wreckModelIndex = damageModels.Count - 2;
        if (damageModels[wreckModelIndex].Count > 0) {
            modelObject.SetActive(true);

            for (int i = 0, c = damageModels[wreckModelIndex].Count; i < c; ++i) {
                damageModels[wreckModelIndex][i].SetActive(true);
            }
        }
        else {
            modelObject.SetActive(true);
        }

        // The ruin objects are lowered by riseHeight here, so ClientUpdate can lift them back to
        // their authored height while the wreck sinks.
        if (destruction.ruinMode == RuinMode.SinkAndRise) {
            riseProgress = 0;

            int ruinModelIndex = damageModels.Count - 1;
            for (int i = 0, c = damageModels[ruinModelIndex].Count; i < c; ++i) {
                damageModels[ruinModelIndex][i].transform.position =
                    new Vector3(damageModels[ruinModelIndex][i].transform.position.x,
                        damageModels[ruinModelIndex][i].transform.position.y - destruction.riseHeight,
                        damageModels[ruinModelIndex][i].transform.position.z);
            }
        }
    }

    /// <summary>
    /// t is elapsed time, s the start value, e the change and d the duration. t is normalised by d
    /// and one of three quadratic pieces is evaluated. At t = 0 it returns s. At t/d = 0.5294 the
    /// first piece gives about s + e. The second piece then dips to s + 0.8888e and comes back up.
    /// At t = d the third piece gives about s + 0.99998e.
    /// </summary>
    internal static float FallWithBounceParameter(float t, float s, float e, float d)
    {
        if ((t = t / d) < 0.5294f)
            return e * (3.5679f * t * t) + s;
        if (t < 0.8823f)
            return e * (3.5679f * (t -= 0.7058f) * t + 0.8888f) + s;
        return e * (3.5679f * (t -= 0.9411f) * t + 0.9876f) + s;
    }

    /// <summary>
    /// Returns true while the decal is still spreading or the ruin timer is still running, so the
    /// caller knows to keep calling.
    /// </summary>
    internal bool ClientUpdate()
    {
        bool needAnimator = false;

        //update decal
        if (ruinDecal != null && decalTimer > 0) {
            decalTimer -= Time.deltaTime;
            // Square root of elapsed fraction, clamped to 0.01..1. With 0.25 s left of 0.5, 1 -
            // 0.5 = 0.5 gives scale ≈ 0.707, so growth is fast at first and slows.
            float ds = Mathf.Sqrt(Mathf.Clamp(1f - (decalTimer/decalSpreadTime), 0.01f, 1f));
            ruinDecal.scale = Vector2.one * ds;

            if (directedDecal) {
                ruinDecal.position = Vec2.Lerp(decalStartPos, decalTargetPos, ds);
            }

            if (decalTimer > 0)
                needAnimator = true;
        }

        if (dieTimer > 0) {
            dieTimer -= Time.deltaTime;

            // On expiry, Sink modes hide the wreck objects, or the root when there are none. Fall
            // leaves its last rotation in place.
            if (dieTimer <= 0) {
                //disable the wreck
                if (destruction.ruinMode == RuinMode.Sink ||
                     /**/ destruction.ruinMode == RuinMode.SinkAndRise) {
                    int wreckLevel = damageModels.Count - 2;
                    if (damageModels[wreckLevel].Count > 0) {
                        for (int i = 0, c = damageModels[wreckLevel].Count; i < c; ++i) {
                            damageModels[wreckLevel][i].SetActive(false);
                        }
                    }
                    else {
                        modelObject.SetActive(false);
                    }
                }
            }
            else {
                if (dieTimer <= fallStart) {
                    int wreckLevel = damageModels.Count - 2;
                    // The sink step is dieParam*deltaTime. dieParam then grows by 3 per second, so
                    // the speed climbs from 1 unit/s to 4 units/s after one second of sinking.
                    if (destruction.ruinMode == RuinMode.Sink ||
                         destruction.ruinMode == RuinMode.SinkAndRise) {
                        if (damageModels[wreckLevel].Count > 0) {
                            for (int i = 0, c = damageModels[wreckLevel].Count; i < c; ++i) {
                                damageModels[wreckLevel][i].transform.position =
                                    new Vector3(damageModels[wreckLevel][i].transform.position.x,
                                        damageModels[wreckLevel][i].transform.position.y -
                                         dieParam * Time.deltaTime,
                                        damageModels[wreckLevel][i].transform.position.z);
                            }
                        }
                        else {
                            modelObject.transform.position =
                                new Vector3(modelObject.transform.position.x, modelObject.transform.position.y -
                                     dieParam * Time.deltaTime,
                                    modelObject.transform.position.z);
                        }

                        if (destruction.ruinMode == RuinMode.SinkAndRise) {
                            int ruin = damageModels.Count - 1;
                            // The ruin rises at 1 unit per second, capped at riseHeight total.
                            // Only the difference from the previous frame is applied, so a
                            // riseHeight of 2 completes after 2 s of movement.
                            float choosenRise = Mathf.Min(riseProgress + Time.deltaTime, destruction.riseHeight);
                            for (int i = 0, c = damageModels[ruin].Count; i < c; ++i) {
                                damageModels[ruin][i].transform.position =
                                    new Vector3(damageModels[ruin][i].transform.position.x,
                                        damageModels[ruin][i].transform.position.y +
                                         choosenRise - riseProgress,
                                        damageModels[ruin][i].transform.position.z);
                            }

                            riseProgress = choosenRise;
                        }

                        dieParam += dieSpeedAcceleration * Time.deltaTime;
                    }
                    else if (destruction.ruinMode == RuinMode.Fall) {
                        // The curve runs from elapsed 0 to 4.65 s toward 90 degrees. Only the
                        // change since the previous frame (dieParam - p_) is applied, so rotations
                        // accumulate to the curve's value.
                        float p_ = dieParam;
                        dieParam = FallWithBounceParameter(4.65f - dieTimer, 0, 90f, 4.65f);

                        if (damageModels[wreckLevel].Count > 0) {
                            for (int i = 0, c = damageModels[wreckLevel].Count; i < c; ++i) {
                                damageModels[wreckLevel][i].transform.rotation =
                                    Quaternion.AngleAxis(dieParam - p_, dieAxis) * damageModels[wreckLevel][i].transform.rotation;
                            }
                        }
                        else {
                            modelObject.transform.rotation =
                                Quaternion.AngleAxis(dieParam - p_, dieAxis) * modelObject.transform.rotation;
                        }
                    }
                }

                // Set while the timer is still positive, including the wait before fallStart.
                needAnimator = true;
            }
        }

        return needAnimator;
    }
}
