/*
 * Blends scene weather between authored WeatherSetup presets and pushes the result to lighting,
 * skybox, particles, audio, wind, fog, lightning and post-processing. Start sets snow and mud
 * shader globals, then FinishInit finds the scene components and applies a clone of setup 0, which
 * becomes the live blend target in currentWeatherSetup. ChangeToWeatherSetup starts a timed
 * transition in the shared State, or queues one while another is running. ServerUpdate advances
 * that State and the gameplay modifiers, and OnServerInterpolate lerps the visual fields and
 * writes them out through ApplyWeatherSetup. ClientUpdate refreshes per-frame lighting globals and
 * drives the effect components.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Because of this attribute Start and FinishInit also run in the editor, which is why sound
/// playback and the skybox material checks are guarded by Application.isPlaying.
/// </summary>
[ExecuteInEditMode] // needed for fading between setups in edit mode
public class WeatherControl : MonoBehaviourSingletonEditMode<WeatherControl>
{
	/// <summary>
	/// One authored weather preset. The entries in weatherSetups are the blend endpoints and are
	/// only read, while currentWeatherSetup is a clone that receives the blended values.
	/// </summary>
	[System.Serializable]
	public class WeatherSetup : ISerializationCallbackReceiver
	{
		public string name = "Sunshine";
		/// <summary>
		/// Holds 27 floats, the 3 × 9 coefficient count of a SphericalHarmonicsL2. The values are
		/// lerped element by element and loaded into RenderSettings.ambientProbe when the setup is
		/// applied.
		/// </summary>
		public float[] skyboxSHData = new float[27];
		public Color sunlightColor = Color.white;
		public float sunlightIntensity = 1.0f;
		/// <summary>
		/// Yaw and pitch are in degrees and become the sun rotation as Quaternion.Euler(pitch, yaw,
		/// 0).
		/// </summary>
		public float sunlightYaw = 330f;
		public float sunlightPitch = 45f;
		public float ambientLightIntensity = 1.0f;
		public float cameraLinkedLightIntensity;

		public int rainParticleNumber = 0;
		public int rainSplashParticleNumber;
		public float rainAmbientVolume;
		public float rainDetailsVolume;
		public float deferredRainWetness;
		public float deferredRainOriginalNormalDamping;
		public float deferredRainPuddleTreshold;
		public float deferredRainPuddleFadeRange = 0.2f;
		public float deferredRainRippleStrength;
		public float deferredRainSurfaceFlowStrength;
		public float deferredRainSurfaceFlowStrengthVertical;
		public int snowParticleNumber;
		public float sandstormStrength;
		public Color sandstormColor = new Color( 0.6f, 0.33f, 0.13f );
		public float sandstormHeight = 30f;
		public float sandstormDensity = 0.05f;
		public int sandstormSparkleParticleNumber;
		public int sandstormDebrisParticleNumber;
		public float sandstormCalmSoundVolume;
		public float sandstormStrongSoundVolume;
		public float windAngleForUnityWind;
		public Vector3 windSpeedForRainAndSnow = Vector3.zero;
		public float windStrengthForUnityWind = 0.15f;
		public float lightningMinStrikesPerMinute;
		public float lightningMaxStrikesPerMinute;
		public Color fogColor = Color.gray;
		public float fogStartPercentage = 0.55f;
		public float fogMaxDensity = 0.001f;
		public Texture skyboxCubemap;

		/// <summary>
		/// The stored field is offset by -1, so a serialized 0 reads as 1. For example, setting 1.5
		/// stores 0.5, and the getter returns 1.5 again.
		/// </summary>
		public float fowDarkeningMultiplier
		{
			get { return _fowDarkeningMultiplier + 1f; }
			set { _fowDarkeningMultiplier = value - 1f; }
		}
		public float fowDesaturationMultiplier
		{
			get { return _fowDesaturationMultiplier + 1f; }
			set { _fowDesaturationMultiplier = value - 1f; }
		}

		[SerializeField] private float _fowDarkeningMultiplier;
		[SerializeField] private float _fowDesaturationMultiplier;

		public bool airSupportDisabled;
		public float sightRangeMultiplier = 1f;


		/// <summary>
		/// The internal fields are filled only on the live blended setup. factor is the blend
		/// weight toward setup B, and the two cubemaps are the A and B skybox textures.
		/// </summary>
		internal float factor;
		internal Texture skyboxCubemap0;
		internal Texture skyboxCubemap1;
		public Material skyboxMaterial;
		internal Material interpolatedSkyboxMaterial;

		/// <summary>
		/// MemberwiseClone shares reference fields, so the SH array is copied into a fresh one.
		/// Without that copy, the per-element writes in InterpolateWeatherSetups would overwrite
		/// setup 0's own data.
		/// </summary>
		public WeatherSetup Clone()
		{
			WeatherSetup newSetup = (WeatherSetup)MemberwiseClone();
			newSetup.skyboxSHData = new float[27];
			skyboxSHData.CopyTo( newSetup.skyboxSHData, 0 );
			return newSetup;
		}

		public void OnBeforeSerialize()
		{
		}
		/// <summary>
		/// A zero or negative sightRangeMultiplier after deserialization is replaced with 1, so it
		/// cannot scale sight range down to nothing.
		/// </summary>
		public void OnAfterDeserialize()
		{
			if (sightRangeMultiplier < Mathf.Epsilon)
				sightRangeMultiplier = 1f;
		}
	}

	[System.Serializable]
	public class ChangeRequest
	{
		/// <summary>
		/// An index of -1 means "the next setup in the list", which ChangeToNextWeatherSetup relies
		/// on.
		/// </summary>
		public float changeDuration;
		public int nextWeatherSetupIndex = -1;
	}

	[System.Serializable]
	public class State
	{
		/// <summary>
		/// interpolationFactor runs from 0 to 1 between currentSetupIndex (A) and nextSetupIndex
		/// (B). nextWeatherTime is the ElapsedTime at which the transition ends.
		/// </summary>
		public float interpolationFactor;
		public int currentSetupIndex;
		public bool isInterpolating;
		public float changeDuration;
		public float nextWeatherTime;

		/// <summary>
		/// This is only read by OnLoadGame, which converts the fractional index into the current,
		/// next and factor fields.
		/// </summary>
		[KiteSerializer.Obsolete]
		public float interpolatedWeatherSetupIndex = -1.0f;
		public int nextSetupIndex = -1;
		/// <summary>
		/// Holds requests that arrive during a transition. Each one starts in FIFO order when the
		/// previous transition finishes.
		/// </summary>
		public Queue<ChangeRequest> changeRequestQueue = new Queue<ChangeRequest>();
	}

	/// <summary>
	/// Holds the GameLogic.serverTime of the last interpolation step, so ServerUpdate steps at most
	/// once per server time value.
	/// </summary>
	float lastInterpolate;
	const float interpolationInterval = 0;

	//---------------------------------------------

	public bool enableSnow = false;
	public Texture2D snowAlbedo;
	public Texture2D snowNormal;
	public Texture2D snowSpecular;
	public Texture2D snowMask;
	public Color snowColor = Color.white;
	public float snowTextureTiling = 1.0f;
	public float snowMaskTiling = 1.0f;
	/// <summary>
	/// This is excluded from Unity serialization. OnLoadGame rebuilds the runtime fields after the
	/// game state is loaded.
	/// </summary>
	[System.NonSerialized] [HideInInspector] public State state = new State();
	[Range(0.0f, 90.0f)]
	public float snowStickAngle = 60f;
	[Range(0.0f, 20.0f)]
	public float snowStickRange = 7f;
	[Range( 0.0f, 1.0f )]
	public float snowOpacity = 1;

	//---------------------------------------------

	public bool enableMud = false;
	public Texture2D mudAlbedo;
	public Texture2D mudNormal;
	public Texture2D mudMask;
	public Color shallowMudColor = Color.white;
	public Color deepMudColor = Color.white;
	/// <summary>
	/// Reads currentWeatherSetup whenever any setups exist, so it expects FinishInit to have
	/// created the clone. Rainy effects count as needed above a blended wetness of 0.4.
	/// </summary>
	internal bool rainyEffectsNeeded { get {
		return ( weatherSetups.Count > 0 && currentWeatherSetup.deferredRainWetness > 0.4f ); } }
	public float mudTextureTiling = 1.0f;
	public float mudMaskTiling = 1.0f;
	public float mudMaxHeight = 2F;
	[Range( 0.0f, 1.0f )]
	public float mudFullPercent = 0.5F;
	[Range( 0.0f, 1.0f )]
	public float mudMaxStrengthDeep = 1.0f;
	[Range( 0.0f, 1.0f )]
	public float mudMaxStrengthShallow = 0.7f;
	public float mudIncreaseSpeed = 0.2f; // igrac je u luzi
	public float mudDecreaseSpeed = 0.01f; // igrac je na suhom
	public float mudWashOffSpeed = 0.2f; // longpress
	public float mudDryingSpeed = 0.05f;
	public float mudWetteningSpeedInMud = 0.2f;
	public float mudWetteningSpeedInWater = 1f;
	public float mudColorFactorChangeSpeed = 0.2f;

	//---------------------------------------------

	[HideInInspector] public List<WeatherSetup> weatherSetups = new List<WeatherSetup>();
	public GameObject vehicleHeadLightPrefab;
	public GameObject vehicleTailLightPrefab;

	public Texture2D cameraLinkedLightTexture;

	//--

	[HideInInspector] public WeatherSetup currentWeatherSetup;
	/// <summary>
	/// Set in play mode when any setup has a skybox material, and never cleared afterwards. It
	/// gates the skybox blending and the USE_SKYBOX_FROM_WEATHER keyword.
	/// </summary>
	bool skyboxMaterialsSet = false;
	public Shader interpolatedSkyboxShader;
	/// <summary>
	/// A 1×1 linear texture created in Start. It is the fallback for missing snow or mud normal
	/// maps.
	/// </summary>
	Texture2D defaultNormalTexture;

	Rain rain;
	DeferredRain deferredRain;
	RainSplash rainSplash;
	AudioSource rainSoundAmbient;
	AudioSource[] rainSoundDetails;
	/// <summary>
	/// Holds the authored volume of each detail AudioSource, by the same index as rainSoundDetails.
	/// Applied volumes are these values scaled, so the per-source mix is kept.
	/// </summary>
	float[] rainDetailVolumes;

	Snowfall snowfall;

	SandstormParticles sandstormSparkles;
	SandstormParticles sandstormDebris;
	AudioSource sandstormCalmSound;
	AudioSource sandstormStrongSound;

	WindZone windZone;

	Lightning lightning;


	KitePostProcessingProfile kitePostProcessingProfile;

	/// <summary>
	/// Also guards against a null list, unlike the Count checks elsewhere.
	/// </summary>
	public bool hasSetups { get { return ( weatherSetups != null && weatherSetups.Count > 0 ); } }

	//--

	void Start()
	{
		// Need to do this in Start() and not in Awake(), because here other objects are already created (Scene objects)
		defaultNormalTexture = new Texture2D(1, 1, TextureFormat.ARGB32, false, true);
		// Every channel, alpha included, is 0.5, the mid-value an encoded normal uses for no
		// offset.
		defaultNormalTexture.SetPixel(0, 0, Color.white * .5f);
		defaultNormalTexture.Apply();

		// Binds setup 0's cubemap before any blend exists, with blending switched off.
		if ( weatherSetups.Count > 0 && weatherSetups[0].skyboxCubemap )
		{
			Shader.SetGlobalTexture( "_WeatherSkyboxCubemap0", weatherSetups[0].skyboxCubemap );
			Utils.SetShaderKeyword( "SKYBOX_INTERPOLATING", false );
		}

		// Apply must come before FinishInit, because ApplyWeatherSetup checks the ambient mode
		// that Apply sets to Custom.
		Apply();

		// FinishInit overwrites this with the setup's own value when any setups exist.
		Shader.SetGlobalFloat( "_AmbientLightIntensity", 1f );

		if ( !Sunlight.Instance )
			Debug.LogError( "No Sunlight on level!" );

		FinishInit();
	}

	/// <summary>
	/// Looks up every effect component in the scene. Any that are absent stay null, and later calls
	/// skip them.
	/// </summary>
	void FinishInit()
	{
		rain = FindObjectOfType<Rain>();
		if ( rain )
		{
			rainSplash = FindObjectOfType<RainSplash>();
			rainSoundAmbient = rain.GetComponent<AudioSource>();
			// Sounds start playing at volume 0 only in play mode. ApplyWeatherSetup then raises
			// them to the setup's volume.
			if ( rainSoundAmbient && Application.isPlaying )
			{
				rainSoundAmbient.volume = 0;
				rainSoundAmbient.Play();
			}

			var rainSoundsObject = GameObject.Find( "RainSounds" );
			if ( rainSoundsObject )
			{
				rainSoundDetails = rainSoundsObject.GetComponentsInChildren<AudioSource>();
				if ( rainSoundDetails == null || rainSoundDetails.Length == 0 )
				{
					Debug.Log( "No rain detail AudioSources found under the RainSounds GameObject." );
				}
				else
				{
					// The authored volumes are captured before they are zeroed. Reordering these
					// steps would record 0 and leave detail rain silent for good.
					rainDetailVolumes = new float[rainSoundDetails.Length];
					for ( int i = 0; i < rainSoundDetails.Length; i++ )
					{
						rainDetailVolumes[i] = rainSoundDetails[i].volume;
						if ( Application.isPlaying )
						{
							rainSoundDetails[i].volume = 0;
							rainSoundDetails[i].Play();
						}
					}
				}
			}
			else
			{
				Debug.Log( "There are no RainSounds GameObject on this level." );
			}
		}

		deferredRain = FindObjectOfType<DeferredRain>();

		snowfall = FindObjectOfType<Snowfall>();

		windZone = FindObjectOfType<WindZone>();

		lightning = FindObjectOfType<Lightning>();

		var sandstormParticleScripts = FindObjectsOfType<SandstormParticles>();
		foreach ( var sandstormParticleScript in sandstormParticleScripts )
		{
			// The two sandstorm particle systems are told apart only by their shader name suffix.
			// Any other shader is ignored.
			if ( sandstormParticleScript.material.shader.name.EndsWith( "Sparkles" ) )
				sandstormSparkles = sandstormParticleScript;
			else if ( sandstormParticleScript.material.shader.name.EndsWith( "Debris" ) )
				sandstormDebris = sandstormParticleScript;
		}

		// The sandstorm sounds are found by GameObject name among the camera's child AudioSources.
		var cameraAudioSources = FindObjectOfType<CameraControl>().GetComponentsInChildren<AudioSource>();
		foreach ( var cameraAudioSource in cameraAudioSources )
		{
			if ( cameraAudioSource.name == "SandstormCalmSound" )
				sandstormCalmSound = cameraAudioSource;
			else if ( cameraAudioSource.name == "SandstormStrongSound" )
				sandstormStrongSound = cameraAudioSource;
		}
		// This profile receives the sandstorm and fog-of-war values in ApplyWeatherSetup.
		kitePostProcessingProfile = CameraControl.main3D.GetComponent<KitePostProcessing>().profile;

		if ( weatherSetups.Count > 0 )
		{
			// Cloning keeps weatherSetups[0] intact while the live setup is blended.
			currentWeatherSetup = weatherSetups[0].Clone();

			ApplyWeatherSetup( currentWeatherSetup );
		}

		// In play mode the component disables itself. The internal update methods below are plain
		// calls and do not depend on it being enabled.
		if ( Application.isPlaying )
			enabled = false;
	}

	/// <summary>
	/// Converts the obsolete fractional index. For example, 2.3 while interpolating gives current
	/// 2, next 3 and a factor of about 0.3. When not interpolating, only the current index is set.
	/// </summary>
	internal void OnLoadGame()
	{
		if ( state.interpolatedWeatherSetupIndex != -1f )
		{
			state.currentSetupIndex = Mathf.FloorToInt( state.interpolatedWeatherSetupIndex );
			if ( state.isInterpolating )
			{
				state.nextSetupIndex = Mathf.CeilToInt( state.interpolatedWeatherSetupIndex );
				state.interpolationFactor = state.interpolatedWeatherSetupIndex % 1f;
			}
		}

		// Re-running Start rebuilds shader globals, re-finds the components and re-applies setup 0
		// for the loaded level.
		Start();
	}

	/// <summary>
	/// Pushes the level-wide snow and mud shader globals, validates the skybox data and sets up
	/// ambient lighting.
	/// </summary>
	void Apply()
	{
		Utils.SetShaderKeyword( "ENABLE_SNOW", enableSnow );
		if ( enableSnow )
		{
			Shader.SetGlobalColor("_SnowColor", snowColor);

			Shader.SetGlobalTexture("_SnowAlbedoTex", snowAlbedo ? snowAlbedo : Texture2D.whiteTexture);
			Shader.SetGlobalTexture("_SnowNormalTex", snowNormal ? snowNormal : defaultNormalTexture);
			Shader.SetGlobalTexture("_SnowSpecularTex", snowSpecular ? snowSpecular : Texture2D.blackTexture);
			Shader.SetGlobalTexture("_SnowMaskTex", snowMask);

			Shader.SetGlobalFloat("_SnowTextureTiling", snowTextureTiling);
			Shader.SetGlobalFloat("_SnowMaskTiling", snowMaskTiling);

			// The two cosines bound the slope band where snow sticks. With 60 and 7 these are cos
			// 60° = 0.5 and cos 67° ≈ 0.391.
			Shader.SetGlobalFloat("_SnowMaxAngleCos", Mathf.Cos(snowStickAngle * Mathf.Deg2Rad));
			Shader.SetGlobalFloat("_SnowMinAngleCos", Mathf.Cos((snowStickAngle + snowStickRange) * Mathf.Deg2Rad));
			Shader.SetGlobalFloat("_SnowOpacity", snowOpacity );
		}

		Utils.SetShaderKeyword("ENABLE_MUD", enableMud);
		if (enableMud) // kad bi se instancirao za svaki slucaj ak se promjeni
		{
			Shader.SetGlobalTexture("_MudAlbedoTex", mudAlbedo ? mudAlbedo : Texture2D.whiteTexture);
			Shader.SetGlobalTexture("_MudNormalTex", mudNormal ? mudNormal : defaultNormalTexture);
			Shader.SetGlobalTexture("_MudMaskTex", mudMask);

			Shader.SetGlobalFloat("_MudTextureTiling", mudTextureTiling);
			Shader.SetGlobalFloat("_MudMaskTiling", mudMaskTiling);

			Shader.SetGlobalFloat("_MudMaxHeight", mudMaxHeight);
			Shader.SetGlobalFloat("_MudFullPercent", mudFullPercent);
		}

		// A setup with a material but no baked cubemap is logged but still counted, so
		// skyboxMaterialsSet can be true with a null cubemap.
		if ( Application.isPlaying )
		{
			for ( var i = 0; i < weatherSetups.Count; i++ )
			{
				if ( weatherSetups[i].skyboxMaterial )
				{
					if ( !weatherSetups[i].skyboxCubemap )
						Debug.LogError( "Material set for " + weatherSetups[i].name + " weather setup, but it is not baked!" );
					skyboxMaterialsSet = true;
				}
				else
				{
					Debug.LogError( "No skybox material set for " + weatherSetups[i].name + " weather setup!" );
				}
			}
		}
		Utils.SetShaderKeyword( "USE_SKYBOX_FROM_WEATHER", skyboxMaterialsSet );

		// Custom mode makes ApplyWeatherSetup also derive RenderSettings.ambientLight from each
		// new SH probe.
		RenderSettings.ambientMode = AmbientMode.Custom;
		if ( !skyboxMaterialsSet )
			UpdateAmbientColor( RenderSettings.ambientProbe );

		Shader.SetGlobalTexture( "_CameraLinkedLightTexture", cameraLinkedLightTexture );
	}

	/// <summary>
	/// Falls back to Time.timeSinceLevelLoad when no GameLogic exists, so transitions also time
	/// correctly in edit mode.
	/// </summary>
	static float ElapsedTime { get { return GameLogic.instance ? GameLogic.instance.elapsedTime : Time.timeSinceLevelLoad; } }

	public void ChangeToNextWeatherSetup( float changeDuration )
	{
		ChangeToWeatherSetup( -1, changeDuration );
	}

	/// <summary>
	/// Transitions never overlap. A call made while one is running is queued with its own duration
	/// and starts when the current one completes.
	/// </summary>
	public void ChangeToWeatherSetup( int weatherSetupIndex, float changeDuration )
	{
		if ( state.isInterpolating )
		{
			state.changeRequestQueue.Enqueue( new ChangeRequest{ changeDuration = changeDuration, nextWeatherSetupIndex = weatherSetupIndex } );
			return;
		}

		state.isInterpolating = true;
		state.changeDuration = changeDuration;
		state.nextWeatherTime = ElapsedTime + changeDuration;
		// A negative index steps forward but clamps at the last setup. With 3 setups and current
		// 2, next stays 2, so the transition blends a setup into itself.
		state.nextSetupIndex = weatherSetupIndex < 0 ?
			Mathf.Min( state.currentSetupIndex + 1, weatherSetups.Count - 1 ) :
			weatherSetupIndex;
		// Starting above Mathf.Epsilon means the first apply already turns on SKYBOX_INTERPOLATING
		// and binds both cubemaps.
		state.interpolationFactor = 0.01f;
	}

	/// <summary>
	/// Freezes the blend at its current factor and drops any queued requests. With nextSetupIndex
	/// at -1, setup B falls back to setup A.
	/// </summary>
	public void StopInterpolating()
	{
		state.isInterpolating = false;
		state.nextSetupIndex = -1;
		state.changeRequestQueue.Clear();
	}

	/// <summary>
	/// Turns elapsed time into the blend factor and completes the transition once progress passes
	/// 1.
	/// </summary>
	void UpdateInterpolatedIndex()
	{
		if ( !state.isInterpolating ) return;

		float remainingTime = state.nextWeatherTime - ElapsedTime;
		// For example, duration 10, end time 110 and elapsed 104 give remaining 6 and progress
		// 0.4. A zero duration finishes on the first update after time has advanced.
		float progress = ( state.changeDuration - remainingTime ) / state.changeDuration;

		// Completion needs progress strictly above 1. The next setup then becomes current and the
		// factor resets to 0.
		if ( progress > 1.0f )
		{
			state.isInterpolating = false;
			state.interpolationFactor = 0.0f;
			state.currentSetupIndex = state.nextSetupIndex;
			state.nextSetupIndex = -1;
			// The next queued request starts at once, from the setup just reached.
			if ( state.changeRequestQueue.Count > 0 )
			{
				var changeRequest = state.changeRequestQueue.Dequeue();
				ChangeToWeatherSetup( changeRequest.nextWeatherSetupIndex, changeRequest.changeDuration );
			}
		}
		else if ( progress > 0.0f )
		{
			state.interpolationFactor = progress;
		}

		// Clamping keeps the factor in 0..1 even when the time is NaN or skewed.
		state.interpolationFactor = Mathf.Clamp01( state.interpolationFactor );
	}

	/// <summary>
	/// Writes lerped values from setup A toward setup B into currentWeatherSetup. ApplyWeatherSetup
	/// then pushes them out.
	/// </summary>
	void InterpolateWeatherSetups()
	{
		if ( weatherSetups.Count <= 0 ) return;

		WeatherSetup setupA = weatherSetups[state.currentSetupIndex];
		// B falls back to A when only one setup exists or nothing is pending, so every lerp
		// returns A's values.
		WeatherSetup setupB = weatherSetups.Count == 1 || state.nextSetupIndex < 0 ? setupA : weatherSetups[state.nextSetupIndex];
		float factor = state.interpolationFactor;

		// The factor is stored on the live setup, because ApplyWeatherSetup reads it for the
		// shader blend and the skybox keyword.
		currentWeatherSetup.factor = factor;

		if ( skyboxMaterialsSet )
		{
			currentWeatherSetup.skyboxCubemap0 = setupA.skyboxCubemap;
			currentWeatherSetup.skyboxCubemap1 = setupB.skyboxCubemap;

			// Only the SH lighting is lerped here. The cubemaps are passed on as a pair and
			// blended on the GPU by the factor.
			for ( int i = 0; i < 27; i++ )
				currentWeatherSetup.skyboxSHData[i] = Mathf.Lerp( setupA.skyboxSHData[i], setupB.skyboxSHData[i], factor );

			currentWeatherSetup.skyboxMaterial = setupA.skyboxMaterial;
			if ( setupA.skyboxMaterial && setupB.skyboxMaterial )
			{
				// The blend material is created once and reused on later calls.
				if ( !currentWeatherSetup.interpolatedSkyboxMaterial )
					currentWeatherSetup.interpolatedSkyboxMaterial = new Material( interpolatedSkyboxShader );

				currentWeatherSetup.interpolatedSkyboxMaterial.SetTexture( "_Tex", setupA.skyboxMaterial.GetTexture( "_Tex" ) );
				// _Tex2 takes setup B's _Tex, so one material can show both skyboxes. Tint,
				// exposure and rotation are lerped, and _Factor sets the texture mix.
				currentWeatherSetup.interpolatedSkyboxMaterial.SetTexture( "_Tex2", setupB.skyboxMaterial.GetTexture( "_Tex" ) );

				currentWeatherSetup.interpolatedSkyboxMaterial.SetColor( "_Tint", Color.Lerp( setupA.skyboxMaterial.GetColor( "_Tint" ), setupB.skyboxMaterial.GetColor( "_Tint" ), factor ) );
				currentWeatherSetup.interpolatedSkyboxMaterial.SetFloat( "_Exposure", Mathf.Lerp( setupA.skyboxMaterial.GetFloat( "_Exposure" ), setupB.skyboxMaterial.GetFloat( "_Exposure" ), factor ) );
				currentWeatherSetup.interpolatedSkyboxMaterial.SetFloat( "_Rotation", Mathf.Lerp( setupA.skyboxMaterial.GetFloat( "_Rotation" ), setupB.skyboxMaterial.GetFloat( "_Rotation" ), factor ) );
				currentWeatherSetup.interpolatedSkyboxMaterial.SetFloat( "_Factor", factor );
			}
		}

		currentWeatherSetup.sunlightColor				= Color.Lerp( setupA.sunlightColor, setupB.sunlightColor, factor );
		currentWeatherSetup.sunlightIntensity			= Mathf.Lerp( setupA.sunlightIntensity, setupB.sunlightIntensity, factor );
		currentWeatherSetup.sunlightYaw					= Mathf.Lerp( setupA.sunlightYaw, setupB.sunlightYaw, factor );
		currentWeatherSetup.sunlightPitch				= Mathf.Lerp( setupA.sunlightPitch, setupB.sunlightPitch, factor );
		currentWeatherSetup.ambientLightIntensity		= Mathf.Lerp( setupA.ambientLightIntensity, setupB.ambientLightIntensity, factor );
		currentWeatherSetup.cameraLinkedLightIntensity	= Mathf.Lerp( setupA.cameraLinkedLightIntensity, setupB.cameraLinkedLightIntensity, factor );

		// Particle counts are lerped as floats and then truncated. For example, 0 to 1000 at
		// factor 0.3456 gives 345.
		currentWeatherSetup.rainParticleNumber			= (int)Mathf.Lerp( (float)setupA.rainParticleNumber, (float)setupB.rainParticleNumber, factor );
		currentWeatherSetup.rainSplashParticleNumber	= (int)Mathf.Lerp( (float)setupA.rainSplashParticleNumber, (float)setupB.rainSplashParticleNumber, factor );
		currentWeatherSetup.rainAmbientVolume			= Mathf.Lerp( setupA.rainAmbientVolume, setupB.rainAmbientVolume, factor );
		currentWeatherSetup.rainDetailsVolume			= Mathf.Lerp( setupA.rainDetailsVolume, setupB.rainDetailsVolume, factor );

		currentWeatherSetup.deferredRainWetness				= Mathf.Lerp( setupA.deferredRainWetness, setupB.deferredRainWetness, factor );
		currentWeatherSetup.deferredRainOriginalNormalDamping= Mathf.Lerp( setupA.deferredRainOriginalNormalDamping, setupB.deferredRainOriginalNormalDamping, factor );
		currentWeatherSetup.deferredRainPuddleTreshold		= Mathf.Lerp( setupA.deferredRainPuddleTreshold, setupB.deferredRainPuddleTreshold, factor );
		currentWeatherSetup.deferredRainPuddleFadeRange		= Mathf.Lerp( setupA.deferredRainPuddleFadeRange, setupB.deferredRainPuddleFadeRange, factor );
		currentWeatherSetup.deferredRainRippleStrength		= Mathf.Lerp( setupA.deferredRainRippleStrength, setupB.deferredRainRippleStrength, factor );
		currentWeatherSetup.deferredRainSurfaceFlowStrength	= Mathf.Lerp( setupA.deferredRainSurfaceFlowStrength, setupB.deferredRainSurfaceFlowStrength, factor );
		currentWeatherSetup.deferredRainSurfaceFlowStrengthVertical = Mathf.Lerp( setupA.deferredRainSurfaceFlowStrengthVertical, setupB.deferredRainSurfaceFlowStrengthVertical, factor );

		currentWeatherSetup.snowParticleNumber	= (int)Mathf.Lerp( (float)setupA.snowParticleNumber, (float)setupB.snowParticleNumber, factor );

		currentWeatherSetup.sandstormStrength					= Mathf.Lerp( setupA.sandstormStrength, setupB.sandstormStrength, factor );
		currentWeatherSetup.sandstormColor						= Color.Lerp( setupA.sandstormColor, setupB.sandstormColor, factor );
		currentWeatherSetup.sandstormHeight						= Mathf.Lerp( setupA.sandstormHeight, setupB.sandstormHeight, factor );
		currentWeatherSetup.sandstormDensity					= Mathf.Lerp( setupA.sandstormDensity, setupB.sandstormDensity, factor );
		currentWeatherSetup.sandstormSparkleParticleNumber		= (int)Mathf.Lerp( (float)setupA.sandstormSparkleParticleNumber, (float)setupB.sandstormSparkleParticleNumber, factor );
		currentWeatherSetup.sandstormDebrisParticleNumber		= (int)Mathf.Lerp( (float)setupA.sandstormDebrisParticleNumber, (float)setupB.sandstormDebrisParticleNumber, factor );
		currentWeatherSetup.sandstormCalmSoundVolume			= Mathf.Lerp( setupA.sandstormCalmSoundVolume, setupB.sandstormCalmSoundVolume, factor );
		currentWeatherSetup.sandstormStrongSoundVolume			= Mathf.Lerp( setupA.sandstormStrongSoundVolume, setupB.sandstormStrongSoundVolume, factor );

		currentWeatherSetup.windSpeedForRainAndSnow = Vector3.Lerp( setupA.windSpeedForRainAndSnow, setupB.windSpeedForRainAndSnow, factor );
		currentWeatherSetup.windAngleForUnityWind = Mathf.Lerp( setupA.windAngleForUnityWind, setupB.windAngleForUnityWind, factor );
		currentWeatherSetup.windStrengthForUnityWind = Mathf.Lerp( setupA.windStrengthForUnityWind, setupB.windStrengthForUnityWind, factor );

		currentWeatherSetup.lightningMinStrikesPerMinute	= Mathf.Lerp( setupA.lightningMinStrikesPerMinute, setupB.lightningMinStrikesPerMinute, factor );
		currentWeatherSetup.lightningMaxStrikesPerMinute	= Mathf.Lerp( setupA.lightningMaxStrikesPerMinute, setupB.lightningMaxStrikesPerMinute, factor );

		currentWeatherSetup.fogColor					= Color.Lerp( setupA.fogColor, setupB.fogColor, factor );
		currentWeatherSetup.fogStartPercentage			= Mathf.Lerp( setupA.fogStartPercentage, setupB.fogStartPercentage, factor );
		currentWeatherSetup.fogMaxDensity				= Mathf.Lerp( setupA.fogMaxDensity, setupB.fogMaxDensity, factor );

		// These go through the offset properties, so the lerp works on the real multipliers and
		// not the stored offsets.
		currentWeatherSetup.fowDarkeningMultiplier = Mathf.Lerp( setupA.fowDarkeningMultiplier, setupB.fowDarkeningMultiplier, factor);
		currentWeatherSetup.fowDesaturationMultiplier = Mathf.Lerp( setupA.fowDesaturationMultiplier, setupB.fowDesaturationMultiplier, factor);
	}

	/// <summary>
	/// Blends only the gameplay-relevant fields. ServerUpdate calls it separately from the visual
	/// interpolation.
	/// </summary>
	void InterpolateGameplayModifiers()
	{
		WeatherSetup setupA = weatherSetups[state.currentSetupIndex];
		WeatherSetup setupB = weatherSetups.Count == 1 || state.nextSetupIndex < 0 ? setupA : weatherSetups[state.nextSetupIndex];
		float factor = state.interpolationFactor;

		currentWeatherSetup.sightRangeMultiplier = Mathf.Lerp( setupA.sightRangeMultiplier, setupB.sightRangeMultiplier, factor );
		// Air support stays disabled for the whole transition whenever either endpoint disables
		// it.
		currentWeatherSetup.airSupportDisabled = setupA.airSupportDisabled || setupB.airSupportDisabled;
	}

	/// <summary>
	/// Pushes one setup's values to shaders, render settings and the scene components. Components
	/// that are null are skipped.
	/// </summary>
	public void ApplyWeatherSetup( WeatherSetup setup )
	{
		if ( setup == null ) return;

		Shader.SetGlobalFloat( "_WeatherInterpolationFactor", setup.factor );
		// When no blend pair has been set, the setup's own cubemap is bound to both slots, as
		// happens for the fresh clone in FinishInit.
		Shader.SetGlobalTexture( "_WeatherSkyboxCubemap0", setup.skyboxCubemap0 ? setup.skyboxCubemap0 : (Texture)setup.skyboxCubemap );
		Shader.SetGlobalTexture( "_WeatherSkyboxCubemap1", setup.skyboxCubemap1 ? setup.skyboxCubemap1 : (Texture)setup.skyboxCubemap );
		// Blending is switched on only for a meaningful factor, so a factor of 0 samples cubemap 0
		// alone.
		Utils.SetShaderKeyword( "SKYBOX_INTERPOLATING", setup.factor > Mathf.Epsilon );

		if ( setup.skyboxSHData != null )
		{
			// The ambient probe is replaced from the SH floats and mirrored into global shader
			// constants. In Custom mode, its L0 term also becomes the flat ambient colour.
			RenderSettings.ambientProbe = Utils.LoadSHData( setup.skyboxSHData );
			Utils.SetAmbientProbeToGlobalShaderConstants();

			if ( RenderSettings.ambientMode == AmbientMode.Custom )
				UpdateAmbientColor( RenderSettings.ambientProbe );
		}


		if ( Sunlight.Instance )
		{
			Sunlight.Instance.light.color = setup.sunlightColor;
			Sunlight.Instance.light.intensity = setup.sunlightIntensity;
			Sunlight.Instance.transform.rotation = Quaternion.Euler( setup.sunlightPitch, setup.sunlightYaw, 0.0f );
		}

		Shader.SetGlobalFloat( "_AmbientLightIntensity", setup.ambientLightIntensity );
		Shader.SetGlobalFloat( "_CameraLinkedLightIntensity", setup.cameraLinkedLightIntensity );


		if ( rain )
		{
			rain.currentParticleNumber = setup.rainParticleNumber;
			rain.windSpeed = setup.windSpeedForRainAndSnow;
		}

		if ( rainSplash )
			rainSplash.currentParticleNumber = setup.rainSplashParticleNumber;

		if ( rainSoundAmbient )
		{
			rainSoundAmbient.volume = setup.rainAmbientVolume;
		}
		if ( Application.isPlaying && rainSoundDetails != null && rainSoundDetails.Length > 0 )
		{
			for ( int i = 0; i < rainSoundDetails.Length; i++ )
			{
				// Each source plays at its authored volume times the setup scale. For example, 0.8
				// × 0.5 gives 0.4.
				rainSoundDetails[i].volume = rainDetailVolumes[i] * setup.rainDetailsVolume;
			}
		}


		if ( snowfall )
		{
			snowfall.currentParticleNumber = setup.snowParticleNumber;
			snowfall.windSpeed = setup.windSpeedForRainAndSnow;
		}

		if ( sandstormSparkles )
			sandstormSparkles.currentParticleNumber = setup.sandstormSparkleParticleNumber;

		if ( sandstormDebris )
			sandstormDebris.currentParticleNumber = setup.sandstormDebrisParticleNumber;

		if ( sandstormCalmSound )
			sandstormCalmSound.volume = setup.sandstormCalmSoundVolume;
		if ( sandstormStrongSound )
			sandstormStrongSound.volume = setup.sandstormStrongSoundVolume;


		if ( windZone )
		{
			// The wind angle turns the WindZone about world up, and the strength drives its main
			// wind value.
			windZone.transform.rotation = Quaternion.AngleAxis( setup.windAngleForUnityWind, Vector3.up );
			windZone.windMain = setup.windStrengthForUnityWind;
		}


		if ( lightning )
		{
			lightning.minStrikesPerMinute = setup.lightningMinStrikesPerMinute;
			lightning.maxStrikesPerMinute = setup.lightningMaxStrikesPerMinute;
		}


		// Fog is fitted to the camera rig: the UI camera's parent acts as the pivot, and the main
		// camera sits at distance U from it.
		if ( RenderSettings.fog && CameraControl.main != null && CameraControl.mainUI.transform.parent != null )
		{
			RenderSettings.fogColor = setup.fogColor;

			// J = DxSin(A) / SinC
			// E = Dx( Sin(180 - A) / SinC )
			float X = CameraControl.mainUI.transform.parent.localRotation.eulerAngles.x * Mathf.Deg2Rad; // angle
			// X is the parent's pitch and N is half the vertical field of view, both in radians.
			// MaxFog, from the law of sines, is the distance along the lower edge of the view to
			// the ground.
			float N = CameraControl.main.fieldOfView * 0.5f * Mathf.Deg2Rad; // fov
			float U = ( CameraControl.main.transform.position - CameraControl.mainUI.transform.parent.position ).magnitude;
			// For example, X 60°, N 30° and U 10 give MaxFog = 10 × sin 120° / sin 30° ≈ 17.32.
			float MaxFog = U * ( Mathf.Sin( Mathf.PI - X ) / Mathf.Sin( X - N ) );
			float startFog = MaxFog * ( setup.fogStartPercentage );
			// With a start of 0.55 and a density of 0.001, start ≈ 9.53 and end ≈ (17.32 − 9.53) /
			// 0.001 + 9.53 ≈ 7803.5. A smaller density pushes the end farther away.
			float endFog = ( MaxFog - startFog ) / ( setup.fogMaxDensity ) + startFog;
			RenderSettings.fogStartDistance = startFog;
			RenderSettings.fogEndDistance = endFog;
		}

		// The sandstorm and fog-of-war values go to the post-processing profile that FinishInit
		// cached from the main 3D camera.
		if ( kitePostProcessingProfile != null )
		{
			kitePostProcessingProfile.sandstormModule.strength = setup.sandstormStrength;
			kitePostProcessingProfile.sandstormModule.color = setup.sandstormColor;
			kitePostProcessingProfile.sandstormModule.height = setup.sandstormHeight;
			kitePostProcessingProfile.sandstormModule.density = setup.sandstormDensity;

			kitePostProcessingProfile.fogOfWarModule.darkeningMultiplier = setup.fowDarkeningMultiplier;
			kitePostProcessingProfile.fogOfWarModule.desaturationMultiplier = setup.fowDesaturationMultiplier;
		}
	}

	/// <summary>
	/// Sets the per-frame global light direction, colour and lightning globals that the shaders
	/// read.
	/// </summary>
	void UpdateLightingShaderVariables()
	{
		if ( Sunlight.Instance )
			Shader.SetGlobalVector( "_WorldLightDir", Sunlight.Instance.transform.forward );

		// The blended setup values take priority. The Sunlight component's own values are used
		// only when no setups exist.
		if ( weatherSetups != null && weatherSetups.Count > 0 && currentWeatherSetup != null )
		{
			Shader.SetGlobalFloat( "_WorldLightIntensity", currentWeatherSetup.sunlightIntensity );
			Shader.SetGlobalColor( "_WorldLightColor", currentWeatherSetup.sunlightColor );
		}
		else if ( Sunlight.Instance )
		{
			Shader.SetGlobalFloat( "_WorldLightIntensity", Sunlight.Instance.light.intensity );
			Shader.SetGlobalColor( "_WorldLightColor", Sunlight.Instance.light.color );
		}

		if ( lightning )
		{
			Shader.SetGlobalVector( "_LightningDir", lightning.lightDirection );
			Shader.SetGlobalColor( "_LightningColor", lightning.lightningColor * lightning.intensity );
		}
		else
		{
			// Without a Lightning component, a clear colour makes the lightning term contribute
			// nothing.
			Shader.SetGlobalVector( "_LightningDir", Vector3.back );
			Shader.SetGlobalColor( "_LightningColor", Color.clear );
		}
	}

	/// <summary>
	/// Uses each channel's first SH coefficient, the constant band, as a flat ambient colour, then
	/// converts it from linear to gamma space for RenderSettings.ambientLight.
	/// </summary>
	void UpdateAmbientColor( SphericalHarmonicsL2 sh )
	{
		Color ambientLight = new Color
		{
			r = sh[0, 0],
			g = sh[1, 0],
			b = sh[2, 0]
		};

		RenderSettings.ambientLight = ambientLight.gamma;
	}

	/// <summary>
	/// Lighting globals are set first, then each effect component present runs its own update.
	/// </summary>
	internal void ClientUpdate()
	{
		UpdateLightingShaderVariables();
		UpdateComponents();
	}

	void UpdateComponents()
	{
		if ( rain )
			rain.ClientUpdate();
		if ( deferredRain )
			deferredRain.ClientUpdate();
		if ( rainSplash)
			rainSplash.ClientUpdate();
		if ( snowfall )
			snowfall.ClientUpdate();
		if ( lightning )
			lightning.ClientUpdate();
	}

	/// <summary>
	/// Steps the transition at most once per distinct server time, then raises an
	/// OnWeatherInterpolateEvent through GameLogic.
	/// </summary>
	internal void ServerUpdate()
	{
		if ( GameLogic.serverTime > lastInterpolate )
		{
			UpdateInterpolatedIndex();
			InterpolateGameplayModifiers();
			lastInterpolate = GameLogic.serverTime;

			MonoBehaviourSingleton<GameLogic>.instance.AddEvent( new OnWeatherInterpolateEvent() );
		}
	}

	/// <summary>
	/// Runs the visual lerp before applying, so ApplyWeatherSetup pushes the values for the current
	/// State.
	/// </summary>
	internal void OnServerInterpolate()
	{
		InterpolateWeatherSetups();
		ApplyWeatherSetup( currentWeatherSetup );
	}

}
