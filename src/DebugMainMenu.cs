/*
 * Builds and runs the debug main menu, where skirmish missions can be launched directly or as
 * automated tests. Start clones one button per entry in GameParams.skirmishMissions, and each
 * button passes its mission name to LoadMisson. The MainMenuDebug coroutine shows the menu,
 * unloads any title or level scenes, then waits until MetaGame leaves the MainMenuDebug state
 * before hiding itself and advancing the state. The option fields feed the AutoTestSystem
 * singleton through OnOptionsValueChanged. The plus and minus handlers only rewrite the field
 * text.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;
using UnityEngine.SceneManagement;
using System;
using System.Linq;
using System.Collections.Generic;

public class DebugMainMenu : MetaGameSingleton<DebugMainMenu>
{
	public GameObject debugMenuCamera;
	public Canvas canvas;
	public Selectable 	firstSelected;
	public Button 		skirmishButtonProto;


	[Header("Options")]
	public Dropdown testModeDropdown;
	public InputField timeOnLevelsInputField;
	public InputField timeBetweenLevelsInputField;
	public InputField maxLoadsInputField;
	public InputField maxTestsInputField;
	public Toggle stepToNextLevelToggle;
	public Toggle useSeedToggle;
	public InputField seedInputField;
	public Dropdown skirmishTestDropdown;

	internal bool useSeed;
	internal int seed;
	GameObject lastSelectedGameObject;
	/// <summary>
	/// Guards PopulateSkirmishButtons so a second call does not clone a second set of buttons.
	/// </summary>
	bool skirmishButtonsPopulated;

	public SkirmishAutoTestManager.SkirmishAutoTestMode SkirmishTestMode{
		get{
			// Each entry's text must equal an enum name for Enum.Parse.
			string modeString = skirmishTestDropdown.options[skirmishTestDropdown.value].text;
			return (SkirmishAutoTestManager.SkirmishAutoTestMode) Enum.Parse (typeof(SkirmishAutoTestManager.SkirmishAutoTestMode), modeString);
		}

	}

	void Start(){
		PopulateSkirmishButtons ();
	}

	void Update(){

		// Joystick button 7 moves focus back to the first control, but only while MetaGame is in
		// the MainMenuDebug state.
		if (Input.GetKeyDown (KeyCode.JoystickButton7) && MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.MainMenuDebug) {
			firstSelected.Select ();
		}

		var selected =  EventSystem.current.currentSelectedGameObject;
		if (selected != lastSelectedGameObject) {
			lastSelectedGameObject = EventSystem.current.currentSelectedGameObject;
		}
		
	}

	void PopulateSkirmishButtons(){
		if (skirmishButtonsPopulated)
			return;
		
		// The prototype stays hidden and serves only as a template; each clone is switched on
		// separately below.
		skirmishButtonProto.gameObject.SetActive(false);

		foreach (var mission in GameParams.skirmishMissions) {
			GameObject newButton = Instantiate(skirmishButtonProto.gameObject) as GameObject;

			newButton.transform.SetParent(skirmishButtonProto.transform.parent);
			// Scale is copied after reparenting so every clone matches the prototype's local scale
			// under the shared parent.
			newButton.transform.localScale = skirmishButtonProto.transform.localScale;

			newButton.name = "SkirmishButton_" + mission.ToString();

			var text = newButton.GetComponentInChildren<Text>();
			text.text = mission.ToString();

			newButton.SetActive(true);

			var newButtonComponent = newButton.GetComponent<Button>();
			// Since C# 5 the foreach variable is fresh on each iteration, so each listener keeps
			// its own mission.
			newButtonComponent.onClick.AddListener(
				() => {
					// The name goes back through Enum.Parse in LoadMisson, so mission.ToString()
					// must be a Missions member name or the click throws ArgumentException.
					LoadMisson(mission.ToString());
				}
			);

		}

		skirmishButtonsPopulated = true;
	}


	internal IEnumerator MainMenuDebug()
	{
		debugMenuCamera.SetActive(true);
		canvas.gameObject.SetActive(true);
		// MetaGame becomes the active scene before the title and level scenes are unloaded, so
		// Unity places new objects there.
		SceneManager.SetActiveScene(SceneManager.GetSceneByName("MetaGame"));

		firstSelected.Select();

		testModeDropdown.options = new List<Dropdown.OptionData>(Enum.GetNames(typeof(AutoTestState)).Select(n => new Dropdown.OptionData(n))); // We do this because the value in the code must match the name in the dropdown!
		

		// Pushes the current field values into AutoTestSystem when the menu opens, before any
		// mission button can start a test.
		OnOptionsValueChanged();

		// remove unnecessary stuff
		if (TitleUI.instance)
		{
			yield return SceneManager.UnloadSceneAsync(TitleUI.instance.gameObject.scene);
		}
		if (TitleUINoVideos.instance)
		{
			yield return SceneManager.UnloadSceneAsync(TitleUINoVideos.instance.gameObject.scene);
		}
		
		// A running level is first exited through InGameUI and then unloaded further down.
		if (GameLogic.instance)
		{
			// exit to menu
			InGameUI.instance.LevelExit();
		}

		InGameUI.instance.ShowUI(false);

		if (GameLogic.instance)
		{
			MetaGame.instance.PauseGame(false);
			yield return 0; // one frame for updating level event objects
			yield return 0; // another frame for doing level event results

			// The gameplay camera is turned off before its level scene unloads.
			CameraControl.main.gameObject.SetActive(false);

			yield return SceneManager.UnloadSceneAsync(GameLogic.instance.gameObject.scene);
			MetaGame.instance.ResumeGame();
		}

		yield return 0; // let the level unload finish
		yield return 0; // let the level unload finish

		yield return StartCoroutine(MetaGame.instance.UnloadUnusedAssets());

		// Polls once per frame; the menu stays visible until another system changes gameState.
		while (MetaGame.instance.gameState == MetaGame.GameState.MainMenuDebug)
			yield return 0;
		
		// clean

		debugMenuCamera.SetActive(false);
		canvas.gameObject.SetActive(false);

		MetaGame.instance.NextState();
	}
	
	public void LoadMisson(string missionString)
	{
		
		var mission = (Missions) Enum.Parse(typeof(Missions), missionString);
		// The cast treats the option index as the enum value, which holds when AutoTestState
		// values run 0, 1, 2… in declaration order, since the options come from Enum.GetNames.
		var testMode = (AutoTestState)(testModeDropdown.value);

		// These four modes hand the mission to AutoTestSystem; every other mode loads it directly
		// through MetaGame.
		if (testMode == AutoTestState.ChainLoading || testMode == AutoTestState.MissionTest || testMode == AutoTestState.BenchmarkTest || testMode == AutoTestState.SkirmishTest) {
			MetaGameSingleton<AutoTestSystem>.instance.StartTest (testMode, mission, false, true);
		} else {
			
			MetaGame.instance.LoadMission (mission);
		}

	}

	public void LoadSavedGame()
	{
		LoadSaveUI2.instance.Init(LoadSaveUI2.Mode.Load);
	}
	
	public void QuitApplication()
	{
		Application.Quit();
	}

	public void OnOptionsValueChanged()
	{
		useSeed = useSeedToggle.isOn;
		// An empty field or a lone "-" (as seen while typing a negative number) gives seed 0, so
		// "-" gives 0 and "42" gives 42. Other non-integer text makes int.Parse throw
		// FormatException.
		seed 	= string.IsNullOrEmpty(seedInputField.text) || seedInputField.text == "-" ? 0 : int.Parse(seedInputField.text);
		// The seed field is editable only when the toggle is on, but its text is parsed either
		// way.
		seedInputField.interactable = useSeed;

		MetaGameSingleton<AutoTestSystem>.instance.timeSpentOnLevels 			= ParseIntFromInputField(timeOnLevelsInputField);
		MetaGameSingleton<AutoTestSystem>.instance.timeSpentBetweenLevels 	= ParseIntFromInputField(timeBetweenLevelsInputField);
		MetaGameSingleton<AutoTestSystem>.instance.maxLoads 					 	= ParseIntFromInputField(maxLoadsInputField);
		MetaGameSingleton<AutoTestSystem>.instance.maxTests 					 	= ParseIntFromInputField(maxTestsInputField);
		MetaGameSingleton<AutoTestSystem>.instance.stepToNextLevel 				= stepToNextLevelToggle.isOn;

	}

	int ParseIntFromInputField(InputField inputField)
	{
		// Empty text gives 0. Non-integer text such as "-" or "1.5" throws FormatException, and
		// values outside the int range throw OverflowException.
		return string.IsNullOrEmpty(inputField.text) ? 0 : int.Parse(inputField.text);
	}


	public void OnTestModePlusButton(){
		// Mathf.Repeat wraps the index: with 5 options, value 4 steps to 0, and in the minus
		// handler 0 steps back to 4.
		testModeDropdown.value = (int) Mathf.Repeat(testModeDropdown.value+1, testModeDropdown.options.Count);
	}

	public void OnTestModeMinusButton(){
		testModeDropdown.value = (int) Mathf.Repeat(testModeDropdown.value-1, testModeDropdown.options.Count);
	}



	public void OnMaxTestsPlusButton()
	{
		maxTestsInputField.text = (ParseIntFromInputField(maxTestsInputField) + 1).ToString();
	}
	
	public void OnMaxTestsMinusButton()
	{
		// Nothing clamps the result, so 0 becomes -1, and the field text is what
		// OnOptionsValueChanged later parses.
		maxTestsInputField.text = (ParseIntFromInputField(maxTestsInputField) - 1).ToString();
	}


	public void OnTimeOnLevelsPlusButton()
	{
		timeOnLevelsInputField.text = (ParseIntFromInputField(timeOnLevelsInputField) + 1).ToString();
	}

	public void OnTimeOnLevelsMinusButton()
	{
		timeOnLevelsInputField.text = (ParseIntFromInputField(timeOnLevelsInputField) - 1).ToString();
	}


	public void OnTimeBetweenLevelsPlusButton()
	{
		timeBetweenLevelsInputField.text = (ParseIntFromInputField(timeBetweenLevelsInputField) + 1).ToString();
	}

	public void OnTimeBetweenLevelsMinusButton()
	{
		timeBetweenLevelsInputField.text = (ParseIntFromInputField(timeBetweenLevelsInputField) - 1).ToString();
	}

	public void OnMaxLoadsPlusButton()
	{
		maxLoadsInputField.text = (ParseIntFromInputField(maxLoadsInputField) + 1).ToString();
	}
	
	public void OnMaxLoadsMinusButton()
	{
		maxLoadsInputField.text = (ParseIntFromInputField(maxLoadsInputField) - 1).ToString();
	}
	

}
