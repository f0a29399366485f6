using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Picks the next clip of a sound. Normally a weighted random pick by each record's weight; with
/// nonRepeating it picks among the clips played the fewest times, never the last one if another
/// is left.
/// </summary>
public class SoundRandomizer
{
	readonly List<SoundRecord> records = new List<SoundRecord>();
	readonly List<int> playCounts = new List<int>();
	bool nonRepeating;
	int lastIndex = -1;
	object source;

	internal void SetClips(AudioClip[] clips, bool nonRepeating)
	{
		if (!ReferenceEquals(source, clips) || this.nonRepeating != nonRepeating)
		{
			Reset(clips, nonRepeating);
			if (clips != null)
				foreach (AudioClip clip in clips)
					if (clip)
						Add(new SoundRecord(clip));
		}
	}

	/// <summary>
	/// Takes the records authored on a container; the same array again keeps the play counts.
	/// </summary>
	internal void SetupAddonClips(SoundRecord[] sounds, bool nonRepeating)
	{
		if (!ReferenceEquals(source, sounds) || this.nonRepeating != nonRepeating || (sounds != null && CountValid(sounds) != records.Count))
		{
			Reset(sounds, nonRepeating);
			if (sounds != null)
				foreach (SoundRecord record in sounds)
					if (record != null && record.sound)
						Add(record);
		}
	}

	internal bool IsValid()
	{
		return records.Count > 0;
	}

	internal AudioClip GetNextClip()
	{
		if (records.Count == 0)
			return null;
		int index = nonRepeating ? PickLeastPlayed() : PickWeighted();
		playCounts[index]++;
		lastIndex = index;
		return records[index].sound;
	}

	int PickLeastPlayed()
	{
		int least = int.MaxValue;
		for (int i = 0; i < records.Count; i++)
			if (i != lastIndex || records.Count == 1)
				least = Mathf.Min(least, playCounts[i]);
		List<int> candidates = new List<int>();
		for (int i = 0; i < records.Count; i++)
			if (playCounts[i] == least && (i != lastIndex || records.Count == 1))
				candidates.Add(i);
		return candidates[Random.Range(0, candidates.Count)];
	}

	int PickWeighted()
	{
		float total = 0f;
		foreach (SoundRecord record in records)
			total += Mathf.Max(record.weight, 0f);
		if (total <= 0f)
			return Random.Range(0, records.Count);
		float pick = Random.Range(0f, total);
		for (int i = 0; i < records.Count; i++)
		{
			pick -= Mathf.Max(records[i].weight, 0f);
			if (pick < 0f)
				return i;
		}
		return records.Count - 1;
	}

	void Reset(object source, bool nonRepeating)
	{
		this.source = source;
		this.nonRepeating = nonRepeating;
		records.Clear();
		playCounts.Clear();
		lastIndex = -1;
	}

	void Add(SoundRecord record)
	{
		records.Add(record);
		playCounts.Add(0);
	}

	static int CountValid(SoundRecord[] sounds)
	{
		int count = 0;
		foreach (SoundRecord record in sounds)
			if (record != null && record.sound)
				count++;
		return count;
	}
}
