// The main menu scene's views of the skirmish page of MultiplayerUI (its SKIRMISH entry): a dropdown for the map, the
// game type and the times, one row of dropdowns per player slot, and the START and BACK buttons wired as the scene
// wires them to MultiplayerUI.StartSkirmish and MultiplayerUI.Back. The page lies in the screen's panel, which starts
// hidden and which MultiplayerUI.Init and Back show and hide (the object holding MultiplayerUI is no animated panel of
// its own); the generals it offers are the placeholder generals of the skirmish maps.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

static class SkirmishPage
{
	public static void Build(MultiplayerUI ui)
	{
		var animator = ui.GetComponent<Animator>();
		if (animator) Object.DestroyImmediate(animator);
		ui.panel = Kit.Child(ui.gameObject, "panel");
		ui.panel.SetActive(false);
		var page = ui.skirmishPage = Kit.Obj("Skirmish", ui.panel.transform);
		ui.generals = SkirmishMapScene.GeneralsUI;
		ui.mapDropdown = Dropdown(page.transform, "Map");
		ui.gameTypeDropdown = Dropdown(page.transform, "GameType");
		ui.defeatTimeDropdown = Dropdown(page.transform, "DefeatTime");
		ui.zeppelinTimeDropdown = Dropdown(page.transform, "ZeppelinTime");
		ui.skirmishSlots = Enumerable.Range(1, 8).Select(i =>
		{
			var row = Kit.Obj("Slot" + i, page.transform);
			return new MultiplayerUI.SkirmishSlotViews { root = row, state = Dropdown(row.transform, "State"), team = Dropdown(row.transform, "Team"), general = Dropdown(row.transform, "General") };
		}).ToArray();
		Button(page.transform, "Start", "START").onClick.AddListener(ui.StartSkirmish);
		Button(page.transform, "Back", "BACK").onClick.AddListener(ui.Back);
	}

	static Dropdown Dropdown(Transform parent, string name)
	{
		var d = Kit.Obj(name, parent, typeof(Dropdown)).GetComponent<Dropdown>();
		d.captionText = Kit.Obj("Label", d.transform, typeof(Text)).GetComponent<Text>();
		return d;
	}

	static Button Button(Transform parent, string name, string label)
	{
		var b = Kit.Obj(name, parent, typeof(Button), typeof(Image));
		Kit.Obj("Text", b.transform, typeof(Text)).GetComponent<Text>().text = label;
		return b.GetComponent<Button>();
	}
}
