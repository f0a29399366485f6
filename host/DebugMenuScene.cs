// The MetaGame scene's debug front end (DebugMainMenu): its camera and canvas (hidden until the game opens the menu),
// the skirmish button prototype in its grid, the option fields and dropdowns with their labels, the plus/minus buttons
// and the buttons of the menu and of AutoTestSystem, each wired to the public handler as the scene's listeners are.
// The achievements debug overlay (AchievementUI, drawn with OnGUI) is left off, as nothing in the game turns it on; the
// in-game UI's skirmish debug panel is built beside it (SkirmishDebugPanel).
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

static class DebugMenuScene
{
	public static void Build()
	{
		GameObject.Find("AchievementUI").GetComponent<AchievementUI>().enabled = false;
		SkirmishDebugPanel.Build(GameObject.Find("InGameUI").GetComponent<InGameUI>());
		var auto = GameObject.Find("AutoTestSystem").GetComponent<AutoTestSystem>();
		var go = Kit.Obj("DebugMainMenu");
		var menu = go.AddComponent<DebugMainMenu>();
		menu.debugMenuCamera = Kit.Obj("DebugMenuCamera", go.transform, typeof(Camera));
		menu.debugMenuCamera.SetActive(false);
		menu.canvas = Kit.Obj("Canvas", go.transform, typeof(RectTransform), typeof(Canvas)).GetComponent<Canvas>();
		menu.canvas.gameObject.SetActive(false);
		var c = menu.canvas.transform;

		var grid = Kit.Obj("SkirmishMaps", c);
		menu.skirmishButtonProto = Button(grid.transform, "SkirmishButton", "", null);

		var options = Kit.Obj("Options", c).transform;
		UnityAction changed = menu.OnOptionsValueChanged;
		menu.testModeDropdown = Dropdown(options, "TestMode", "Test mode", changed, menu.OnTestModeMinusButton, menu.OnTestModePlusButton);
		menu.timeOnLevelsInputField = Field(options, "TimeOnLevels", "Time on levels", changed, menu.OnTimeOnLevelsMinusButton, menu.OnTimeOnLevelsPlusButton);
		menu.timeBetweenLevelsInputField = Field(options, "TimeBetweenLevels", "Time between levels", changed, menu.OnTimeBetweenLevelsMinusButton, menu.OnTimeBetweenLevelsPlusButton);
		menu.maxLoadsInputField = Field(options, "MaxLoads", "Max loads", changed, menu.OnMaxLoadsMinusButton, menu.OnMaxLoadsPlusButton);
		menu.maxTestsInputField = Field(options, "MaxTests", "Max tests", changed, menu.OnMaxTestsMinusButton, menu.OnMaxTestsPlusButton);
		menu.stepToNextLevelToggle = Control<Toggle>(options, "StepToNextLevel", "Step to next level");
		menu.useSeedToggle = Control<Toggle>(options, "UseSeed", "Use seed");
		foreach (var t in new[] { menu.stepToNextLevelToggle, menu.useSeedToggle }) t.onValueChanged.AddListener(_ => changed());
		menu.seedInputField = Field(options, "Seed", "Seed", changed);
		menu.skirmishTestDropdown = Dropdown(options, "SkirmishTestMode", "Skirmish test mode", changed);
		menu.skirmishTestDropdown.options = Enum.GetNames(typeof(SkirmishAutoTestManager.SkirmishAutoTestMode)).Select(n => new Dropdown.OptionData(n)).ToList();

		var buttons = Kit.Obj("Buttons", c).transform;
		menu.firstSelected = Button(buttons, "LoadSavedGame", "Load saved game", menu.LoadSavedGame);
		Button(buttons, "QuitApplication", "Quit", menu.QuitApplication);
		Button(buttons, "StartFullChainLoadingTest", "Full chain loading test", auto.StartFullChainLoadingTest);
		Button(buttons, "StartFullMissionTest", "Full mission test", auto.StartFullMissionTest);
		Button(buttons, "StartFullBenchmarkTest", "Full benchmark test", auto.StartFullBenchmarkTest);
		Button(buttons, "StartFullSkirmishTest", "Full skirmish test", auto.StartFullSkirmishTest);
	}

	internal static Button Button(Transform parent, string name, string label, UnityAction onClick)
	{
		var b = Kit.Obj(name, parent, typeof(Image), typeof(Button)).GetComponent<Button>();
		Kit.Obj("Text", b.transform, typeof(Text)).GetComponent<Text>().text = label;
		if (onClick != null) b.onClick.AddListener(onClick);
		return b;
	}

	// An option row: its label, the control (named after the row) and the minus/plus buttons beside it, if any.
	static T Control<T>(Transform parent, string name, string label, UnityAction minus = null, UnityAction plus = null) where T : Selectable
	{
		var row = Kit.Obj(name + "Row", parent).transform;
		Kit.Obj("Label", row, typeof(Text)).GetComponent<Text>().text = label;
		if (minus != null) Button(row, name + "Minus", "-", minus);
		if (plus != null) Button(row, name + "Plus", "+", plus);
		return Kit.Obj(name, row, typeof(Image), typeof(T)).GetComponent<T>();
	}

	static InputField Field(Transform parent, string name, string label, UnityAction changed, UnityAction minus = null, UnityAction plus = null)
	{
		var f = Control<InputField>(parent, name, label, minus, plus);
		f.textComponent = Kit.Obj("Text", f.transform, typeof(Text)).GetComponent<Text>();
		f.onEndEdit.AddListener(_ => changed());
		return f;
	}

	static Dropdown Dropdown(Transform parent, string name, string label, UnityAction changed, UnityAction minus = null, UnityAction plus = null)
	{
		var d = Control<Dropdown>(parent, name, label, minus, plus);
		d.captionText = Kit.Obj("Label", d.transform, typeof(Text)).GetComponent<Text>();
		d.onValueChanged.AddListener(_ => changed());
		return d;
	}
}
