/*
 * Callers get a source in one of two ways. One-shots call RequestAudioSource and get a configured
 * source back at once. Loops must call RequestLoop every frame. ClientUpdate then frees loops that
 * were not requested, ranks the requested loops by audibility and gives each one a source. Both
 * paths share the entries list and take sources through FindEntry and Release, so a newer or
 * louder sound can take a source away from either kind. Each owner that loses a source gets
 * RevokeSound.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lends a limited number of AudioSources to one-shot sounds and loops. A sound asks with its
/// audibility at the listener; when the pool is full the least audible source of the same class
/// is taken back from its owner, and an inaudible or less important request gets nothing.
/// </summary>
public class SoundPool : MonoBehaviourSingleton<SoundPool>
{
	public enum SoundClass
	{
		LightImpact,
	}

	[System.Serializable]
	public class ClassLimit
	{
		public SoundClass soundClass;
		/// <summary>
		/// Overrides maxSourcesPerClass for one class.
		/// </summary>
		public int maxSources = 8;
	}

	/// <summary>
	/// Total cap on created sources. FindEntry checks it only after a class is below its own limit.
	/// </summary>
	public int maxSources = 32;
	public int maxSourcesPerClass = 8;
	/// <summary>
	/// FindEntry scans the whole array, so if two entries name the same class, the later one wins.
	/// </summary>
	public ClassLimit[] classLimits = new ClassLimit[0];

	class Entry
	{
		internal AudioSource source;
		internal SoundClass soundClass;
		internal PooledSoundOwner owner;
		internal PooledSoundLoop loop;
		internal Transform follow;
		internal float priority;
		/// <summary>
		/// A loop entry counts as busy even while its source is silent. ReferenceEquals keeps a
		/// destroyed loop busy until ClientUpdate releases it. An entry whose source was destroyed
		/// is never busy.
		/// </summary>
		internal bool IsBusy { get { return source && (!ReferenceEquals(loop, null) || source.isPlaying); } }
	}

	readonly List<Entry> entries = new List<Entry>();
	readonly List<PooledSoundLoop> requestedLoops = new List<PooledSoundLoop>();
	/// <summary>
	/// Duplicates requestedLoops as a set and records each loop's class. Both collections are
	/// cleared at the end of ClientUpdate.
	/// </summary>
	readonly Dictionary<PooledSoundLoop, SoundClass> requestedLoopClasses = new Dictionary<PooledSoundLoop, SoundClass>();
	AudioListener listener;

	/// <summary>
	/// The source comes back stopped and disabled by Release, with looping off. The caller holds it
	/// until FindEntry takes it back and calls owner.RevokeSound.
	/// </summary>
	internal AudioSource RequestAudioSource(SoundClass soundClass, Transform at, float volume, float minDist, float maxDist, float priorityShift, PooledSoundOwner owner, AudioSource template)
	{
		// With no transform, the origin is used for audibility and placement, and follow stays
		// null so the source does not move.
		Vector3 position = at ? at.position : Vector3.zero;
		float priority = GetPriority(position, volume, minDist, maxDist, priorityShift);
		if (priority <= 0f)
			return null;
		Entry entry = FindEntry(soundClass, priority);
		if (entry == null)
			return null;
		// Releasing here tells the previous owner, if any, that its sound was taken. This happens
		// even when the entry was already free.
		Release(entry);
		entry.soundClass = soundClass;
		entry.owner = owner;
		entry.follow = at;
		entry.priority = priority;
		AudioSource source = entry.source;
		if (template)
		{
			source.outputAudioMixerGroup = template.outputAudioMixerGroup;
			source.spatialBlend = template.spatialBlend;
			source.priority = template.priority;
			source.rolloffMode = template.rolloffMode;
			source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, template.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
		}
		else
		{
			source.spatialBlend = 1f;
		}
		source.loop = false;
		source.volume = volume;
		source.minDistance = minDist;
		source.maxDistance = maxDist;
		source.transform.position = position;
		return source;
	}

	/// <summary>
	/// Must be called every frame the loop should sound; ClientUpdate hands out the sources.
	/// </summary>
	internal void RequestLoop(PooledSoundLoop loop, SoundClass soundClass)
	{
		// A loop requested twice in one frame is queued once, and the last class given wins.
		if (!requestedLoopClasses.ContainsKey(loop))
			requestedLoops.Add(loop);
		requestedLoopClasses[loop] = soundClass;
	}

	internal void ClientUpdate()
	{
		// Loops not requested this frame give their sources back.
		foreach (Entry entry in entries)
		{
			// The Unity null test catches loops that were destroyed; the dictionary test catches
			// loops that were not requested this frame.
			if (!ReferenceEquals(entry.loop, null) && (!entry.loop || !requestedLoopClasses.ContainsKey(entry.loop)))
				Release(entry);
		}

		foreach (PooledSoundLoop loop in requestedLoops)
		{
			if (!loop)
				continue;
			// Without a prototype, audibility assumes 1 to 500 units.
			float maxDist = loop.prototype ? loop.prototype.maxDistance : 500f;
			float minDist = loop.prototype ? loop.prototype.minDistance : 1f;
			loop.currentPriority = GetPriority(loop.transform.position, loop.volume, minDist, maxDist, loop.priorityShift);
		}
		// The most audible loops are served first.
		requestedLoops.Sort((a, b) => (b ? b.currentPriority : 0f).CompareTo(a ? a.currentPriority : 0f));
		foreach (PooledSoundLoop loop in requestedLoops)
		{
			if (!loop)
				continue;
			// A loop that already holds a source keeps it this frame, even at priority 0.
			Entry entry = entries.Find(e => ReferenceEquals(e.loop, loop));
			if (entry == null && loop.currentPriority > 0f)
			{
				// If a lower-priority entry of the same class exists, this may take it from
				// another loop or a one-shot.
				entry = FindEntry(requestedLoopClasses[loop], loop.currentPriority);
				if (entry != null)
				{
					Release(entry);
					entry.soundClass = requestedLoopClasses[loop];
					entry.loop = loop;
					// The loop is also the owner, so losing this source later calls its
					// RevokeSound.
					entry.owner = loop;
					if (loop.prototype)
					{
						entry.source.outputAudioMixerGroup = loop.prototype.outputAudioMixerGroup;
						entry.source.minDistance = loop.prototype.minDistance;
						entry.source.maxDistance = loop.prototype.maxDistance;
						entry.source.rolloffMode = loop.prototype.rolloffMode;
						entry.source.spatialBlend = loop.prototype.spatialBlend;
					}
					else
					{
						entry.source.spatialBlend = 1f;
					}
					entry.source.loop = true;
					loop.soundSource = entry.source;
				}
			}
			if (entry == null)
				continue;
			// Refreshing the priority lets the next FindEntry compare against current audibility.
			entry.priority = loop.currentPriority;
			entry.follow = loop.transform;
			loop.UpdateSound();
		}
		requestedLoops.Clear();
		requestedLoopClasses.Clear();

		// Busy sources follow their transform. Idle ones are disabled. Busy sources without a
		// follow target stay where they are.
		foreach (Entry entry in entries)
		{
			if (entry.follow && entry.IsBusy)
				entry.source.transform.position = entry.follow.position;
			else if (!entry.IsBusy)
				entry.source.enabled = false;
		}
	}

	/// <summary>
	/// Audibility of a sound at the listener, scaled by volume and priorityShift; 0 when it is
	/// beyond maxDist.
	/// </summary>
	float GetPriority(Vector3 position, float volume, float minDist, float maxDist, float priorityShift)
	{
		// The listener is looked up once and cached. With no listener the distance is 0, so the
		// sound counts at full volume.
		if (!listener)
			listener = FindObjectOfType<AudioListener>();
		float distance = listener ? Vector3.Distance(listener.transform.position, position) : 0f;
		if (distance >= maxDist)
			return 0f;
		// Inverse-distance falloff. For example, minDist 2 and distance 8 give 0.25; with volume
		// 0.8 and shift 1 the priority is 0.2.
		float attenuation = distance <= minDist ? 1f : minDist / Mathf.Max(distance, 0.0001f);
		// A zero or negative priorityShift gives priority 0 or less, which every caller refuses.
		return volume * attenuation * priorityShift;
	}

	Entry FindEntry(SoundClass soundClass, float priority)
	{
		int limit = maxSourcesPerClass;
		foreach (ClassLimit classLimit in classLimits)
			if (classLimit != null && classLimit.soundClass == soundClass)
				limit = classLimit.maxSources;
		int classCount = 0;
		Entry weakest = null;
		Entry free = null;
		foreach (Entry entry in entries)
		{
			// The first idle entry is kept whatever its class; idle entries count toward no class.
			if (!entry.IsBusy)
			{
				if (free == null)
					free = entry;
				continue;
			}
			if (entry.soundClass != soundClass)
				continue;
			classCount++;
			if (weakest == null || entry.priority < weakest.priority)
				weakest = entry;
		}
		// Below the class limit, an idle entry is used first, then a new one up to maxSources.
		// Otherwise only the weakest of the same class is taken, and only if strictly quieter. For
		// example, with 8 of 8 busy and the weakest at 0.1, a request at 0.3 gets it and one at
		// 0.1 gets nothing.
		if (classCount < limit)
		{
			if (free != null)
				return free;
			if (entries.Count < maxSources)
				return CreateEntry();
		}
		return weakest != null && weakest.priority < priority ? weakest : null;
	}

	Entry CreateEntry()
	{
		// Each source lives on its own child of the pool, starts disabled and does not play on
		// awake.
		GameObject go = new GameObject("PooledSound" + entries.Count);
		go.transform.parent = transform;
		AudioSource source = go.AddComponent<AudioSource>();
		source.playOnAwake = false;
		source.enabled = false;
		Entry entry = new Entry { source = source };
		entries.Add(entry);
		return entry;
	}

	/// <summary>
	/// The fields are cleared before RevokeSound is called. soundClass and priority stay as they
	/// were until the next user sets them.
	/// </summary>
	void Release(Entry entry)
	{
		PooledSoundOwner owner = entry.owner;
		entry.owner = null;
		entry.loop = null;
		entry.follow = null;
		if (owner != null)
			owner.RevokeSound();
		if (entry.source)
		{
			entry.source.Stop();
			entry.source.enabled = false;
		}
	}
}
