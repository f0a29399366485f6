/*
 * Runs the pause menu shown during a match. One array of MenuButtonUI children serves both the top
 * level and the settings sub-level: MenuButtonUI.SetupButtons relabels it, and
 * MenuButtonUI.SetInteractable narrows it for multiplayer, challenge or cutscene play. Both
 * SetActive(true) and MenuButtonEvent reach OpenGameMenu, which switches the MetaGame state to
 * InGameMenu. ClientUpdate then keeps the panel visible while that state holds and hides it when
 * the state ends. Submenus, confirm boxes and resuming set skipNextUpdateBecauseOfUIEvent so the
 * same input is not handled again by this menu.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class InGameMenuUI : MonoBehaviourSingleton<InGameMenuUI> {
	public GameObject panel;

	public AudioClip menuOpen;
	public GameObject backButton;
	internal bool isActive;

	/// <summary>
	/// Filled once in OnAwake from the "Menu" child; entries are relabelled in place, never
	/// replaced, so the array length is fixed.
	/// </summary>
	MenuButtonUI[] buttons;
	/// <summary>
	/// The button that had focus before a submenu opened. It is recorded only in controller mode
	/// and cleared when the menu closes.
	/// </summary>
	GameObject lastSelected;

	/// <summary>
	/// Top-level button order. Back relies on Resume being the first entry; the three sets below
	/// are the subsets left interactable in restricted modes.
	/// </summary>
	MenuType[] normalIngame = new MenuType[]{
		MenuType.Resume, MenuType.Restart, MenuType.Save, MenuType.Load,
		MenuType.Settings, MenuType.ExitMatch
	};
	MenuType[] cutsceneMode = new MenuType[]{
		MenuType.Resume, MenuType.Restart, MenuType.Load,
		MenuType.Settings, MenuType.ExitMatch
	};
	MenuType[] challengeMode = new MenuType[]{
		MenuType.Resume, MenuType.Restart,
		MenuType.Settings, MenuType.ExitMatch
	};
	MenuType[] multiplayerMode = new MenuType[]{
		MenuType.Resume, MenuType.Settings, MenuType.ExitMatch
	};

	protected override void OnAwake () {
		buttons = gameObject.transform.Find ("Menu").GetComponentsInChildren<MenuButtonUI> ();

		MenuButtonUI.SetNavigation (buttons, normalIngame);

		// Each button gets this GameObject as its panel.
		for (int i = 0, len = buttons.Length; i < len; ++i) {
			buttons [i].panel = gameObject;
		}
	}
		
	/// <summary>
	/// With state true, the first block runs even when the menu is already open. That is how
	/// returning from a submenu restores the highlight, message box focus and background shadow.
	/// Only a real change of state gets past the isActive check: opening selects Resume, while
	/// closing clears currentPanel and lastSelected.
	/// </summary>
	internal void SetActive(bool state){
		if (state) {
			MetaGameSingleton<CommonUI>.instance.currentPanel = panel;
		
			for (int i = 0, len = buttons.Length; i < len; ++i) {
				buttons [i].GetComponent<MenuButtonUI> ().SetNormal ();
			}
			if (lastSelected) {
				lastSelected.GetComponent<Button> ().Select ();
				// If a message box is still open over the menu, its current panel and selection
				// are restored rather than leaving focus on the menu button.
				if (MonoBehaviourSingleton<MessageBoxUI>.instance.isActive) {
					MonoBehaviourSingleton<MessageBoxUI>.instance.SetCurrentPanel ();
					MonoBehaviourSingleton<MessageBoxUI>.instance.SetSelectedObject ();
				}
			}

			panel.transform.Find ("BackgroundShadow").gameObject.SetActive (true);
		}

		if (isActive == state) {
			return;
		}

		isActive = state;
		if (isActive) {
			panel.SetActive (true);
			OpenGameMenu ();
			MenuButtonUI.SelectButton (buttons, MenuType.Resume);
			backButton.GetComponent<MenuButton> ().SetNormal ();
		} else {
			MetaGameSingleton<CommonUI>.instance.currentPanel = null;
			panel.SetActive (false);
			lastSelected = null;
		}
	}

	/// <summary>
	/// Besides entering InGameMenu, this hides the in-game menu button and the controller cursor,
	/// then lays out the top-level buttons.
	/// </summary>
	void OpenGameMenu(){
		MetaGameSingleton<InGameUI>.instance.audioSource.PlayOneShot (menuOpen, 1.0f);
		MetaGameSingleton<MetaGame>.instance.SetState (MetaGame.GameState.InGameMenu);
		MetaGameSingleton<InGameUI>.instance.menuButton.SetActive (false);
		MetaGameSingleton<InGameUI>.instance.controllerCursor.SetActive (false);
		SetupInGameMenuButtons ();
	}

	/// <summary>
	/// Always relabels to the full top-level set first, then narrows what is interactable.
	/// Multiplayer is checked before challenge, and challenge before cutscene, so a challenge in
	/// cutscene mode gets challengeMode. Outside all three modes no SetInteractable call is made
	/// here.
	/// </summary>
	void SetupInGameMenuButtons (){
		MenuButtonUI.SetupButtons (buttons, normalIngame);

		if (Multiplayer.instance.IsMultiplayerGame) {
			MenuButtonUI.SetInteractable (buttons, multiplayerMode);
		} else {
			if( MetaGameSingleton<MetaGame>.instance.currentChallenge != ChallengeType.None ){
				// Let players replay their challenges outright
				MenuButtonUI.SetInteractable (buttons, challengeMode);
			} else if( MonoBehaviourSingleton<CameraControl>.instance.isInCutsceneMode ){
				MenuButtonUI.SetInteractable (buttons, cutsceneMode);
			}
		}

		if (lastSelected) {
			lastSelected.GetComponent<Button> ().Select ();
		}
	}

	/// <summary>
	/// type is a MenuType cast to int. Clicks are ignored while skipNextUpdateBecauseOfUIEvent is
	/// set.
	/// </summary>
	internal void OnClick(int type){
		if (MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent) {
			return;
		}

		MetaGameSingleton<CommonUI>.instance.PlayClickSound ();

		switch ((MenuType)type) {
		case MenuType.Restart:
			RestartButton();
			break;
		// Settings opens no new panel: the same buttons are relabelled to
		// SettingsUI.settingMenuTypes and Game is selected, which is the state Back later undoes.
		case MenuType.Settings:
			if (MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
				lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
			}

			MenuButtonUI.SetupButtons (buttons, SettingsUI.settingMenuTypes);
			MenuButtonUI.SelectButton (buttons, MenuType.Game);
			break;
		case MenuType.ExitMatch:
			QuitButton ();
			break;
		case MenuType.Save:
			OpenSaveMenu ();
			break;
		case MenuType.Load:
			OpenLoadMenu ();
			break;
		case MenuType.Resume:
			ResumeButtonEvent ();
			break;
		case MenuType.Game:
			OpenSettingsMenu (SettingsUI.SubGroup.Gameplay);
			break;
		case MenuType.Control:
			OpenSettingsMenu (SettingsUI.SubGroup.Control);
			break;
		// All three layout entries share one handler, which gets the type to pick the layout.
		case MenuType.ControllerLayout:
		case MenuType.WirelessControllerLayout:
		case MenuType.MouseAndKeyboard:
			OpenLayoutMenu ( (MenuType)type );
			break;
		case MenuType.Graphics:
			OpenSettingsMenu (SettingsUI.SubGroup.Graphics);
			break;
		case MenuType.Language:
			OpenSettingsMenu (SettingsUI.SubGroup.Language);
			break;
		case MenuType.Sound:
			OpenSettingsMenu (SettingsUI.SubGroup.Sound);
			break;
		case MenuType.Debug:
			OpenSettingsMenu (SettingsUI.SubGroup.Debug);
			break;
		default:
			break;
		}
	}

	internal void OnDisabledClick(int type){

	}

	internal void OnHighlight(int type){
	}

	internal void OnNormal(int type){
	}

	/// <summary>
	/// If buttons[0] is Resume, the top level is showing and Back resumes the game. Any other type
	/// means the settings sub-level, which is swapped back for the top level.
	/// </summary>
	public void Back(){
		if ((MenuType)buttons [0].buttonType == MenuType.Resume) {
			// If the ingame menu is on the first level...
			ResumeButtonEvent ();
		} else {
			SetupInGameMenuButtons ();
			MetaGameSingleton<CommonUI>.instance.PlayClickSound ();
		}
	}

	void OpenSettingsMenu(SettingsUI.SubGroup group){
		// Graphics settings opened from the pause menu hide both background shadows. Otherwise
		// each shadow follows whether its own panel is active.
		bool disableShadow = group == SettingsUI.SubGroup.Graphics && MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.InGameMenu;
		panel.transform.Find ("BackgroundShadow").gameObject.SetActive(disableShadow ? false : panel.activeSelf);
		MonoBehaviourSingleton<SettingsUI>.instance.transform.Find("BackgroundShadow").gameObject.SetActive(disableShadow ? false : MonoBehaviourSingleton<SettingsUI>.instance.gameObject.activeSelf);

		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
			lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
		}
		MonoBehaviourSingleton<SettingsUI>.instance.selectedSubGroup = group;
		MonoBehaviourSingleton<SettingsUI>.instance.SetActive (true);
		MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
	}

	void OpenLayoutMenu ( MenuType menuType ){
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
			lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
		}
		MonoBehaviourSingleton<LayoutsUI>.instance.SetActive (true, menuType);

		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
			MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
		}
	}

	void OpenSaveMenu(){
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
			lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
		}
		MonoBehaviourSingleton<LoadSaveUI2>.instance.Init (LoadSaveUI2.Mode.Save);
		// Save and Load raise the skip flag on GameInput, not CommonUI as the settings path does.
		MonoBehaviourSingleton<GameInput>.instance.skipNextUpdateBecauseOfUIEvent = true;
	}

	void OpenLoadMenu(){
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
			lastSelected = MetaGameSingleton<CommonUI>.instance.eventSystem.currentSelectedGameObject;
		}
		MonoBehaviourSingleton<LoadSaveUI2>.instance.Init (LoadSaveUI2.Mode.Load);
		MonoBehaviourSingleton<GameInput>.instance.skipNextUpdateBecauseOfUIEvent = true;
	}

	/// <summary>
	/// SetActive(false) clears currentPanel and lastSelected before the state returns to GamePlay,
	/// and the menu button comes back only for mouse users. Buttons are then reset and deactivated
	/// and canvases rebuilt at once. An active tutorial popup then becomes the current panel in
	/// place of the one SetActive cleared.
	/// </summary>
	internal void ResumeButtonEvent () {
		SetActive (false);
		MetaGameSingleton<MetaGame>.instance.SetState (MetaGame.GameState.GamePlay);
		MetaGameSingleton<InGameUI>.instance.menuButton.SetActive (!MonoBehaviourSingleton<Controller>.instance.isControllerMode);
		MonoBehaviourSingleton<GameInput>.instance.skipNextUpdateBecauseOfUIEvent = true;
		MetaGameSingleton<CommonUI>.instance.eventSystem.SetSelectedGameObject (null);

		for (int i = 0, len = buttons.Length; i < len; ++i) {
			buttons [i].SetNormal ();
			buttons [i].gameObject.SetActive (false);
		}

		Canvas.ForceUpdateCanvases ();

		if (MonoBehaviourSingleton<TutorialSystemUI>.instance.isPopupActive) {
			MetaGameSingleton<CommonUI>.instance.currentPanel = MonoBehaviourSingleton<TutorialSystemUI>.instance.tutorialPopup.gameObject;
		}
	}
		
	/// <summary>
	/// Ignored for mouse users while the menu is already open. It sets isActive directly instead of
	/// calling SetActive, so ClientUpdate is what shows the panel once the state is InGameMenu.
	/// </summary>
	public void MenuButtonEvent() {
		if (!MonoBehaviourSingleton<Controller>.instance.isControllerMode &&
		    MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.InGameMenu) {
			return;
		}
		
		isActive = true;
		OpenGameMenu();
	}

	void RestartButton () {
		MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive (true, MessageBoxUI.MessageBoxType.YesNo, "Are you sure?", true);

		// Yes replays the match; backAction moves focus back onto the Restart button.
		MonoBehaviourSingleton<MessageBoxUI>.instance.selectAction = ()=>{
			MetaGameSingleton<InGameUI>.instance.ReplayButtonEvent ();
		};

		MonoBehaviourSingleton<MessageBoxUI>.instance.backAction = ()=>{
			MenuButtonUI.SelectButton (buttons, MenuType.Restart);
		};

		MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
	}

	/// <summary>
	/// Same confirm flow as RestartButton, except Yes returns to the main menu and backing out
	/// refocuses ExitMatch.
	/// </summary>
	void QuitButton() {
		MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive (true, MessageBoxUI.MessageBoxType.YesNo, "Are you sure?", true);

		MonoBehaviourSingleton<MessageBoxUI>.instance.selectAction = ()=>{
			MetaGameSingleton<InGameUI>.instance.ReturnToMainMenuButtonEvent ();
		};

		MonoBehaviourSingleton<MessageBoxUI>.instance.backAction = ()=>{
			MenuButtonUI.SelectButton (buttons, MenuType.ExitMatch);
		};

		MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
	}

	internal void UpdateControllerState (){
		MonoBehaviourSingleton<Controller>.instance.InitButtons (gameObject);
	}

	/// <summary>
	/// Skipped entirely while the skip flag is set. During InGameMenu it forces the default cursor,
	/// shows the panel and updates every button. Once the state changes by any route, the visible
	/// panel is closed.
	/// </summary>
	internal void ClientUpdate(){
		if (MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent) {
			return;
		}

		if (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.InGameMenu ) {
			MetaGameSingleton<InGameUI>.instance.SetCursor (InGameUI.CursorState.Default, false);

			if( !panel.activeSelf ){
				panel.SetActive( true );
			}

			for (int i = 0, len = buttons.Length; i < len; ++i) {
				buttons [i].ClientUpdate ();
			}
						
			if (MetaGameSingleton<CommonUI>.instance.currentPanel == panel && !MetaGameSingleton<InGameUI>.instance.isUpdateDisabled) {
				// Escape resumes only while this panel is currentPanel and InGameUI updates are
				// enabled, so it does nothing while another panel holds focus.
				if (Input.GetKeyDown( KeyCode.Escape ) ) {
					ResumeButtonEvent ();		
				}
			}
		} else {
			if( panel.activeSelf ){
				SetActive (false);
			}
		}
	}
}
