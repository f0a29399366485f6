/*
 * PlayVoice chooses a Voice for a report, channel and cause, checks its repeat restriction and the
 * priority of the voice already holding that channel, and picks a take with PickAsset. The result
 * is queued as a VoiceInProgress. Each ClientUpdate then starts queued voices whose clips have
 * loaded, runs fades, and removes voices once Finish has run. ClientStart must run first, because
 * it creates any missing sources and clears the queue and the restriction records. Mission lines
 * skip the queue: they load at once and play on one of two shared sources.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays unit reports from the VoiceLibrary and the mission's spoken lines. Transmission reports
/// share one radio channel, so a report of equal or higher priority replaces the one speaking and
/// a lower one is dropped; live reports speak from the unit, one at a time per unit. Clips load
/// asynchronously and start in ClientUpdate once loaded.
/// </summary>
public class VoiceSystem : MonoBehaviour
{
	public AudioSource transmissionSource;
	public AudioSource missionSource;
	public AudioSource missionRadioSource;
	/// <summary>
	/// PlayVoice copies these onto each live report's own source.
	/// </summary>
	public float liveMinDistance = 10f;
	public float liveMaxDistance = 150f;
	[Tooltip("Seconds a report may wait for its clip to load before it is dropped")]
	public float maxLoadWait = 2f;

	/// <summary>
	/// One queued or playing report, kept in voices from PlayVoice until ClientUpdate removes it
	/// after Finish.
	/// </summary>
	internal class VoiceInProgress
	{
		internal Unit unit;
		internal VoiceLibrary.Voice voice;
		internal VoiceLibrary.ReportChannel channel;
		internal VoiceLibrary.VoiceAsset asset;
		internal AudioSource source;
		/// <summary>
		/// True only for live reports: their source was made for them, and Finish destroys its
		/// GameObject. The shared transmission source is only stopped and set back to full volume.
		/// </summary>
		internal bool ownsSource;
		internal bool started;
		internal bool finished;
		/// <summary>
		/// Seconds spent so far waiting for the clip; TryStart compares this with maxLoadWait.
		/// </summary>
		internal float waited;
		internal float fadeDuration;
		/// <summary>
		/// A value of -1 means no fade. FadeOut sets it to the duration, and ClientUpdate counts it
		/// down, scaling the volume by fadeLeft / fadeDuration.
		/// </summary>
		internal float fadeLeft = -1f;

		/// <summary>
		/// Lowers the volume to nothing over duration seconds and then stops the voice.
		/// </summary>
		internal void FadeOut(float duration)
		{
			// A second FadeOut during a running fade is ignored, so the first duration holds.
			if (finished || fadeLeft >= 0f)
				return;
			// The floor keeps ClientUpdate's division finite. FadeOut(0) therefore ends the voice
			// on the next update.
			fadeDuration = Mathf.Max(duration, 0.0001f);
			fadeLeft = fadeDuration;
		}
	}

	/// <summary>
	/// When and where a restrictor voice last played, as read by PassesRestriction.
	/// </summary>
	struct RestrictionRecord
	{
		internal float time;
		internal Vector3 position;
	}

	readonly List<VoiceInProgress> voices = new List<VoiceInProgress>();
	/// <summary>
	/// Keyed by voice alone, so one unit playing a restrictor voice holds it back for every unit.
	/// </summary>
	readonly Dictionary<VoiceLibrary.Voice, RestrictionRecord> restrictions = new Dictionary<VoiceLibrary.Voice, RestrictionRecord>();
	AudioSource currentMissionSource;

	internal void ClientStart()
	{
		// Unity's Object truth test keeps a source assigned in the inspector and creates a child
		// source only when none was set.
		transmissionSource = transmissionSource ? transmissionSource : CreateSource("TransmissionVoice", transform);
		missionSource = missionSource ? missionSource : CreateSource("MissionVoice", transform);
		missionRadioSource = missionRadioSource ? missionRadioSource : CreateSource("MissionRadioVoice", transform);
		voices.Clear();
		restrictions.Clear();
	}

	internal VoiceInProgress PlayVoice(Unit unit, VoiceLibrary.ReportType report, VoiceLibrary.ReportChannel channel, VoiceLibrary.ReportCause cause, int modifier)
	{
		VoiceLibrary library = VoiceLibrary.instance;
		if (!unit || library == null || library.reports == null)
			return null;
		VoiceLibrary.Voice voice = FindVoice(library, report, channel, cause);
		if (voice == null || !PassesRestriction(voice, unit.transform.position))
			return null;

		// One voice per channel: the radio for transmissions, the unit itself for live reports.
		bool transmission = channel == VoiceLibrary.ReportChannel.Transmission;
		// Only a voice that is neither finished nor fading counts as current: any transmission
		// when the new report is a transmission, or else a live voice of the same unit. A fading
		// voice does not block.
		VoiceInProgress current = voices.Find(v => !v.finished && v.fadeLeft < 0f && (transmission ? v.channel == VoiceLibrary.ReportChannel.Transmission : v.channel != VoiceLibrary.ReportChannel.Transmission && v.unit == unit));
		// Equal priority replaces the current voice. For example, current 3 and new 3 plays;
		// current 5 and new 3 is dropped.
		if (current != null && current.voice.priority > voice.priority)
			return null;

		// The take is chosen before the current voice is finished, so a report with no usable take
		// leaves the current one speaking.
		VoiceLibrary.VoiceAsset asset = PickAsset(library, voice, unit, modifier);
		if (asset == null)
			return null;
		if (current != null)
			Finish(current);
		// The restriction clock starts when the report is queued, even if its clip later fails to
		// load.
		if (voice.restrictor)
			restrictions[voice] = new RestrictionRecord { time = Time.time, position = unit.transform.position };

		VoiceInProgress voiceInProgress = new VoiceInProgress { unit = unit, voice = voice, channel = channel, asset = asset };
		if (transmission)
		{
			voiceInProgress.source = transmissionSource;
		}
		else
		{
			// Live reports get their own 3D source at the unit, and ClientUpdate moves it with the
			// unit while it plays.
			voiceInProgress.source = CreateSource("LiveVoice", transform);
			voiceInProgress.source.spatialBlend = 1f;
			voiceInProgress.source.minDistance = liveMinDistance;
			voiceInProgress.source.maxDistance = liveMaxDistance;
			voiceInProgress.source.transform.position = unit.transform.position;
			voiceInProgress.ownsSource = true;
		}
		voices.Add(voiceInProgress);
		return voiceInProgress;
	}

	/// <summary>
	/// Plays a mission line and returns its length in seconds, 0 when there is no clip. With
	/// onlyIfIdle the line is skipped (returning 0) while another mission line is still speaking.
	/// </summary>
	internal float PlayMissionVoice(string vo, MissionVoiceMode mode, bool onlyIfIdle)
	{
		if (string.IsNullOrEmpty(vo))
			return 0f;
		if (onlyIfIdle && currentMissionSource && currentMissionSource.isPlaying)
			return 0f;
		AudioClip clip = VoiceLibrary.LoadAudioClip(LanguageSettings.missionChatterVoiceLanguage, "Mission/" + vo, VoiceLibrary.VoiceSubset.Mission, MetaGameSingleton<MetaGame>.instance.campaignPack);
		if (!clip)
			return 0f;
		// Any earlier mission line stops, even when the new one uses the other source.
		if (currentMissionSource)
			currentMissionSource.Stop();
		currentMissionSource = mode == MissionVoiceMode.Radio ? missionRadioSource : missionSource;
		if (!currentMissionSource)
			return 0f;
		currentMissionSource.enabled = true;
		currentMissionSource.clip = clip;
		currentMissionSource.loop = false;
		currentMissionSource.Play();
		// The length lets callers time what follows the line.
		return clip.length;
	}

	internal void ClientUpdate()
	{
		float dt = Time.deltaTime;
		// Iterating backwards keeps the indices valid across RemoveAt.
		for (int i = voices.Count - 1; i >= 0; i--)
		{
			VoiceInProgress v = voices[i];
			if (!v.finished && !v.started)
				TryStart(v, dt);
			// A voice that TryStart started this frame is checked in the same pass.
			if (!v.finished && v.started)
			{
				if (v.ownsSource && v.unit)
					v.source.transform.position = v.unit.transform.position;
				// With fadeDuration 0.5 and dt 0.1, the volume goes 0.8, 0.6, 0.4 and so on, and
				// Finish runs once fadeLeft reaches 0.
				if (v.fadeLeft >= 0f)
				{
					v.fadeLeft -= dt;
					v.source.volume = Mathf.Clamp01(v.fadeLeft / v.fadeDuration);
					if (v.fadeLeft <= 0f)
						Finish(v);
				}
				// The clip has ended on its own.
				if (!v.finished && !v.source.isPlaying)
					Finish(v);
			}
			else if (!v.finished && v.fadeLeft >= 0f)
			{
				// Faded before its clip arrived: it never starts.
				Finish(v);
			}
			if (v.finished)
				voices.RemoveAt(i);
		}
	}

	void TryStart(VoiceInProgress v, float dt)
	{
		// A null result means the take has no audio, so the report is dropped at once.
		AsyncAsset<AudioClip> audio = v.asset.GetAudio();
		if (audio == null)
		{
			Finish(v);
			return;
		}
		if (!audio.Loaded)
		{
			v.waited += dt;
			// With maxLoadWait 2 at 60 frames a second, a clip gets about 120 frames to load.
			if (v.waited > maxLoadWait)
				Finish(v);
			return;
		}
		AudioClip clip = audio.Asset;
		if (!clip || !v.source)
		{
			Finish(v);
			return;
		}
		v.source.enabled = true;
		// The shared transmission source may still hold a replaced report, so it is stopped before
		// its clip changes.
		v.source.Stop();
		v.source.clip = clip;
		v.source.volume = 1f;
		v.source.loop = false;
		v.source.Play();
		v.started = true;
	}

	/// <summary>
	/// Safe to call twice, because a finished voice returns at once. Only a started voice needs
	/// Stop.
	/// </summary>
	void Finish(VoiceInProgress v)
	{
		if (v.finished)
			return;
		v.finished = true;
		if (!v.source)
			return;
		if (v.started)
			v.source.Stop();
		if (v.ownsSource)
			Destroy(v.source.gameObject);
		else
			v.source.volume = 1f;
	}

	/// <summary>
	/// The first voice, in library order, that matches report type, cause and exact channel wins.
	/// Otherwise the first Variable voice found is returned, or null.
	/// </summary>
	static VoiceLibrary.Voice FindVoice(VoiceLibrary library, VoiceLibrary.ReportType report, VoiceLibrary.ReportChannel channel, VoiceLibrary.ReportCause cause)
	{
		VoiceLibrary.Voice fallback = null;
		foreach (VoiceLibrary.ReportClass reportClass in library.reports)
		{
			if (reportClass == null || reportClass.reportType != report || reportClass.voices == null)
				continue;
			foreach (VoiceLibrary.Voice voice in reportClass.voices)
			{
				if (voice == null || voice.cause != cause)
					continue;
				if (voice.channel == channel)
					return voice;
				// A voice authored for the variable channel serves either channel.
				if (voice.channel == VoiceLibrary.ReportChannel.Variable && fallback == null)
					fallback = voice;
			}
		}
		return fallback;
	}

	bool PassesRestriction(VoiceLibrary.Voice voice, Vector3 position)
	{
		RestrictionRecord record;
		if (!voice.restrictor || !restrictions.TryGetValue(voice, out record))
			return true;
		// Squared lengths are compared, so no square root is taken. With radius 50, a unit 30
		// units from the last play is in range and waits inRangeRestrictionDuration seconds.
		bool inRange = (position - record.position).sqrMagnitude <= voice.restriction.restrictionRadius * voice.restriction.restrictionRadius;
		float duration = inRange ? voice.restriction.inRangeRestrictionDuration : voice.restriction.outOfRangeRestrictionDuration;
		return Time.time - record.time >= duration;
	}

	/// <summary>
	/// The variation whose category best matches the unit's voice category, the modifier's
	/// variant, the unit's nation and the language set for allied or enemy units, then a random
	/// take of it.
	/// </summary>
	static VoiceLibrary.VoiceAsset PickAsset(VoiceLibrary library, VoiceLibrary.Voice voice, Unit unit, int modifier)
	{
		if (voice.packs == null)
			return null;
		VoiceCategory category = unit.prototype.feedback.voiceCategory;
		List<VoiceLibrary.VoiceVariation> best = new List<VoiceLibrary.VoiceVariation>();
		int bestScore = -1;
		foreach (VoiceLibrary.VoicePack pack in voice.packs)
		{
			if (pack == null || pack.variations == null)
				continue;
			foreach (VoiceLibrary.VoiceVariation variation in pack.variations)
			{
				if (variation == null || variation.voiceMods == null || variation.voiceMods.Length == 0)
					continue;
				// An exact match scores 64, above any count of shared bits from these four flags.
				// For a unit with Wheels|Tracks, a Tracks variation scores 1 and a Wheels|Tracks
				// variation scores 64.
				int score = variation.category == category ? 64 : CountBits((int)(variation.category & category));
				if (score > bestScore)
				{
					bestScore = score;
					best.Clear();
				}
				// Every variation that ties the best score is kept. Even a score of 0 qualifies
				// when nothing shares a bit.
				if (score == bestScore)
					best.Add(variation);
			}
		}
		if (best.Count == 0)
			return null;
		VoiceLibrary.VoiceVariation chosen = best[Random.Range(0, best.Count)];
		// A modifier out of range falls back to the first mod.
		VoiceLibrary.VoiceMod mod = chosen.voiceMods[modifier >= 0 && modifier < chosen.voiceMods.Length ? modifier : 0];

		Country country = unit.GetUnitCountry();
		int countryIndex = (int)country;
		// A country outside the nationality table uses the US voices.
		VoiceLibrary.VoiceNationality nationality = countryIndex >= 0 && countryIndex < library.voiceNationalities.Length ? library.voiceNationalities[countryIndex] : VoiceLibrary.VoiceNationality.US;
		VoiceLibrary.VoiceNation nation = mod.nations[(int)nationality];
		if (nation == null || nation.languages.Count == 0)
			return null;

		Unit.UnitAlignment alignment = unit.GetUnitAlignment(GameLogic.instance.localPlayer);
		int voiceType = alignment == Unit.UnitAlignment.Enemy ? LanguageSettings.enemyVoiceType : LanguageSettings.allyVoiceType;
		int languageSlot;
		// A negative voice type means the country's native language, with English outside the
		// table. Otherwise the library's language index is used, falling back to slot 0.
		if (voiceType < 0)
			languageSlot = countryIndex >= 0 && countryIndex < library.voiceNativeLanguages.Length ? (int)library.voiceNativeLanguages[countryIndex] : (int)VoiceLibrary.NativeVoiceLanguage.English;
		else
			languageSlot = library.voiceLanguageIndices != null && voiceType < library.voiceLanguageIndices.Length && library.voiceLanguageIndices[voiceType] >= 0 ? library.voiceLanguageIndices[voiceType] : 0;
		if (languageSlot >= nation.languages.Count)
			languageSlot = 0;
		List<VoiceLibrary.VoiceAsset> takes = nation.languages[languageSlot].voices;
		return takes.Count > 0 ? takes[Random.Range(0, takes.Count)] : null;
	}

	static int CountBits(int value)
	{
		int count = 0;
		// Each pass clears the lowest set bit: 6 (110) becomes 4, then 0, so the count is 2.
		for (; value != 0; value &= value - 1)
			count++;
		return count;
	}

	static AudioSource CreateSource(string name, Transform parent)
	{
		GameObject go = new GameObject(name);
		go.transform.parent = parent;
		AudioSource source = go.AddComponent<AudioSource>();
		// With playOnAwake off, a new source stays silent until Play.
		source.playOnAwake = false;
		source.loop = false;
		return source;
	}
}
