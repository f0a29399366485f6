/*
 * Holds unit voice report data in a ScriptableObject, loaded once from the VoiceLibrary bundle
 * through instance, and turns it into loadable voice clips. PrepareVoiceLibrary must run before
 * voiceMods or voiceLanguageIndices are read; it expands every variation of every pack, voice and
 * report into a tree of modifier tag, nationality, language and numbered VoiceAsset entries that
 * hold file paths only. VoiceAsset.GetAudio is polled and loads lazily, starting an async load and
 * retrying once on a fallback path when the nationalized file is absent. The static loaders choose
 * the bundle from the language and subset.
 */
using UnityEngine;

using System.Collections.Generic;

public class VoiceLibrary : ScriptableObject
{
	/// <summary>
	/// Order matches NativeVoiceLanguage, so index j picks this folder name and is also the
	/// position of the container it creates in each VoiceNation.languages list.
	/// </summary>
	public static string[] nativeVoiceLanguagePaths = new string[] { "English", "German", "Russian", "French", "Polish", "Hungarian", "Finnish", "Italian", "Japanese", "Chinese" };
	public enum NativeVoiceLanguage
	{
		English,
		German,
		Russian,
		French,
		Polish,
		Hungarian,
		Finnish,
		Italian,
		Japanese,
		Chinese,
		COUNT
	}
	/// <summary>
	/// Indexed by VoiceNationality. An empty postfix means the path stays as it is and no fallback
	/// path is set.
	/// </summary>
	internal static string[] voiceNationalityPostfixes = new string[]
	{
		"b",
		"",
		"c",
		"d"
	};
	public enum VoiceNationality
	{
		US,
		German,
		Russian,
		UK,
		COUNT
	}

	/// <summary>
	/// Serialized defaults; values saved in the asset replace them when it is loaded.
	/// </summary>
	public VoiceNationality[] voiceNationalities = new VoiceNationality[]
	{
		VoiceNationality.German,
		VoiceNationality.US,
		VoiceNationality.UK,
		VoiceNationality.US,
		VoiceNationality.Russian,
		VoiceNationality.Russian,
		VoiceNationality.Russian,
		VoiceNationality.German
	};
	public NativeVoiceLanguage[] voiceNativeLanguages = new NativeVoiceLanguage[]
	{
		NativeVoiceLanguage.German,
		NativeVoiceLanguage.English,
		NativeVoiceLanguage.English,
		NativeVoiceLanguage.French,
		NativeVoiceLanguage.Russian,
		NativeVoiceLanguage.Polish,
		NativeVoiceLanguage.Hungarian,
		NativeVoiceLanguage.English,
	};

	[System.Serializable]
	public class VoicePack
	{
		public VoiceVariation[] variations;
	}

	[System.Serializable]
	public class VoiceVariation
	{
		public VoiceCategory category;
		public string[] modifierTags;
		public string pathBase;
		public int minVariation;
		public int maxVariation;
		/// <summary>
		/// Filled by PrepareVoiceLibrary: slot 0 is the untagged path and slot t belongs to
		/// modifierTags[t - 1].
		/// </summary>
		internal VoiceMod[] voiceMods;
	}

	internal class VoiceMod // modifier (additional tag) mod variation
	{
		/// <summary>
		/// One slot per VoiceNationality, indexed by its integer value.
		/// </summary>
		internal VoiceNation[] nations = new VoiceNation[(int)VoiceNationality.COUNT];
	}

	internal class VoiceNation // voice nationality (US, UK, Soviet or German)
	{
		/// <summary>
		/// The first NativeVoiceLanguage.COUNT entries follow that enum's order; containers for
		/// configured non-native voice languages are appended after them.
		/// </summary>
		internal List<VoiceContainer> languages = new List<VoiceContainer>();
	}

	internal class VoiceContainer // activation variation
	{
		/// <summary>
		/// One entry per number from minVariation to maxVariation inclusive.
		/// </summary>
		internal List<VoiceAsset> voices = new List<VoiceAsset>();
	}

	internal class VoiceAsset // localized resolution of the actual voice
	{
		internal string file;
		internal string language;
		internal string fallbackPath;

		AsyncAsset<AudioClip> voice;
		LoadState loadState = LoadState.None;
		internal enum LoadState
		{
			None = 0,
			LoadInitiated = 1,
			FallbackLoadInitiated = 2,
			LoadComplete = 3,
		}
		internal static VoiceAsset WrapLoadedAudioClip(AudioClip clip)
		{
			return new VoiceAsset { voice = new AsyncAsset<AudioClip>(clip), loadState = LoadState.LoadComplete };
		}
		/// <summary>
		/// Advances one step per call, so callers poll it until the returned asset reports Loaded;
		/// it may return null or an unfinished load.
		/// </summary>
		internal AsyncAsset<AudioClip> GetAudio()
		{
			if(loadState == LoadState.LoadComplete)
				return voice;
			if(loadState == LoadState.None)
			{
				// The first call only starts the load; the checks below then see voice either null
				// or not yet Loaded.
				voice = LoadAudioClipAsync(language, file, VoiceSubset.Unit);
				loadState = LoadState.LoadInitiated;
			}
			if(loadState == LoadState.LoadInitiated || loadState == LoadState.FallbackLoadInitiated)
			{
				bool loadFallback = false;
				// Null means GetLanguageBundleID found no bundle; the fallback is tried only once,
				// and only if one exists.
				if(voice == null)
				{
					if (loadState != LoadState.FallbackLoadInitiated && fallbackPath != null)
						loadFallback = true;
					else
						loadState = LoadState.LoadComplete;
				}
				else if(voice.Loaded)
				{
					// A finished load with no asset means the nationalized file is missing, so the
					// unpostfixed fallback is requested; a failed fallback just completes with a
					// null asset.
					if(voice.Asset == null && loadState != LoadState.FallbackLoadInitiated && fallbackPath != null)
						loadFallback = true;
					else
						loadState = LoadState.LoadComplete;
				}
				if(loadFallback)
				{
					voice = LoadAudioClipAsync(language, fallbackPath, VoiceSubset.Unit);
					if(voice == null)
						loadState = LoadState.LoadComplete;
					else
						loadState = LoadState.FallbackLoadInitiated;
				}
			}
			// Once LoadComplete, the same AsyncAsset is returned on every later call.
			return voice;
		}
	}

	[System.Serializable]
	public class Voice
	{
		public ReportChannel channel;
		public ReportCause cause;
		public int priority;
		public bool restrictor;
		public Restriction restriction;
		public VoicePack[] packs;
	}

	public enum ReportCause
	{
		Acknowledge,
		Success,
		StatusSuffer,
		StatusTracks,
		StatusEngine,
		StatusWeapon,
		StatusDead,
		DefaultDriver,
		DefaultGunner,
		NotifyTarget
	}

	public enum ReportChannel
	{
		Transmission,
		Live,
		Variable
	}

	public enum ReportType
	{
		Selection,
		Movement,
		Attack,
		Detection,
		Damage,
		BanzaiCharge,
		NavalAttack
	}
	[System.Serializable]
	public struct Restriction
	{
		public float restrictionRadius;
		public float inRangeRestrictionDuration;
		public float outOfRangeRestrictionDuration;
	}
	[System.Serializable]
	public class ReportClass
	{
		[ReadOnly]
		public ReportType reportType;
		public Voice[] voices;
		internal ReportClass(ReportType type)
		{
			reportType = type;
		}
	}

	public ReportClass[] reports = new ReportClass[]
	{
		new ReportClass(ReportType.Selection),
		new ReportClass(ReportType.Movement),
		new ReportClass(ReportType.Attack),
		new ReportClass(ReportType.Detection),
		new ReportClass(ReportType.Damage)
	};

	private static VoiceLibrary _instance;
	/// <summary>
	/// Indexed by (int)campaignPack in LoadAudioClip, so CampaignPack values must line up with
	/// these positions.
	/// </summary>
	static AssetBundleManager.AssetBundleNames[] addonVoiceBundles = new AssetBundleManager.AssetBundleNames[]
	{
		AssetBundleManager.AssetBundleNames.VoiceLibrary,
		AssetBundleManager.AssetBundleNames.Addon1Voices,
		AssetBundleManager.AssetBundleNames.Addon2Voices,
		AssetBundleManager.AssetBundleNames.Addon3Voices,
		AssetBundleManager.AssetBundleNames.Addon4Voices
	};
	/// <summary>
	/// Loaded on first access and cached; Unity's null check also reloads it if the cached object
	/// has been destroyed.
	/// </summary>
	internal static VoiceLibrary instance
	{
		get
		{
			if (_instance == null)
			{
				_instance = AssetBundleManager.LoadAsset<VoiceLibrary>(AssetBundleManager.AssetBundleNames.VoiceLibrary, "Assets/Sounds/VoiceLibrary.asset");
			}
			return _instance;
		}
	}

	/// <summary>
	/// Maps each configured voice language m to a container position in every VoiceNation.languages
	/// list. Native languages map to their enum index; others get the list count before their
	/// container is appended, e.g. with ten natives and voiceLanguages {English, X, Y} where X and
	/// Y are not native, the result is {0, 10, 11}. Each nation repeats the same appends, so the
	/// values agree across nations.
	/// </summary>
	internal int[] voiceLanguageIndices;
	internal void PrepareVoiceLibrary()
	{
		voiceLanguageIndices = new int[LocalizationConfig.instance.voiceLanguages.Length];
		// Entries stay -1 if no nation is ever built.
		Utils.Fill(voiceLanguageIndices, -1);
		for (int i = 0, count = reports.Length; i < count; i++)
		{
			// for each report voice type (selection, movement, etc.)
			for (int k = 0, voicesCount = reports[i].voices.Length; k < voicesCount; k++)
			{
				Voice voice = reports[i].voices[k];
				//packs = vehicle categories (type of tank)
				for (int p = voice.packs.Length, packsCount = 0; packsCount < p; packsCount++)
				{
					// for each variations of the same type of tank
					VoicePack pack = voice.packs[packsCount];
					for (int s = pack.variations.Length, variationsCount = 0; variationsCount < s; variationsCount++)
					{
						VoiceVariation variation = pack.variations[variationsCount];
						int min = variation.minVariation;
						int max = variation.maxVariation;
						//now load all voices assets
						int tagSpace = variation.modifierTags.Length + 1;
						variation.voiceMods = new VoiceMod[tagSpace];
						for (int voiceTagIndex = 0; voiceTagIndex < tagSpace; voiceTagIndex++)
						{
							variation.voiceMods[voiceTagIndex] = new VoiceMod();
							string voiceTag = voiceTagIndex > 0 ? variation.modifierTags[voiceTagIndex - 1] : string.Empty;
							// for each nation of voice
							// for each language (english, french, russian...)
							//voice path e.g. 'Voices/US/Engineer_3c'
							string path = voiceTag.Length > 0 ? variation.pathBase + "_" + voiceTag : variation.pathBase;
							for (int l = 0; l < (int)VoiceNationality.COUNT; l++)
							{
								VoiceNation nation = new VoiceNation();
								variation.voiceMods[voiceTagIndex].nations[l] = nation;
								string nationalizedPath = path;
								string fallbackBasePath = null;
								string countrySoundPath = voiceNationalityPostfixes[l];
								if (countrySoundPath.Length > 0)
								{
									fallbackBasePath = nationalizedPath;
									// The postfix goes right before the first '/', so
									// "Voices/Tank" with "c" becomes "Voicesc/Tank"; a path with
									// no '/' makes Insert throw. The plain path is kept as the
									// fallback.
									nationalizedPath = nationalizedPath.Insert(nationalizedPath.IndexOf('/'), countrySoundPath);
								}
								//load voices for different var assets of the same language (english, french, russian...)
								//nativeVoiceLanguagePaths = language = english, french, russian...
								for (int j = 0; j < (int)NativeVoiceLanguage.COUNT; j++)
								{
									// Must run before the loop below, which relies on the native
									// containers already occupying indices 0 to COUNT - 1.
									LoadLanguage(nation, min, max, nativeVoiceLanguagePaths[j], nationalizedPath, fallbackBasePath);
								}
								for (int m = 0, voiceLangCount = LocalizationConfig.instance.voiceLanguages.Length; m < voiceLangCount; m++)
								{
									int langIndex = LocalizationConfig.GetLanguageIndex(nativeVoiceLanguagePaths, LocalizationConfig.instance.voiceLanguages[m]);
									if (langIndex < 0)
									{
										voiceLanguageIndices[m] = nation.languages.Count;
										LoadLanguage(nation, min, max, LocalizationConfig.instance.voiceLanguages[m], nationalizedPath, fallbackBasePath);
									}
									else
									{
										voiceLanguageIndices[m] = langIndex;
									}
								}
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Appends the container even when max is below min, leaving it empty, so container indices
	/// stay aligned. Numbers are two-digit, e.g. min 1 and max 3 give files ending "_01", "_02" and
	/// "_03".
	/// </summary>
	void LoadLanguage(VoiceNation vnation, int min, int max, string languagePath, string nationPath, string fallbackPath)
	{
		VoiceContainer container = new VoiceContainer();
		vnation.languages.Add(container);
		for (int k = min; k <= max; k++)
		{
			string num = string.Format("{0:D2}", k);
			VoiceAsset voice = new VoiceAsset();
			voice.language = languagePath;
			voice.file = nationPath + "_" + num;
			if (fallbackPath != null)
				voice.fallbackPath = fallbackPath + "_" + num;
			container.voices.Add(voice);
		}
	}
	internal enum VoiceSubset
	{
		Mission = 0,
		Briefing,
		Diary,
		Extras,
		Unit,
	}
	/// <summary>
	/// Returns 0 for the main VoiceLibrary bundle, otherwise the global language index for a
	/// language bundle; a negative result means no bundle holds this language. Unit voices in a
	/// native language and mission or briefing audio in a campaign language use the main bundle.
	/// </summary>
	internal static int GetLanguageBundleID(string language, VoiceSubset subset)
	{
		if(subset == VoiceSubset.Unit)
		{
			int voiceLanguageIndex = LocalizationConfig.GetLanguageIndex(nativeVoiceLanguagePaths, language);
			if (voiceLanguageIndex >= 0)
				return 0;
		}
		if(subset == VoiceSubset.Mission || subset == VoiceSubset.Briefing)
		{
			int campaignLanguageIndex = LocalizationConfig.GetLanguageIndex(LocalizationConfig.instance.campaignLanguages, language);
			if (campaignLanguageIndex >= 0)
				return 0;
		}
		return LocalizationConfig.instance.GetLanguageGlobalIndexEx(language);
	}
	/// <summary>
	/// Synchronous load: an addon campaign bundle is searched first under its own folder, and a
	/// miss falls through to the general bundle choice.
	/// </summary>
	internal static AudioClip LoadAudioClip(string language, string file, VoiceSubset subset, CampaignPack campaignPack)
	{
		if (campaignPack != CampaignPack.None)
		{
			AssetBundleManager.AssetBundleNames addonBundle = addonVoiceBundles[(int)campaignPack];
			AudioClip clip = AssetBundleManager.LoadAsset<AudioClip>(addonBundle, "Assets/" + campaignPack.ToString() + "/Sounds/Voices/" + language + "/" + file + ".wav");
			if (clip != null)
				return clip;
		}
		int languageID = GetLanguageBundleID(language, subset);
		if (languageID < 0)
			return null;
		if (languageID > 0)
			return AssetBundleManager.LoadLanguageAsset<AudioClip>(languageID, "Assets/Sounds/Voices/" + language + "/" + file + ".wav");
		return AssetBundleManager.LoadAsset<AudioClip>(AssetBundleManager.AssetBundleNames.VoiceLibrary, "Assets/Sounds/Voices/" + language + "/" + file + ".wav");
	}
	/// <summary>
	/// Async counterpart without the campaign lookup; returns null when no bundle holds the
	/// language.
	/// </summary>
	internal static AsyncAsset<AudioClip> LoadAudioClipAsync(string language, string file, VoiceSubset subset)
	{
		int languageID = GetLanguageBundleID(language, subset);
		if (languageID < 0)
			return null;
		if (languageID > 0)
			return AssetBundleManager.LoadLanguageAssetAsync<AudioClip>(languageID, "Assets/Sounds/Voices/" + language + "/" + file + ".wav");
		return AssetBundleManager.LoadAssetAsync<AudioClip>(AssetBundleManager.AssetBundleNames.VoiceLibrary, "Assets/Sounds/Voices/" + language + "/" + file + ".wav");
	}
}
