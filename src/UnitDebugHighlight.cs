/*
 * Draws two debug circles around the Unit on the same GameObject while it is selected. The circles
 * use two LineRenderers on child objects created in Start: a red one at the unit's ground attack
 * range, or at the capture range when that range is zero, and a blue one at a fixed radius of 100.
 * Update rebuilds both circles every frame. Start must run before Update, because Update uses the
 * renderers without checking them.
 */
using UnityEngine;

public class UnitDebugHighlight : MonoBehaviour
{
    private Unit unit;
    private LineRenderer lineRenderer1;
    private LineRenderer lineRenderer2;

    /// <summary>
    /// Start later replaces unit with GetComponent&lt;Unit&gt;(), so the value passed here does not
    /// last.
    /// </summary>
    public UnitDebugHighlight(Unit owner)
    {
        unit = owner;
    }

    public void Start()
    {
        unit = GetComponent<Unit>();

        // Each renderer gets its own child object, because a GameObject can hold only one
        // LineRenderer.
        var target = new GameObject();
        target.transform.parent = unit.transform;
        lineRenderer1 = target.gameObject.AddComponent<LineRenderer>();
        lineRenderer1.sharedMaterial = MetaGameSingleton<InGameUI>.instance.rangeUiLineMaterial;
        lineRenderer1.startWidth = 0.5f;
        lineRenderer1.endWidth = 0.5f;
        lineRenderer1.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lineRenderer1.positionCount = 0;

        target = new GameObject();
        target.transform.parent = unit.transform;
        lineRenderer2 = target.gameObject.AddComponent<LineRenderer>();
        lineRenderer2.sharedMaterial = MetaGameSingleton<InGameUI>.instance.rangeUiLineMaterial;
        lineRenderer2.startWidth = 0.5f;
        lineRenderer2.endWidth = 0.5f;
        lineRenderer2.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lineRenderer2.positionCount = 0;

    }

    public void OnDisable()
    {
        // Guarded because the component can be disabled before Start has created the renderers.
        if (lineRenderer1)
            lineRenderer1.positionCount = 0;
        if (lineRenderer2)
            lineRenderer2.positionCount = 0;
    }

    public void Update()
    {
        // Cleared first, so the circles vanish on the same frame the unit is deselected.
        lineRenderer1.positionCount = 0;
        lineRenderer2.positionCount = 0;

        if (unit.isSelected == false)
            return;

        int NUM_SIDES = 60;
        // 60 sides make each step 6 degrees, about 0.1047 radians.
        float DELTA_THETA = (2.0f * Mathf.PI / NUM_SIDES);

        lineRenderer1.positionCount = NUM_SIDES + 1; // One more for the join
        // Reading .material gives this renderer its own material copy, so the tint leaves the
        // shared range material unchanged.
        lineRenderer1.material.SetColor("_TintColor", Color.red);

        var radius = unit.GetGroundAttackMaxRange();
        // Units with no ground attack range that can be captured in this mode show the capture
        // range instead.
        if (radius == 0 && unit.IsCaptureableInCurrentGameMode())
            radius = DamageSystemPrototype.instance.captureRange;

        int ptIndex = 0;
        // Runs from 0 to 60 inclusive, giving 61 points. The last point, at 2π, lands on the first
        // and closes the loop. Points sit 1 unit above the unit's position and are offset into
        // world coordinates.
        for (int ctr = 0; ctr <= NUM_SIDES; ctr++)
        {
            float theta = ctr * DELTA_THETA;
            Vector3 pt = new Vector3(radius * Mathf.Cos(theta), 1f, radius * Mathf.Sin(theta));
            pt += unit.transform.position;

            lineRenderer1.SetPosition(ptIndex++, pt);
        }

        lineRenderer2.positionCount = NUM_SIDES + 1; // One more for the join
        lineRenderer2.material.SetColor("_TintColor", Color.blue);

        // Fixed radius of 100 world units for the blue circle, whatever the unit type.
        radius = 100;

        ptIndex = 0;
        for (int ctr = 0; ctr <= NUM_SIDES; ctr++)
        {
            float theta = ctr * DELTA_THETA;
            Vector3 pt = new Vector3(radius * Mathf.Cos(theta), 1f, radius * Mathf.Sin(theta));
            pt += unit.transform.position;

            lineRenderer2.SetPosition(ptIndex++, pt);
        }
    }


}
