// The campaign screens of the menu scenes, as their Unity scenes hold them: the campaign map (CampaignMenuUI) with a
// button per mission, the mission panel (MissionMenuUI), the general panel (GeneralPanelUI) and the briefing's
// buttons. Each panel is its own screen object (the one CommonUI sends ClientUpdate to); its buttons call the game's
// public methods and play the panels' animations, as the scene's persistent listeners do. Art is blank; a button's
// label is the text key or name it stands for.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

static class CampaignScreens
{
	// A button with a label, its click wired to the given calls.
	internal static Button Button(Transform parent, string name, string label, params UnityAction[] onClick)
	{
		var b = Kit.Obj(name, parent, typeof(Image), typeof(Button)).GetComponent<Button>();
		if (label != null) Kit.Obj("Text", b.transform, typeof(Text)).GetComponent<Text>().text = label;
		foreach (var call in onClick) b.onClick.AddListener(call);
		return b;
	}

	static void On(GameObject go, EventTriggerType type, UnityAction call)
	{
		var trigger = go.GetComponent<EventTrigger>() ?? go.AddComponent<EventTrigger>();
		var entry = new EventTrigger.Entry { eventID = type };
		entry.callback.AddListener(_ => call());
		trigger.triggers.Add(entry);
	}


	// The main menu scene's campaign screens (under the menu's canvas, made by Scenes.MainMenu).
	public static void Build(MainMenuUI menu)
	{
		var t = menu.transform;
		var campaign = t.Find("CampaignMenuUI").GetComponent<CampaignMenuUI>();
		var missions = t.Find("MissionMenuUI").GetComponent<MissionMenuUI>();
		var general = t.Find("GeneralPanelUI").GetComponent<GeneralPanelUI>();
		var missionAnim = missions.GetComponent<Animator>();

		// The campaign map: a button per mission, named after it; CampaignMenuUI shows the current campaign's.
		campaign.campaignPanel.panel = campaign.gameObject;
		campaign.campaignPanel.stars = Kit.Obj("Stars", campaign.transform, typeof(Text)).GetComponent<Text>();
		var map = Kit.Obj("Map", campaign.transform).transform;
		foreach (Missions m in Enum.GetValues(typeof(Missions)))
			if (m != Missions.NONE)
			{
				var name = m.ToString();
				Button(map, name, name, () => menu.SelectMission(name), () => missionAnim.Play("FadeIn"));
			}
		Button(campaign.transform, "Back", "BACK", campaign.Back);

		// The mission panel: title, texts, a star per earned star, the mission and challenge tabs and the difficulty box.
		var mp = missions.mission;
		mp.panel = missions.gameObject;
		mp.stars = Enumerable.Range(0, 6).Select(i => Kit.Child(missions.gameObject, "Stars/Star" + i + "/Star/ImageSilver").transform.parent.parent.gameObject).ToArray();
		mp.starAnimators = mp.stars.Select(s => s.AddComponent<Animator>()).ToArray();
		mp.desc = Kit.Child(missions.gameObject, "Description/Text", typeof(Text)).GetComponent<Text>();
		mp.medalIcons = Kit.BlankSprites(Enum.GetValues(typeof(Campaign)).Length);
		mp.medalIconsFinished = Kit.BlankSprites(Enum.GetValues(typeof(Campaign)).Length);
		mp.continueButton = Button(missions.transform, "Continue", "CONTINUE", missions.Next, () => missionAnim.Play("FadeOut"));
		mp.backButton = Button(missions.transform, "Back", "BACK", missions.Back);
		mp.diaryutton = Button(missions.transform, "Diary", "DIARY", missions.Diary);
		Button(missions.transform, "MissionTab", "MISSION", missions.OnMissionButton);
		Button(missions.transform, "ChallengesTab", "CHALLENGES", missions.OnChallengesButton);
		missions.mission = mp;
		missions.listBox = Kit.Obj("Difficulty", missions.transform).AddComponent<ListBoxUI>();
		Kit.Obj("Name", missions.listBox.transform, typeof(Text));
		missions.listBox.listBox.text = Kit.Obj("Text", missions.listBox.transform, typeof(Text)).GetComponent<Text>();
		Button(missions.listBox.transform, "Left", "<", missions.ToggleEasyMode);
		Button(missions.listBox.transform, "Right", ">", missions.ToggleEasyMode);

		// The general panel: a toggle per general (the profile counts maxGeneralType of them; the scene shows the three
		// GeneralType names), a toggle per skill of the tree ("Skill00"…), the cost labels of the tiers, accept and back.
		var gp = general.generalPanel;
		gp.panel = general.gameObject;
		int generals = Enum.GetValues(typeof(GeneralType)).Length, campaigns = Enum.GetValues(typeof(Campaign)).Length;
		gp.generalButtons = new GameObject[generals];
		gp.generalBanners = new GameObject[generals];
		for (int i = 0; i < generals; i++)
		{
			int g = i;
			gp.generalButtons[i] = Kit.Obj("General" + i, general.transform, typeof(Toggle), typeof(Image));
			Kit.Obj("ImagePushed", gp.generalButtons[i].transform, typeof(Image));
			Kit.Obj("Text", gp.generalButtons[i].transform, typeof(Text)).GetComponent<Text>().text = ((GeneralType)i).ToString();
			On(gp.generalButtons[i], EventTriggerType.PointerClick, () => general.SelectGeneral(g));
			gp.generalBanners[i] = Kit.Obj("Banner" + i, general.transform);
			gp.generalButtons[i].SetActive(i <= (int)GeneralType.Support);
		}
		general.heroImages = Kit.BlankSprites(generals * campaigns);
		int skills = typeof(SkillSystemPrototype.SkillTree).GetFields().Length;
		gp.skillButtons = new Toggle[skills];
		for (int i = 0; i < skills; i++)
		{
			int s = i;
			gp.skillButtons[i] = Kit.Obj("Skill" + i.ToString("00"), general.transform, typeof(Toggle), typeof(Image)).GetComponent<Toggle>();
			Kit.Obj("ImagePushed", gp.skillButtons[i].transform, typeof(Image));
			On(gp.skillButtons[i].gameObject, EventTriggerType.PointerClick, general.SelectSkill);
			On(gp.skillButtons[i].gameObject, EventTriggerType.PointerEnter, () => general.PointerEnterSkillEvent(s));
			On(gp.skillButtons[i].gameObject, EventTriggerType.PointerExit, general.PointerExitSkill);
		}
		gp.skillCostText = Enumerable.Range(4, Math.Max(0, skills - 4)).Select(i => Kit.Child(general.gameObject, "Cost" + i + "/Text", typeof(Text)).GetComponent<Text>()).ToArray();
		gp.tooltipGeneral = Kit.Obj("TooltipGeneral", general.transform, typeof(Animator));
		gp.tooltipSkill = Kit.Obj("TooltipSkill", general.transform, typeof(Animator));
		gp.acceptButton = Button(general.transform, "Accept", "ACCEPT", general.AccectGeneralPanel);
		gp.backButton = Button(general.transform, "Back", "BACK", general.Hide, () => general.GetComponent<Animator>().Play("FadeOut"), general.BackButtonEvent, () => missionAnim.Play("FadeIn"));
		general.generalPanel = gp;
	}

	// The briefing's buttons: start, replay and back (their labels set by BriefingUI), an objective toggle per row.
	public static void Briefing(BriefingUI briefing)
	{
		var t = briefing.transform;
		void Wire(string name, string label, UnityAction call)
		{
			var go = t.Find(name).gameObject;
			Kit.Obj("Text", go.transform, typeof(Text)).GetComponent<Text>().text = label;
			go.AddComponent<Image>();
			go.AddComponent<Button>().onClick.AddListener(call);
			go.SetActive(!name.EndsWith("Controller"));   // the pad's buttons stand in for these in controller mode
		}
		Wire("StartMission", "", briefing.Play); Wire("StartMissionController", "", briefing.Play);
		Wire("Replay", "Replay", briefing.Replay); Wire("ReplayController", "Replay", briefing.Replay);
		Wire("Back", "Back", briefing.Back); Wire("BackController", "Back", briefing.Back);
		for (int i = 0; i < 6; i++) { int n = i; On(t.Find("ObjectiveButton" + i).gameObject, EventTriggerType.PointerClick, () => briefing.PlayAnim(n)); }
		t.Find("Background").gameObject.AddComponent<Image>();
	}
}
