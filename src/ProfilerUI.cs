/*
 * Draws profiler results as two on-screen tables: section statistics on the left and peaks on the
 * right, each over a translucent box. LateUpdate copies Profiler.Statistics and Profiler.Peaks
 * into fields, and OnGUI reads those fields. When Profiler.Enabled is false, the component
 * switches itself off, and OnDisable clears both lists so nothing is drawn. Given the shown
 * Profiler, this happens on the first LateUpdate.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class ProfilerUI : MonoBehaviourSingleton<ProfilerUI>
{
	List<Profiler.SectionData>	stats;
	List<Profiler.PeakData>		peaks;

	Texture2D					textBackground;

	/// <summary>
	/// Row height in pixels; OnGUI also reuses it as the cap of 20 statistic rows.
	/// </summary>
	const int	rowHeight = 20;
	const int	topMargin = 2;
	const int	column1x = 100;
	const int	column1w = 50;
	const int	column2x = 150;
	const int	column2w = 50;
	const int	column3x = 200;
	const int	column3w = 50;
	const int	column4x = 270;
	const int	column4w = 500;
	const int	peakColumn1x = 790;
	const int	peakColumn1w = 50;
	const int	peakColumn2x = 840;
	const int	peakColumn2w = 50;
	const int	peakColumn3x = 910;
	const int	peakColumn3w = 500;

	internal void Reset()
	{
		stats = null;
		peaks = null;
	}

	void OnEnable()
	{
		if (!textBackground)
		{
			// A one-pixel, half-transparent black texture stretched behind both tables. It is
			// built once and kept across disable and enable cycles.
			textBackground = new Texture2D(1, 1);
			textBackground.SetPixel(0, 0, new Color(0, 0, 0, 0.5f));
			textBackground.Apply();
		}
	}

	void OnDisable()
	{
		Reset();
	}

	void LateUpdate()
	{
		if (!Profiler.Enabled)
		{
			// Disabling stops LateUpdate and OnGUI and runs OnDisable, which nulls both lists.
			enabled = false;
			return;
		}

		stats = Profiler.Statistics;
		peaks = Profiler.Peaks;
	}

	void OnGUI()
	{
		if (stats != null)
		{
			int numRows = stats.Count;
			if (numRows > rowHeight)
				numRows = rowHeight;

			// Rows end at the first stat with totalTime under 0.010, and later rows are hidden
			// even if larger. The cut only trims a tail when stats is ordered by descending total
			// time.
			for (int i = 0; i < numRows; i += 1)
			{
				var stat = stats[i];
				if (stat.totalTime < 0.010f)
				{
					numRows = i;
					break;
				}
			}

			// Height covers the header plus numRows rows plus 4 px; for 3 rows that is 20 × 4 + 4
			// = 84. Width 670 reaches from x 100 to 770, the right edge of the function column
			// (270 + 500).
			GUI.Box(new Rect(column1x, topMargin, 670, rowHeight * (numRows + 1) + 4), textBackground);

			int y = 4;
			GUI.skin.label.alignment = TextAnchor.LowerRight;
			GUI.Label(new Rect(column1x, y, column1w, rowHeight), "Calls");
			GUI.Label(new Rect(column2x, y, column2w, rowHeight), "Total");
			GUI.Label(new Rect(column3x, y, column3w, rowHeight), "Self");
			GUI.skin.label.alignment = TextAnchor.LowerLeft;
			GUI.Label(new Rect(column4x, y, column4w, rowHeight), "Function");

			for (int i = 0; i < numRows; i += 1)
			{
				var stat = stats[i];
				// Header at y 4, row i at 24 + 20i.
				y = i * rowHeight + rowHeight + 4;

				GUI.skin.label.alignment = TextAnchor.LowerRight;
				// InvariantCulture keeps "." as the decimal separator on every locale. "F" with no
				// digit count gives two decimals, and "F1" gives one.
				GUI.Label(new Rect(column1x, y, column1w, rowHeight), stat.callCount.ToString("F1", CultureInfo.InvariantCulture));
				GUI.Label(new Rect(column2x, y, column2w, rowHeight), stat.totalTime.ToString("F", CultureInfo.InvariantCulture));
				GUI.Label(new Rect(column3x, y, column3w, rowHeight), stat.selfTime.ToString("F", CultureInfo.InvariantCulture));

				GUI.skin.label.alignment = TextAnchor.LowerLeft;
				GUI.Label(new Rect(column4x, y, column4w, rowHeight), stat.name);
			}
		}

		if (peaks != null)
		{
			// Unlike stats, peaks are drawn in full, with no row cap and no time threshold.
			int numRows = peaks.Count;

			// Width 620 spans x 790 to 1410, the right edge of the peak function column (910 +
			// 500).
			GUI.Box(new Rect(peakColumn1x, topMargin, 620, rowHeight * (numRows + 1) + 4), textBackground);

			int y = 4;
			GUI.skin.label.alignment = TextAnchor.LowerRight;
			GUI.Label(new Rect(peakColumn1x, y, peakColumn1w, rowHeight), "Calls");
			GUI.Label(new Rect(peakColumn2x, y, peakColumn2w, rowHeight), "Self");
			GUI.skin.label.alignment = TextAnchor.LowerLeft;
			GUI.Label(new Rect(peakColumn3x, y, peakColumn3w, rowHeight), "Function (Peaks)");

			for (int i = 0; i < numRows; i += 1)
			{
				var peak = peaks[i];
				y = i * rowHeight + rowHeight + 4;

				GUI.skin.label.alignment = TextAnchor.LowerRight;
				GUI.Label(new Rect(peakColumn1x, y, peakColumn1w, rowHeight), peak.callCount.ToString("F1", CultureInfo.InvariantCulture));
				GUI.Label(new Rect(peakColumn2x, y, peakColumn2w, rowHeight), peak.selfTime.ToString("F", CultureInfo.InvariantCulture));
				GUI.skin.label.alignment = TextAnchor.LowerLeft;
				GUI.Label(new Rect(peakColumn3x, y, peakColumn3w, rowHeight), peak.name);
			}
		}
	}
}
