/*
 * Shows an on-screen table of GameLogic's active client units. CycleState steps through Off,
 * Simple and Full, and disables the component while Off so Unity stops calling OnGUI. Simple mode
 * draws only the total count. Full mode also walks every active unit on each OnGUI call and sorts
 * it into one of six categories. It tallies how many units are visible to the camera, visible to
 * the visibility system, and alive, then prints overall totals on the first row and one row per
 * category.
 */
using UnityEngine;
using System.Collections.Generic;

public class ActiveUnitsDebugUI : MonoBehaviourSingleton<ActiveUnitsDebugUI>
{
    /// <summary>
    /// Tally for one category, rebuilt from zero on every OnGUI call in Full mode.
    /// </summary>
    private class Record
    {
        public int sum = 0;
        public int visibleByCamera = 0;
        public int visibleByVisibilitySystem = 0;
        public int alive = 0;
        public string category = string.Empty;
    }

    private enum State
    {
        Off,
        Simple,
        Full,
    }

    private State state;
    private Texture2D textBackground;

    private const int simpleRows = 1;
    private const int fullRows = 8;

    private const int rowHeight = 20;
    private const int topMargin = 2;
    private const int sidePadding = 8;

    private const int column1x = 100, column1w = 150;
    private const int column2x = 250, column2w = 80;
    private const int column3x = 330, column3w = 80;
    private const int column4x = 410, column4w = 80;
    private const int column5x = 490, column5w = 80;

	/// <summary>
	/// OnEnable runs every time CycleState re-enables the component; the null check keeps the
	/// texture from being recreated on each run.
	/// </summary>
	void OnEnable()
	{
        if (!textBackground)
        {
            // Initialize once, when you don't want to create garbage with every usage.
            textBackground = new Texture2D(1, 1);
            // A single half-transparent black pixel, which GUI.Box stretches into a translucent
            // backdrop.
            textBackground.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.5f));
            // Apply uploads the pixel change to the texture; without it, the SetPixel call has no
            // visible effect.
            textBackground.Apply();
        }
    }

    /// <summary>
    /// The overlay starts hidden and disabled; only CycleState turns it on.
    /// </summary>
    void Start()
    {
        state = State.Off;
        enabled = false;
    }

    public void CycleState()
    {
        // Wraps modulo the three enum values: Off (0) → Simple (1) → Full (2) → Off (0).
        state = (State)(((int)state + 1) % System.Enum.GetValues(typeof(State)).Length);
        enabled = (state != State.Off);
    }

    void OnGUI()
    {
        if (state == State.Off)
            return;

        // Full mode needs eight rows: the header, the active-units totals line and six categories.
        int rows = (state == State.Simple ? simpleRows : fullRows);

        // Background box
        int w = (state == State.Simple ? (column2x + column2w + sidePadding) : (column5x + column5w + sidePadding)) - (column1x - sidePadding);
		// The box spans from column1x - 8 to the last used column's right edge + 8. Simple mode
		// gives (250 + 80 + 8) - 92 = 246 wide, and Full mode gives (490 + 80 + 8) - 92 = 486
		// wide. The height is rows * 20 + 4, which is 24 or 164.
		GUI.Box(new Rect(column1x - sidePadding, topMargin, w, rows * rowHeight + 2 * topMargin), textBackground);

        int verticalPosition = topMargin + 2;

        // Header
        if (state != State.Simple)
        {
            // fontStyle is a shared skin setting, so bold is switched back to normal after the
            // header; otherwise the data rows would also be drawn bold.
            GUI.skin.label.fontStyle = FontStyle.Bold;

            GUI.skin.label.alignment = TextAnchor.UpperLeft;
            GUI.Label(new Rect(column1x, verticalPosition, column1w, rowHeight), "Category");

            GUI.skin.label.alignment = TextAnchor.UpperRight;
            GUI.Label(new Rect(column2x, verticalPosition, column2w, rowHeight), "Sum");
            GUI.Label(new Rect(column3x, verticalPosition, column3w, rowHeight), "By Cam");
            GUI.Label(new Rect(column4x, verticalPosition, column4w, rowHeight), "By FoW");
            GUI.Label(new Rect(column5x, verticalPosition, column5w, rowHeight), "Alive");
            verticalPosition += rowHeight;
        }

        GUI.skin.label.fontStyle = FontStyle.Normal;

        // Active units
        GUI.skin.label.alignment = TextAnchor.UpperLeft;
        GUI.Label(new Rect(column1x, verticalPosition, column1w, rowHeight), "Active units:");

        GUI.skin.label.alignment = TextAnchor.UpperRight;
        // The total comes straight from the list's Count, so Simple mode needs no per-unit pass
        // and returns right after this.
        GUI.Label(new Rect(column2x, verticalPosition, column2w, rowHeight), GameLogic.instance.activeClientUnits.Count.ToString());

        if (state == State.Simple)
            return;

        Record infantry = new Record() { category = "Infantry" };
        Record vehicles = new Record() { category = "Ground vehicles" };
        Record aircrafts = new Record() { category = "Aircrafts" };
        Record explosives = new Record() { category = "Explosives (Mine & TNT)" };
        Record buildings = new Record() { category = "Buildings & trenches" };
        Record others = new Record() { category = "Other" };
        List<Record> categories = new List<Record>();
        categories.Add(infantry);
        categories.Add(vehicles);
        categories.Add(aircrafts);
        categories.Add(explosives);
        categories.Add(buildings);
        categories.Add(others);

        int totalVisibleByCamera = 0;
        int totalVisibleByVisibilitySystem = 0;
        int totalAlive = 0;

        // The category checks run in order and the first match wins. A unit that matches several
        // tests is counted once, in the earliest category, and a unit that matches none lands in
        // Other.
        for (int i = 0, c = GameLogic.instance.activeClientUnits.Count; i < c; ++i)
        {
            Unit unit = GameLogic.instance.activeClientUnits[i];
            Record record;
            if (unit.prototype.type == UnitType.Infantry)
                record = infantry;
            else if (unit.IsGroundVehicle())
                record = vehicles;
            else if (unit.prototype.type == UnitType.Aircraft)
                record = aircrafts;
            else if (unit.IsExplosive())
                record = explosives;
            else if (unit.IsBuilding())
                record = buildings;
            else
                record = others;

            // The visibility and alive flags are counted independently, so one unit may add to
            // several columns while sum counts it exactly once.
            record.sum++;
            if (unit.feedback.isVisibleByCamera)
            {
                record.visibleByCamera++;
                totalVisibleByCamera++;
            }
            if (unit.feedback.isVisibleByVisibilitySystem)
            {
                record.visibleByVisibilitySystem++;
                totalVisibleByVisibilitySystem++;
            }
            if (!unit.isDead)
            {
                record.alive++;
                totalAlive++;
            }
        }

        // The totals filled by the loop are drawn on the "Active units" row, next to the overall
        // count.
        GUI.Label(new Rect(column3x, verticalPosition, column3w, rowHeight), totalVisibleByCamera.ToString());
        GUI.Label(new Rect(column4x, verticalPosition, column4w, rowHeight), totalVisibleByVisibilitySystem.ToString());
        GUI.Label(new Rect(column5x, verticalPosition, column5w, rowHeight), totalAlive.ToString());

        for (int i = 0, c = categories.Count; i < c; ++i)
        {
            Record record = categories[i];
            // The row advances before drawing, so the first category lands one row below the
            // totals line.
            verticalPosition += rowHeight;

            GUI.skin.label.alignment = TextAnchor.UpperLeft;
            GUI.Label(new Rect(column1x, verticalPosition, column1w, rowHeight), record.category);

            GUI.skin.label.alignment = TextAnchor.UpperRight;
            GUI.Label(new Rect(column2x, verticalPosition, column2w, rowHeight), record.sum.ToString());
            GUI.Label(new Rect(column3x, verticalPosition, column3w, rowHeight), record.visibleByCamera.ToString());
            GUI.Label(new Rect(column4x, verticalPosition, column4w, rowHeight), record.visibleByVisibilitySystem.ToString());
            GUI.Label(new Rect(column5x, verticalPosition, column5w, rowHeight), record.alive.ToString());
        }
    }
}
