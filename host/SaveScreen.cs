// The save/load screen (LoadSaveUI2) as the main menu and mission scenes hold it: the scrolled list's "Grid", the
// prefabs of its slots (SavedGameUI: a toggle with its labels and values, a blank screenshot; the new save and quick
// save slots; the "no saves" line), and the accept, delete and back buttons wired to the screen's public methods.
using UnityEngine;
using UnityEngine.UI;

static class SaveScreen
{
	public static void Build(LoadSaveUI2 screen)
	{
		var t = screen.transform;
		if (!screen.scrollRectHelper)
		{
			var scroll = Kit.Obj("ScrollRect", t, typeof(ScrollRect));
			Kit.Obj("Grid", scroll.transform);
			screen.scrollRectHelper = scroll.AddComponent<ScrollRectHelper>();
		}
		var grid = (RectTransform)screen.scrollRectHelper.transform.Find("Grid");
		screen.scrollRectHelper.GetComponent<ScrollRect>().content = grid;
		screen.scrollContent = grid;
		screen.newSaveUIPrefab = Slot("NewSave", "NewSave");
		screen.quickSaveUIPrefab = Slot("QuickSaveSlot", "QuickSave");
		screen.savedGameUIPrefab = Slot("SavedGame", null);
		screen.noSavesUIPrefab = Kit.Prefab("NoSaves", typeof(RectTransform), typeof(Text));
		screen.noSavesUIPrefab.GetComponent<Text>().text = "NoSaves";
		screen.acceptButton = CampaignScreens.Button(t, "Accept", "", screen.Accept);
		screen.acceptButtonText = screen.acceptButton.GetComponentInChildren<Text>();
		screen.acceptButtonController = CampaignScreens.Button(t, "AcceptController", "", screen.Accept);
		screen.acceptButtonControllerText = screen.acceptButtonController.GetComponentInChildren<Text>();
		screen.deleteButton = CampaignScreens.Button(t, "Delete", "Delete", screen.Delete);
		screen.deleteButtonController = CampaignScreens.Button(t, "DeleteController", "Delete", screen.Delete);
		CampaignScreens.Button(t, "Back", "Back", screen.Back);
		screen.saveInProgressAnim = Kit.Obj("SaveInProgress", t, typeof(Image));
	}

	// A slot of the list: the toggle on its root (selecting it selects the slot), the label the slot shows first (the new
	// and quick save slots' own, else the mission), then the other labels and values.
	static GameObject Slot(string name, string label)
	{
		var go = Kit.Prefab(name, typeof(RectTransform), typeof(Toggle), typeof(Image));
		var slot = go.AddComponent<SavedGameUI>();
		var tr = go.transform;
		Text Text(string n, string text) { var x = Kit.Obj(n, tr, typeof(Text)).GetComponent<Text>(); x.text = text; return x; }
		slot.toggle = go.GetComponent<Toggle>();
		slot.newSaveLabel = Text("NewSaveLabel", label == "NewSave" ? label : "");
		slot.quickSaveObject = Kit.Obj("QuickSave", tr);
		slot.quickSaveLabel = Kit.Obj("Label", slot.quickSaveObject.transform, typeof(Text)).GetComponent<Text>();
		slot.quickSaveLabel.text = "QuickSave";
		slot.quickSaveObject.SetActive(label == "QuickSave");
		slot.missionText = Text("MissionText", "");
		slot.dateText = Text("DateText", "");
		slot.missionLabel = Text("MissionLabel", label == null ? "Mission" : "");
		slot.difficultyLabel = Text("DifficultyLabel", label == null ? "Difficulty" : "");
		slot.difficultyText = Text("DifficultyText", "");
		slot.dateLabel = Text("DateLabel", label == null ? "Date" : "");
		slot.timePlayedLabel = Text("TimePlayedLabel", label == null ? "TimePlayed" : "");
		slot.timePlayedText = Text("TimePlayedText", "");
		slot.versionText = Text("VersionText", "");
		slot.selectedImage = Kit.Obj("Selected", tr, typeof(Image)).GetComponent<Image>();
		slot.screenshotImage = Kit.Obj("Screenshot", tr, typeof(Image)).GetComponent<Image>();
		slot.incompatiblePanel = Kit.Obj("Incompatible", tr);
		slot.incompatibleText = Kit.Obj("Text", slot.incompatiblePanel.transform, typeof(Text)).GetComponent<Text>();
		slot.incompatibleText.text = "SaveIncompatible";
		slot.incompatiblePanel.SetActive(false);
		return go;
	}
}
