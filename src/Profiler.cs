/*
 * Provides a static sampling-profiler interface whose shown entry points return fixed results:
 * Enabled is false, and Statistics and Peaks are null. Section holds per-section Stopwatch tick
 * counters. FrameEnd folds the current frame into the accumulators and reports a peak when self
 * time jumps sharply from the previous frame. UpdateStats turns the accumulators into scaled
 * millisecond figures in SectionData and clears them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

public static class Profiler
{
	internal const int MaxPeaks = 20;

	internal static bool Enabled
	{
		get
		{
			return false;
		}
	}

	internal static void CycleProfileMode()
	{
	}

	internal static void FrameEnd(Frame frame)
	{
	}

	internal static List<SectionData> Statistics
	{
		get
		{
			return null;
		}
	}

	internal static List<PeakData> Peaks
	{
		get
		{
			return null;
		}
	}

	internal class SectionData
	{
		internal string name;
		internal float totalTime;
		internal float selfTime;
		internal float callCount;
	}

	static void AddPeak(PeakData peak)
	{
	}

	internal class PeakData
	{
		internal string name;
		internal float selfTime;
		internal float callCount;
	}

	[Flags]
	internal enum Frame
	{
		/// <summary>
		/// Flag values, so Client | Server combine to 3.
		/// </summary>
		None	= 0,
		Client	= 1 << 0,
		Server	= 1 << 1,
	}

	internal static void BeginSample(string name)
	{

	}

	internal static void EndSample()
	{

	}

	public class Section
	{
		/// <summary>
		/// Milliseconds per Stopwatch tick. At a 10,000,000 Hz frequency one tick is 0.0001 ms.
		/// </summary>
		static readonly double fromTickToTime = 1000.0 / Stopwatch.Frequency;
		/// <summary>
		/// Ten milliseconds expressed in ticks, for example 100,000 ticks at 10 MHz;
		/// peakThresholdInMs is the same limit in milliseconds.
		/// </summary>
		static readonly long peakThreshold = (long)(0.010 * Stopwatch.Frequency);
		const float peakThresholdInMs = 10.0f;

		internal long startTime;
		internal long totalTime;
		internal long selfTimeCurrent;
		/// <summary>
		/// Starting at long.MaxValue makes the first frame's difference negative, so a section's
		/// first frame can never count as a peak.
		/// </summary>
		internal long selfTimePrevious = long.MaxValue;
		internal int callCountCurrent;
		internal long selfTimeAccumlated;
		internal int callCountAccumlated;

		internal Frame frame;
		internal SectionData data;

		internal Section(string name, Frame frame)
		{
		}

		internal void FrameEnd()
		{
			// A peak is a rise over the previous frame, not a high absolute cost. Going from 5 ms
			// to 16 ms (+11) counts; steady 30 ms frames never do.
			if (selfTimeCurrent - selfTimePrevious > peakThreshold)
				AddPeak(
					new PeakData
					{
						name = data.name,
						selfTime = (float)(selfTimeCurrent * fromTickToTime),
						callCount = callCountCurrent,
					});

			selfTimeAccumlated += selfTimeCurrent;
			selfTimePrevious = selfTimeCurrent;
			selfTimeCurrent = 0;
			callCountAccumlated += callCountCurrent;
			callCountCurrent = 0;
		}

		internal void UpdateStats(float scale)
		{
			// The same scale multiplies all three figures. With scale 0.1 and 20 accumulated
			// calls, callCount becomes 2.
			data.totalTime = (float)(totalTime * fromTickToTime * scale);
			data.selfTime = (float)(selfTimeAccumlated * fromTickToTime * scale);
			data.callCount = callCountAccumlated * scale;
			selfTimeAccumlated = 0;
			totalTime = 0;
			callCountAccumlated = 0;
		}

		internal void Reset()
		{
			selfTimeCurrent = 0;
			// Restoring MaxValue makes the first frame after a reset unable to register a peak, as
			// on construction.
			selfTimePrevious = long.MaxValue;
			selfTimeAccumlated = 0;
			totalTime = 0;
			callCountCurrent = 0;
			callCountAccumlated = 0;
		}

		internal void Begin()
		{
		}

		internal void End()
		{
		}

		internal static float FromTickToMs(long ticks)
		{
			return (float)(ticks * fromTickToTime);
		}
	}

}
