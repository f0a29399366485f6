// The mission scene's results screen (ResultsMenuUI) as the scene holds it: its panel (the screen itself, animated and
// hidden until the game shows it) with the title, the badge, summary and team tabs, a box per badge, a slot per player of a
// multiplayer game with the parts ResultsMenuUI.Show fills, and the REPLAY and NEXT buttons wired as the scene wires
// them to ResultsMenuUI.ReplayGame and ResultsMenuUI.Next; the stars it shows get their silver image.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

static class ResultsScreen
{
	public static void Views(ResultsMenuUI r)
	{
		if (r.panel) return;
		// The screen is its own panel, as CommonUI sends the shown panel ClientUpdate; faded out until the game shows it.
		var panel = r.panel = r.gameObject;
		panel.AddComponent<Animator>().Play("FadeOut");
		r.title = Kit.Obj("Title", panel.transform, typeof(Text)).GetComponent<Text>();
		foreach (var star in r.stars) Kit.Child(star, "ImageSilver", typeof(Image));
		Image Tab(string name)
		{
			var tab = Kit.Obj(name, panel.transform, typeof(Image), typeof(MenuButton)).GetComponent<Image>();
			Kit.Obj("Text", tab.transform, typeof(Text));
			return tab;
		}
		r.badgeButtonImage = Tab("BadgeTab");
		r.summaryButtonImage = Tab("SummaryTab");
		r.teamButtonImage = Tab("TeamTab");
		r.badge = Kit.Obj("Badges", panel.transform);
		r.summary = Kit.Obj("Summary", panel.transform);
		r.team = Kit.Obj("Team", panel.transform);
		r.badges = Enum.GetNames(typeof(BadgeType)).Select(n =>
		{
			var b = Kit.Obj(n, r.badge.transform);
			Kit.Obj("Selected", b.transform, typeof(Image));
			Kit.Child(b, "Background/Text", typeof(Text));
			return b;
		}).ToArray();
		r.slots = Enumerable.Range(1, 8).Select(i =>
		{
			var slot = Kit.Obj("Slot" + i, r.team.transform);
			Kit.Obj("Icon", slot.transform, typeof(Image));
			foreach (var n in new[] { "Name", "Doctrine", "DestroyedUnits", "LostUnits", "Score" }) Kit.Obj(n, slot.transform, typeof(Text));
			return slot;
		}).ToArray();
		GameObject Button(string name, string label, UnityEngine.Events.UnityAction onClick)
		{
			var b = Kit.Obj(name, panel.transform, typeof(Button), typeof(Image), typeof(MenuButton));
			Kit.Obj("Text", b.transform, typeof(Text)).GetComponent<Text>().text = label;
			b.GetComponent<Button>().onClick.AddListener(onClick);
			return b;
		}
		r.replayButton = Button("Replay", "REPLAY", r.ReplayGame);
		r.loadButton = Button("Load", "LOAD", r.OpenLoadMenu);
		Button("Next", "NEXT", r.Next);
	}
}
