using System.Linq;
using System.Collections.Generic;
using Kite;
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.Networking.Match;
using UnityEngine.Networking.Types;

public partial class InGameUI : MetaGameSingleton<InGameUI> {
	public Canvas		canvas;														// UI rendering canvas
	public GameObject	commandPanel;												// command panel gameobject
	public GameObject	gameMenuPanel;												// menu gameobject
	public GameObject	tooltipPanel;												// tooltip gameobject
	public GameObject	menuButton;													// menu button gameobject
	public GameObject	minimapPanel;												// mini map gameobject
	public GameObject	missionChatterPanel;										// mission chatter gameobject
	public GameObject	ingameIntroPanel;											// Intro for mission. Used for e.g. dynamic lobbies
	public GameObject	multiPanel;													// multiplayer info gameobject
	public GameObject	waitingForDataMessageBox;									// Waiting for Data... indicator
	public GameObject	pausedFeedbackPanel;										// pause indicator gameobject
	public GameObject	countDownPanel;												// countdown gameobject
	public GameObject	pauseButton;												// pause button gameobject
	public GameObject	playButton;													// continue button gameobject
	public GameObject	messagePanel;												// message panel gameobject
	public GameObject	pingButton;													// ping button gameobject
	public GameObject	colorModeRoot;												// switcher of color modes gameobject
	public GameObject	pingAttackButton;											// attack ping button gameobject
	public GameObject	pingDefenseButton;											// defense ping button gameobject
	public GameObject[]	colorModeButtons;											// color mode buttons
	public GameObject	playerNameLabel;											// player name label
	public GameObject	resetCameraButton;											// reset camera button
	public SkirmishDebugUI skirmishDebugPanel;										// debug panel for skirmish
	public Transform[]	autoLocalizationExceptions;									// exceptions for using custom text (instead of using localized one)
	public CanvasGroup	hideInCutsceneCanvasGroup;									// hide panel
	public CanvasGroup	cutsceneBarsCanvasGroup;									// cutscene black fade parts (top and bottom)
	public RectTransform topCutsceneBarTransform;									// top cutscene black fade part
	public RectTransform bottomCutsceneBarTransform;								// bottom cutscene black fade part
	public Image		fullFadeImage;												// whole screen black fade image
	public Text			replayText;													// replay indicator
	public Text			versionText;												// version indicator 
	public Text			playerNameText;												// player name indicator
	public Material		ghostMaterial;												// structure ghost material
	bool				needWatercraftLandingGhosts;
	public Sprite		buyHL;														// purchase button highlight
    public Sprite		buyPushed;
    internal MaterialPropertyBlock ghostMaterialProperties;							// maeterial properties for ghosting
    readonly Dictionary<string, Sprite> commandIcons = new Dictionary<string, Sprite>();	// command icons dictionary (sprite array with keys)
	internal CountdownTimer countdownTimer;											// timer gameobject

	InGameUI.CursorState		cursorState;									// mouse cursor state
	public GameObject			controllerCursor;								// controller cursor glameobject (PS4 specific)
	RawImage					controllerCursorImage;							// controller cursor image
	RectTransform				controllerCursorRectTransform;					// controller cursor transform
	const float					controllerCursorPulseDuration = 0.2f;			// controller cursor parameter (duration)
	const float					controllerCursorPulseAmplitude = 0.25f;			// controller cursor parameter (amplitude)
	const float					controllerCursorPulsePow = 0.4f;				// controller cursor parameter (pow)
	float						controllerCursorPulseStart;						// start of controller cursor pulse
	public Texture2D[]			cursors;										// mouse cursors array
	public Texture2D[]			cursorsPS4;										// PS4 controller cursors array
	Decal2						primaryDirectionArrow;							// primary direction arrow
	public Material				confirmationMaterial;							// confirmation material
	public Material				directionArrowMaterial;							// direction arrow material
	public Material[]			formationArrowMaterials;						// formation arrows material

	public AircraftMarker[]		airStrikeMarkers;								// aircrafts markers (array)
	public AircraftMarker		flakBarrageMarker;								// aircraft marker for flak bomb
	public AircraftMarker		torpedoLaunchMarker;							// aircraft marker for torpedo launch

	public Material				heavyGunRangeConeMarker;						// heavy gun range cone marker on map for own gun
	public Material				heavyGunEnemyRangeConeMarker;					// heavy gun range cone marker on map for enemy gun
	public Material				tankSoundMaterial;								// tank noise marker on map
	public Material				truckSoundMaterial;								// truck noise marker on map
	public Material[]			objectiveMarkerMaterials;						// objective marker material (array of variations)
	public Material				captureFlagMaterial;							// capture zone marker

	public AudioClip			menuOpen;										// sound of menu opening
	public AudioClip			buttonClick;									// sound of button pressing
	public AudioSource			audioSource;									// audio source gameobject 

	internal Unit	selectedUnit;												// selected unit
	internal int	selectedUnitCount;											// count of selected units
	int				selectedNotSufferingInfantryCount;
	int				selectedInfantryUnitCount;									// count of selected infantry
	int				selectedVehicleCount;										// count of selected vehicles
	int				selectedArmorCount;											// count of selected armor
	int				selectedAmphibianCount;										// count of selecetd amphibians
	int				selectedWatercraftCount;									// count of selected watercrafts

	internal Dictionary<ServerUnit, Vector3>	heavyMGGhostPositions = new Dictionary<ServerUnit, Vector3> ();
	List<DirectionArrow> rangeConeArrowOfHighlightedDeployedHeavyGuns = new List<DirectionArrow> ();				// range cone arrows of highlighted deployed heavy guns
	List<DirectionArrow>						directionArrows = new List<DirectionArrow> ();						// list of arrows on map
	MovementGroup.FormationMode 				ghostFormationMode = MovementGroup.FormationMode.None;				// formation mode

	// color definition for UI ingame
	public Color ownSilhouetteColor;
	public Color alliedSilhouetteColor;
	public Color enemySilhouetteColor;
	public Color neutralSilhouetteColor;

	float				missionChatterTimer;										// mission chatter timer
	Portrait			portrait;													// portrait definition (portrait instance)
	string				vo;															// vo 
	float				preDelay;													// predelay for voice over
	bool				lastChatter;												// is lastChatter
	float				postDelay;													// postdelay foe voicer over
	MissionVoiceMode	chatterMode;												// voice mode for mission

	const float hideMessagePanelTime = 5.0f;										// message panel hide time
	float messagePanelTimer = 0;													// message panel timer

	public GameObject	prestigePanel;												// RM prestige panel gameobject
	public Text			prestigeText;												// RM prestige text on panel
	public Text			multiplayerGameState;										// multiplayer game state label text gameobject (victory, defeat) 
	int					currentPrestige = -1;										// current prestige value
	Color32				prestigeGreen = new Color32 (172, 225, 45, 255);			// prestige color value
	Color32				prestigeRed = new Color32 (252, 74, 69, 255);				// prestige color value
	bool				multiplayerVictory = false;									// victory in multiplayer match
	float				multiplayerTimer = -1f;										// timer for multiplayer countdown
	internal	bool	initialized = false;										// initialized flag
	const float minimumTimeForWaitingForDataMessage = 3f;							// minimum time for waiting for data message
	float				waitingForDataMessageBoxTimer;								// timer for waiting for datamessagebox
	List<Animator> 		aicraftReceivedAnimators = new List<Animator> ();
	internal bool		isUpdateDisabled;
	Color				disconnectColor = new Color (1f, 1f, 1f, 0.4f);

	public Sprite[]		cooldowns;													// cooldown timer sprites array
	public Material		formationLineMaterial;										// formation line material on map
	FormationLineMode	formationLineMode;											// formation mode of group
	Mesh				formationLineMesh;											// formation line mesh
	MaterialPropertyBlock materialProperties;										// material properties on map
	public Material		commandQueueFeedbackMaterial;								// feedback on map for command queue
	public Material		commandQueueDecalMaterial;									// feedback on map for command queue (direction arrow)
	internal MaterialPropertyBlock commandQueueFeedbackMaterialProperties;			// command queue's last element feedback material properties
	List<GroupCommandQueueFeedback> groupCommandQueueFeedbacks = new List<GroupCommandQueueFeedback>();
	public Material		rangeUiLineMaterial;										// material for the second range ring of artilleries
	public Sprite[]		fourColorModeStarters;										// player icons for four color mode (own, allied, enemy)
	public Sprite[]		nineColorModeStarters;										// player icons for nine color mode (one per player)
	Toggle				selectedTooltip;											// toggle whose tooltip is shown
	bool[]				disconnectCache;											// disconnection state of networked human players
	internal CommandGhostHandler commandGhostHandler;								// command ghost handler
	internal HideUIState hideUIState;												// current hide state of the UI

	List<GhostInfo> ghostInfos = new List<GhostInfo>();												//ghost infos
	internal CommandButton[] buttons = new CommandButton[Enum.GetValues (typeof(DefaultCommandButtonType)).Length];		// default command buttons array
	internal bool[] buttonsStucked = new bool[Enum.GetValues (typeof(CommandButtonType)).Length];					// stucked command buttons array

	List<CommonUI.LocalizationText> locTexts = new List<CommonUI.LocalizationText>();								// localization text cache

	internal float uiTargetAlpha = 1.0f;							// opacity
	const float uiFadeDuration = 1.0f;								// fading duration for opacity
	float cameraZoomParamsTarget;									// zoom factor
	float cameraZoomParamsFactor = 1.0f;
	internal const float cutsceneBarsAnimDuration = 1.5f;			// cutscene fading duration
	float topCutsceneBarTargetY;									// cutscene bar top target position
	float bottomCutsceneBarTargetY;									// cutscene bar bottom target position
	float fullFadeAlphaTarget;										// fullscreenfade alpha target
	float fullFadeAlpha;											// fullscreenfade alpha
	internal bool foundRepair;
	
	internal const int moneyWarningThreshold = 50;					// low money warning threshold for commandbuttons
	internal const int unitCountWarningThreshold = 5;				// limited unit warning threshold for commandbuttons (coerced into realtime game logic loop)
	int playerUnitCounterCache = -1;								// cached player unit count

	void Start() {
		commandGhostHandler = new CommandGhostHandler(ghostMaterial);
		Text[] texts = gameObject.GetComponentsInChildren<Text> (true);	// get all the text from UI
		for( int i = 0, iEnd = texts.Length ; i < iEnd ; ++i ) {			// scan all text
			bool bFound = false;											// found flag
			// Labels under an exception root keep their text at runtime, such as numbers or player
			// names, and are never passed through localization.
			foreach (Transform transform in autoLocalizationExceptions) {	// find exception (text for localization, number, player name, additional texts) 
				if(texts[i].transform.IsChildOf(transform)) {				// if found,
					bFound = true;											// set found flag
					break;													// and stop finding cycle
				}
			}
			if(bFound) {													// if found,
				continue;													// skip localization
			}
			
			// Empty labels are skipped because they have no key to translate.
			if(!string.IsNullOrEmpty(texts[i].text)) {
				// The text set in the scene is kept as the localization key; UpdateLanguage writes
				// the localized string over the label while keeping the key, so switching language
				// again still works.
				locTexts.Add(new CommonUI.LocalizationText(texts[i], texts[i].text));	// set the text for localizing (override & reset)
			}
		}
		Toggle[] toggles = commandPanel.GetComponentsInChildren<Toggle> (true);	// get all toggle buttons from command panel

		CommandButton c;
		// Each default command button is matched to a command panel toggle by enum name; if no
		// toggle has that name, its slot stays null.
		foreach( DefaultCommandButtonType type in Enum.GetValues(typeof(DefaultCommandButtonType) )) {	// for polling all command buttons and initialize it
			string buttonName = type.ToString ();
			foreach( Toggle button in toggles ) {
				if( button.name == buttonName ) {
					c = new CommandButton();
					buttons[(int) type] = c;
					c.button = button.gameObject.GetComponent<Toggle> ();				// attach toggle button

					Transform numBackT = button.gameObject.transform.Find ("NumBack");	// text for price & number count 
					if( numBackT ) {
						c.numBack = numBackT.gameObject;
						// When a NumBack child exists, it must have a NumText child with a Text,
						// otherwise this throws; the same holds for PriceBack/PriceText and
						// CapBack/CapText.
						c.numText = numBackT.Find ("NumText").gameObject.GetComponent<Text> ();
					}

					Transform priceBackT = button.gameObject.transform.Find ("PriceBack");	 
					if( priceBackT ) {
						c.priceBack = priceBackT.gameObject;
						c.priceText = priceBackT.Find ("PriceText").gameObject.GetComponent<Text> ();
					}

					Transform capBackT = button.gameObject.transform.Find ("CapBack");	 
					if( capBackT ) {
						c.capBack = capBackT.gameObject;
						c.capText = capBackT.Find ("CapText").gameObject.GetComponent<Text> ();	// captex = X/10 format text (used in conquest mission)
					}

					// GetComponent<Image> returns null when the toggle has no Image, and reading
					// .transform from it would throw before the check below runs.
					Transform defaultT = button.gameObject.GetComponent<Image>().transform;
					if( defaultT ) {
						c.imageDefault = defaultT.GetComponent<Image> ();	// button image 
					}

					Transform imageT = button.gameObject.transform.Find ("Image");
					if( imageT ) {
						c.image = imageT.GetComponent<Image> ();	// button image 
					}

					Transform pressedT = button.gameObject.transform.Find ("Pressed");
					if( pressedT ) {
						c.imagePressed = pressedT.GetComponent<Image> ();	// on pressing image
					}

					Transform cooldownT = button.gameObject.transform.Find ("Cooldown");
					if( cooldownT ) {
						c.cooldown = cooldownT.GetComponent<Image> ();	// cooldown timer image
					}

					break;
				}
			}
		}

		// The cutscene bar targets are set off-screen at start so the bars slide away instead of
		// staying shown.
		FadeOutCutsceneUI ();	// MetaGame UI Setting
	}

	void ClientStart() {		// load InGameUI object settings
		UpdateLanguage();
		if (MonoBehaviourSingleton<CommandQueue>.instance.isReplayMode) {
			replayText.text = "Replay";		// Replay indicator on the top "Replay"
		}
		controllerCursorImage = controllerCursor.GetComponent<RawImage> ();			// load controller cursor image
		controllerCursorRectTransform = controllerCursor.GetComponent<RectTransform> ();	// load controller cursor transform
		SetCursor (CursorState.Default, true);												// load mouse cursor to default
		// The UI audio source keeps playing while AudioListener.pause is set, so menu sounds are
		// still heard in a paused game.
		audioSource.ignoreListenerPause = true;														// ignore listening audio source
		if (MonoBehaviourSingleton<Controller>.instance) {											// for PS4 only
			MonoBehaviourSingleton<Controller>.instance.InitButtons(gameObject);					// init controller button messaging
			commandPanel.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode);	// disable command panel
			controllerCursor.gameObject.SetActive (MonoBehaviourSingleton<Controller>.instance.isControllerMode); // show/hide controller cursor
			menuButton.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode);					// show/hide menu button
		}

		ghostMaterialProperties = new MaterialPropertyBlock();
		commandQueueFeedbackMaterialProperties = new MaterialPropertyBlock();
		commandQueueFeedbackMaterialProperties.SetFloat ("_Alpha", 1f);

		Animator[] anis = commandPanel.gameObject.GetComponentsInChildren<Animator> ();
		for( int i = 0, iEnd = anis.Length ; i < iEnd ; ++i ) {		// collect flash animators of the command panel
			if( anis[i].name == "FlashImage" ) {
				aicraftReceivedAnimators.Add (anis[i]);
			}
		}
		
		MonoBehaviourSingleton<InfoPanelUI>.instance.ClientStart ();	// load infopanel ui
		MonoBehaviourSingleton<ResultsMenuUI>.instance.ClientStart ();	// load results menu ui
		MonoBehaviourSingleton<CommandPanelPS4UI>.instance.ClientStart ();	// load command panel for ps4
		MonoBehaviourSingleton<MiniMap>.instance.ClientStart();			// load minimap
		MonoBehaviourSingleton<GameInput>.instance.ClientStart();		// input module

		if (MonoBehaviourSingleton<IngameIntroUI>.instance) {			// introUI setting
			MonoBehaviourSingleton<IngameIntroUI>.instance.ClientStart();
		}
		
		UpdateLeftPanelButtonsVisibility();								// Set left panel visibility (command panel)
		if( Multiplayer.instance.IsMultiplayerGame ) {					// if the game is for multiplayer,
			multiPanel.SetActive( true );								// set multiplayer panel to active
			UpdateIconsNextToNames();									// update player name on the top
			// The multiplayer panel is built for exactly eight slots named Player1 to Player8;
			// each slot is reset to white first, because earlier matches may have left disconnect
			// colours on it.
			for( int i = 0 ; i < 8 ; ++i ) {							// for each player slots,
				string playerName = string.Empty;						// init player name
				multiPanel.transform.Find("Player"+(i+1)).gameObject.SetActive(true);	// active multipanel
				multiPanel.transform.Find("Player"+(i+1)).GetComponent<Image>().color = Color.white; // set panel's name bg color to white
				multiPanel.transform.Find("Player"+(i+1)).Find("Image").gameObject.GetComponent<Image>().color = Color.white; // set icon color to white
				multiPanel.transform.Find("Player"+(i+1)).Find("Text").gameObject.GetComponent<Text>().color = Color.white;	// set name color to white
				if( Multiplayer.instance.lobbySettings.slots[i].state == MultiplayerLobby.SlotState.Human)	// if player is a human player,												
				{
					playerName = Multiplayer.instance.GetPlayerName(i);											// get player name
				}
				else if( Multiplayer.instance.lobbySettings.IsComputer(i) ) {									// if it is NPC player,
					playerName = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(Multiplayer.instance.lobbySettings.slots[i].state.ToString());	// get localied name
					// The localized computer name is a format string that gets the 1-based slot
					// number, so slot index 2 shows as player 3.
					playerName = String.Format( playerName, i+1);																	// and set the name to localized text
				}
				else {																												// else
					// Slots that are neither human nor computer are hidden, and their name is left
					// as it was.
					multiPanel.transform.Find( "Player" + (i+1) ).gameObject.SetActive( false );								// deactivate the box
					continue;																										// stop processing
				}
				multiPanel.transform.Find("Player"+(i+1)).Find("Text").gameObject.GetComponent<Text>().text = playerName;				// set player name to the panel UI
			}
			// Starter locations are named by the 1-based player number, so player index 0 uses
			// "L_p1_Starter"; if that location is missing, location.position throws.
			int localPlayer = (int)MonoBehaviourSingleton<GameLogic>.instance.localPlayer + 1;		// get player id
			string starterName = "L_p" + localPlayer + "_Starter";									// fosnd the starter locations for the player
			Location location = MonoBehaviourSingleton<GameLogic>.instance.GetLocation( starterName );	// load location
			MonoBehaviourSingleton<CameraControl>.instance.TeleportTo( location.position, null, null );	//teleport camera to start location
			MonoBehaviourSingleton<CameraControl>.instance.ClientUpdate(false);							// update camera position
			if( Multiplayer.instance.networkHumanPlayers != null ) {									// if there's human player networked, 
				// The disconnect state array is sized once per level to the networked human
				// players known at that time.
				disconnectCache = new bool[Multiplayer.instance.networkHumanPlayers.Count];				// set the count of disconnection
			}

		}
		else {																													// if it is not for multiplayer,
			multiPanel.SetActive( false );																						// fade off multiplayer panel
		}
		MetaGameSingleton<CommonUI>.instance.currentPanel = null;																// set current mainly displaying panel to null panel (game ui is base)
		MonoBehaviourSingleton<SettingsUI>.instance.LoadTemporary();															// loading all the settings setting
		tooltipPanel.gameObject.SetActive( false );																				// unactive tooltip
		InitColorModeButtons();																									// load color mode for UI Setting
		isUpdateDisabled = false;																								// update mode on
		multiplayerGameState.transform.parent.gameObject.SetActive( false );													// remove multiplayer state indicator on the top center of the screen
		prestigePanel.SetActive( false );																						// deactivate RM prestige bar (value)
		currentPrestige = -1;																									// reset prestige
		hideInCutsceneCanvasGroup.alpha = 1f;																					// set the ui to full alpha value
		
		// The icon dictionary persists between levels; this check keeps AddSprites from adding the
		// same keys again and throwing.
		if( commandIcons.Count == 0 ) {																							// if the command icons is not loaded,
			AddSprites( "UI/InGameUI/Commands/commandpanel_main" );																// add sprite images on the list
			AddSprites( "UI/InGameUI/Commands/commandpanel_tabs" );																// -> for all faction data
			AddSprites( "UI/InGameUI/Commands/commandpanel_addonfinn" );
			AddSprites( "UI/InGameUI/Commands/commandpanel_addonpacific" );
			AddSprites( "UI/InGameUI/Commands/commandpanel_addonafrica" );
		}
		// The controller mode goes through the command queue, so it is part of the recorded and
		// synced command stream rather than just local state.
		MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(	UnitCommandType.SetControllerMode,													// issue command event for command queue
																	MonoBehaviourSingleton<Controller>.instance.isControllerMode ? 1 : 0);				// issue set controller mode
		MonoBehaviourSingleton<MinimapHelpRequestUI>.instance.Initialize();													// initialize Minimap Help Request module
		// This loop runs through every slot, so a DefaultCommandButtonType with no matching toggle
		// in Start leaves a null slot that throws here.
		foreach( CommandButton button in this.buttons ) {																		// clear command buttons (cap reset)
			button.prototype = null;
		}
	}
	
	internal void LevelExit() {										// handle the exit of game session
		missionChatterPanel.SetActive( false );							// close mission chatter panel
		missionChatterTimer = 0.0f;										// reset timer
		preDelay = 0.0f;												// reset predelay

		MonoBehaviourChatUISingleton<InGameChatUI>.instance.ResetChat();			// clear chatui
		MonoBehaviourChatUISingleton<InGameChatUI>.instance.DisableChat();			// disable chatui
		MonoBehaviourSingleton<TutorialSystemUI>.instance.HideAll();				// clear tutorial system
		MonoBehaviourSingleton<GameInput>.instance.LevelExit();						// clear ingame commands state (controller)
		MonoBehaviourSingleton<PiePanelUI>.instance.SetActive( false );				// hide pie command buttons
		groupCommandQueueFeedbacks.Clear();											// clear command queue feedbacks on the map
		MonoBehaviourSingleton<ResultsMenuUI>.instance.LevelExit();					// clear resultsmenu UI
		waitingForDataMessageBox.SetActive( false );								// deactivate waiting for data ui
		if( countdownTimer ) {														// exit countdown game logic timer
			countdownTimer.StopCountDownRoutine();
		}
		// Leaving the level also brings back the normal UI, outlines and silhouettes, so a level
		// that ends during a cutscene or a hidden-UI mode does not carry that over.
		DisableCameraServerMode();													// disable camera server thread
		audioSource.Stop();															// stop audio source
		SetCursor( InGameUI.CursorState.Default, false );							// reset the cursor
	}

	internal void DisableCameraServerMode() {			// disable camera thread in the server
		MonoBehaviourSingleton<GameInput>.instance.DeselectUnits(); // deselect selected units
		FadeInUI();													// fade into the UI objects
		FadeOutCutsceneUI();										// flip the opacity for the cutscene
		ShowOutlines(true);											// show outline renderer
		ShowSilhouettes(true);										// show silhuette render
	}

	void UpdateIconsNextToNames() {
		switch (MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode)
		{
			case UIColorPalettes.ColorMode.Four:		// if it's tactical mode,
				
				Player p = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();
				
				for( int i = 0 ; i < 8 ; ++i ) {
					if( p.ident == (PlayerId)i ) {		// local player
						// In four-colour mode the icon shows how a slot relates to the local
						// player: index 0 for self, 1 for team-mates, 2 for everyone else. Empty
						// slots are included too.
						multiPanel.transform.Find( "Player" + (i+1) ).Find( "Image" ).gameObject.GetComponent<Image>().sprite = fourColorModeStarters[0];
					}
					else if( p.team == MonoBehaviourSingleton<GameLogic>.instance.GetPlayerTeam( (PlayerId)i ) ) {	// ally players
						multiPanel.transform.Find( "Player" + (i+1) ).Find( "Image" ).gameObject.GetComponent<Image>().sprite = fourColorModeStarters[1];
					}
					else {	// enemies
						multiPanel.transform.Find( "Player" + (i+1) ).Find( "Image" ).gameObject.GetComponent<Image>().sprite = fourColorModeStarters[2];
					}
				}
				break;
			case UIColorPalettes.ColorMode.Nine:		// if it is tacup mode,
				for( int i = 0 ; i < 8 ; ++i ) {
					multiPanel.transform.Find( "Player" + (i+1) ).Find( "Image" ).gameObject.GetComponent<Image>().sprite = nineColorModeStarters[i]; // change the indicater from star to 9 different shapes (PS4 version:no color change, shapes: circle/ triangle/ square, X, ...)
				}
				break;
			default:
				// Only the four and nine colour modes are handled; any other mode throws.
				throw new Exception("No such enum defined");
		}
	}
	
	void AddSprites( string resName ) {											// handle the sprite icons on the command UI
		Sprite[] allIcons = Resources.LoadAll<Sprite> (resName);				// load the icon set
		
		for( int i = 0, iEnd = allIcons.Length ; i < iEnd ; ++i ) {				// on each icon,
			// Icon keys drop the last four characters of each sprite name, so a sprite named
			// "Attack_ico" is stored under "Attack"; a sprite name shorter than four characters
			// makes Substring throw.
			string name = allIcons[i].name.Substring( 0, (allIcons[i].name.Length - 4) );	// get the icon's string name
			// Dictionary.Add throws on a duplicate key, so two sprite sheets holding icons with
			// the same trimmed name would fail while loading; ClientStart only loads when the
			// dictionary is empty, so a second level does not add them twice.
			commandIcons.Add( name, allIcons[i] );											// save it into the collection
		}
	}

	internal void FadeInUI() {		// handle opacity of normal game ui
		uiTargetAlpha = 1.0f;
	}

	internal void FadeOutUI() {
		uiTargetAlpha = 0.0f;
	}

	internal void ShowUI( bool state ) {	// show the game UI object
		
		hideUIState = state ? HideUIState.Normal : HideUIState.NoUI;	// if it is opening, open the ui; otherwise, hide ui
		UpdateHideState();	// and update the state
	}

	internal void SelectNextHideState() {	// select hide state 
		hideUIState += 1;					// next state
		// Stepping cycles through every state below NoUI and wraps to Normal, so NoUI is only
		// reached through ShowUI(false). This relies on NoUI being the last value of HideUIState.
		if( hideUIState >= HideUIState.NoUI ) {
			hideUIState = HideUIState.Normal;
		}
		UpdateHideState();	// update that new state
	}

	internal void UpdateHideState() {	// switch the state of UI elements
		bool show = ( hideUIState == HideUIState.Normal );

		// Toggling only on a change keeps outlines, silhouettes and level border alpha from being
		// reset each call; any state other than Normal hides the canvas.
		if( canvas.enabled != show ) {		// if it is already in desired state, do nothing
			canvas.enabled = show;
			ShowOutlines( show );
			ShowSilhouettes( show );
			if( MonoBehaviourSingletonEditMode<LevelLimits>.Instance ) {
				MonoBehaviourSingletonEditMode<LevelLimits>.Instance.SetLevelBorderAlpha( (show ? 1f : 0f) );
			}
		}
	}

	internal void ShowOutlines( bool show ) {
		OutlineRenderer outlineRenderer = GameObject.FindObjectOfType<OutlineRenderer> ();
		if( outlineRenderer ) {
			outlineRenderer.enabled = show;
		}
	}
	
	internal void ShowSilhouettes( bool show ) {
		SilhouetteRenderer silhouetteRenderer = GameObject.FindObjectOfType<SilhouetteRenderer> ();
		if( silhouetteRenderer ) {
			silhouetteRenderer.enabled = show;
		}
	}

	internal void FadeInCutsceneUI() {		// handle cutscene's solid ribbons of movie
		topCutsceneBarTargetY = 0;
		bottomCutsceneBarTargetY = 0;
		cameraZoomParamsTarget = 0;
	}

	internal void FadeOutCutsceneUI() {		// handle the ribbons of movie -> remove both at once
		// Off-screen targets are one bar height above for the top bar and one below for the bottom
		// bar; showing moves both to 0.
		topCutsceneBarTargetY = topCutsceneBarTransform.rect.height;
		bottomCutsceneBarTargetY = -bottomCutsceneBarTransform.rect.height;
		cameraZoomParamsTarget = 1.0f;
	}

	void ShowCutsceneUI( bool show ) {
		cutsceneBarsCanvasGroup.gameObject.SetActive(show);
	}

	void UpdateUIFade () {		// handle the cutscene fading UI updating
		// Exact float equality is safe here because Mathf.MoveTowards lands exactly on the target,
		// so once every value arrives this returns early and stops touching the camera and level
		// border.
		if( hideInCutsceneCanvasGroup.alpha == uiTargetAlpha
			&& topCutsceneBarTransform.anchoredPosition.y == topCutsceneBarTargetY
			&& bottomCutsceneBarTransform.anchoredPosition.y == bottomCutsceneBarTargetY
			&& cameraZoomParamsFactor == cameraZoomParamsTarget ) {	// nothing to animate
			return;
		}
		// uiFadeDuration is used as a rate: at 1.0 a full fade from 1 to 0 takes one second of
		// unscaled time, so it still runs while the game is paused.
		hideInCutsceneCanvasGroup.alpha = Mathf.MoveTowards( hideInCutsceneCanvasGroup.alpha, uiTargetAlpha, uiFadeDuration * Time.unscaledDeltaTime );
		// Unlike UpdateHideState, this does not check that LevelLimits exists, so a level without
		// one would throw here while a fade is running.
		MonoBehaviourSingletonEditMode<LevelLimits>.Instance.SetLevelBorderAlpha( hideInCutsceneCanvasGroup.alpha );
		// The zoom factor runs 0 to 1 over cutsceneBarsAnimDuration (1.5 s), so the camera zoom
		// moves in step with the bars.
		cameraZoomParamsFactor = Mathf.MoveTowards( cameraZoomParamsFactor, cameraZoomParamsTarget, (1.0f / cutsceneBarsAnimDuration) * Time.unscaledDeltaTime );
		MonoBehaviourSingleton<CameraControl>.instance.UpdateZoomParameters( cameraZoomParamsFactor );
		
		float topCutsceneBarCurrentY = topCutsceneBarTransform.anchoredPosition.y;
		// The speed is the bar height per 1.5 s, so each bar slides its full height in the same
		// time whatever its size.
		topCutsceneBarCurrentY = Mathf.MoveTowards( topCutsceneBarCurrentY, topCutsceneBarTargetY, topCutsceneBarTransform.rect.height / cutsceneBarsAnimDuration * Time.unscaledDeltaTime );
		topCutsceneBarTransform.anchoredPosition = new Vector3( topCutsceneBarTransform.anchoredPosition.x, topCutsceneBarCurrentY );
		
		float bottomCutsceneBarCurrentY = bottomCutsceneBarTransform.anchoredPosition.y;
		bottomCutsceneBarCurrentY = Mathf.MoveTowards( bottomCutsceneBarCurrentY, bottomCutsceneBarTargetY, bottomCutsceneBarTransform.rect.height / cutsceneBarsAnimDuration * Time.unscaledDeltaTime );
		bottomCutsceneBarTransform.anchoredPosition = new Vector3( bottomCutsceneBarTransform.anchoredPosition.x, bottomCutsceneBarCurrentY );
		
		// A bar counts as hidden only once it has reached a non-zero target, meaning its
		// off-screen position; while moving, or when fully shown at 0, it is visible.
		bool topCutsceneBarVisible = !( topCutsceneBarTargetY != 0 && topCutsceneBarCurrentY == topCutsceneBarTargetY );
		bool bottomCutsceneBarVisible = !( bottomCutsceneBarTargetY != 0 && bottomCutsceneBarCurrentY == bottomCutsceneBarTargetY );
		ShowCutsceneUI( topCutsceneBarVisible || bottomCutsceneBarVisible );	// hide both cutscene transitions 
	}

	internal void StartCutsceneTeleportFade( bool afterTeleport ) {	
		// Before a teleport the screen fades to black; after it, it fades back to clear.
		fullFadeAlphaTarget = (afterTeleport ? 0f : 1f);	
	}

	internal void ResetCutsceneTeleportFade() {
		fullFadeAlphaTarget = 0f;
		fullFadeAlpha = 0f;
		// Resetting both the alpha and its target makes the black fade disappear at once instead
		// of animating out.
		fullFadeImage.color = Color.clear;
	}

	void UpdateCutsceneTeleportFade() {
		// Dividing by 0.5 makes a full black fade take half a second of unscaled time.
		fullFadeAlpha = Mathf.MoveTowards( fullFadeAlpha, fullFadeAlphaTarget, Time.unscaledDeltaTime / 0.5f );
		fullFadeImage.color = new Color( 0f, 0f, 0f, fullFadeAlpha );
	}

	internal static bool NeedToPulseControllerWhenCommandIssued( UnitCommandType commandType ) {
		switch (commandType) {
			case UnitCommandType.TutorialEvent:
			case UnitCommandType.SetControllerMode:
			case UnitCommandType.ChatterEnded:
				return false;
			default:
				return true;
		}
	}

	internal void PulseControllerCursor() {		// handle pulsing effect for controller cursor
		controllerCursorPulseStart = Time.unscaledTime;
	}

	void UpdateControllerCursorPulse() {		// update pulsing
		// Outside controller mode, or once the 0.2 s pulse has ended, the scale is reset to one so
		// a cut-off pulse never leaves the cursor shrunk.
		if( !MonoBehaviourSingleton<Controller>.instance.isControllerMode || Time.unscaledTime > (controllerCursorPulseStart + controllerCursorPulseDuration) ) {
			controllerCursorRectTransform.localScale = Vector3.one;
			return;
		}
		// Raising progress to the power 0.4 front-loads the pulse: at a quarter of the 0.2 s
		// duration the progress is already about 0.57, so the shrink happens fast and the recovery
		// is slow.
		float progress = Mathf.Pow( Mathf.Clamp01( (Time.unscaledTime - controllerCursorPulseStart) / controllerCursorPulseDuration), controllerCursorPulsePow);
		// The cosine starts at 1 and returns to 1 at progress 1, so the scale goes 1 → 0.75 → 1
		// with amplitude 0.25: at progress 0.5 it is -1 × 0.125 + 0.875 = 0.75.
		float scale = Mathf.Cos( progress * 2f * Mathf.PI ) * controllerCursorPulseAmplitude * 0.5f + (1f - controllerCursorPulseAmplitude * 0.5f);
		controllerCursorRectTransform.localScale = Vector3.one * scale;
	}
		
	internal void UpdateLanguage() {
		for( int i = 0, iEnd = locTexts.Count ; i < iEnd ; ++i ) {
			locTexts[i].text.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText( locTexts[i].originalText );
		}
	}

	bool IsNormalCursor(InGameUI.CursorState state)
	{
		if (state == InGameUI.CursorState.Default
			|| state == InGameUI.CursorState.Own
			|| state == InGameUI.CursorState.Enemy
			|| state == InGameUI.CursorState.Allied)
		{
			return true;
		}
		return false;
	}

	internal void SetCursor( InGameUI.CursorState state, bool forceUpdate = false ) {	// set mouse cursor
		// The controller cursor is only shown while no menu panel is open, so it does not appear
		// over a full-screen panel.
		bool controllerCursorVisible = MonoBehaviourSingleton<Controller>.instance.isControllerMode && (MetaGameSingleton<CommonUI>.instance.currentPanel == null);
		if( state == InGameUI.CursorState.Hide ) {		// if the state is hide state, hide mouse cursor and controller cursor
			Cursor.visible = false;
			controllerCursorVisible = false;
		}
		else {											// if the state is not hide state, show the mouse cursor outside controller mode
			// The mouse cursor stays hidden until the title screen has ended, even outside
			// controller mode.
			Cursor.visible = !MonoBehaviourSingleton<Controller>.instance.isControllerMode && TitleUI.TitleUIEnded;
		}
		if( controllerCursor.gameObject.activeSelf != controllerCursorVisible ) {	// update the visibility of the controller cursor
			controllerCursor.gameObject.SetActive( controllerCursorVisible );
		}
		
		// The visibility above is updated on every call, but the texture is only swapped when the
		// state changes or forceUpdate is set, to avoid resetting the hardware cursor each frame.
		if( state == cursorState && !forceUpdate ) {	// if the cursor is same as current state, exit
			return;
		}
		
		cursorState = state;
		// Hide has no texture of its own; its index falls back to Default so the cursor arrays are
		// never read at the Hide slot.
		InGameUI.CursorState actualState = ( cursorState == InGameUI.CursorState.Hide ? InGameUI.CursorState.Default : state );	// update the current cursor states
		if( MonoBehaviourSingleton<Controller>.instance.isControllerMode ) {		// in controller mode,
			controllerCursorImage.texture = cursorsPS4[(int)actualState];			// set the controller cursor
		}
		else {																		// if it is mouse mode,
			// Only the default and the own, enemy and allied hover cursors have their hotspot at
			// the top-left corner; every other cursor is centred on (16,16), which assumes 32×32
			// cursor textures.
			Cursor.SetCursor( cursors[(int)actualState], IsNormalCursor(actualState) ? new Vector2(0f, 0f) : new Vector2(16f,16f), CursorMode.Auto );			// set the mouse cursor
		}
	}

	internal int GetSelectUnitNumber() {
		return MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits.Count;
	}

	// marker color materials
	internal Material GetObjectiveMarkerMaterial( MarkerType type, MarkerSize size ) {
		int index = (int)type;
		if( size == MarkerSize.Small ) {
			// Small markers are stored after the large ones: for MarkerType values 0–7 the small
			// variant is at index +8, so type 2 small reads slot 10. The array needs 16 entries
			// when all types are used.
			index += 8;
		}
		return objectiveMarkerMaterials[index];
	}

}
