// The mission HUD's info panel: its repeated slots as the scene holds them, each with the parts InfoPanelUI.ClientStart
// finds by name: the crew seats of the single-unit view and the unit cards of the group view (as many as its arrays hold),
// and a blank background per country and seat sprite per seat type.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

static class InfoPanel
{
	public static void Slots(GameObject panel)
	{
		var crew = Kit.Child(panel, "Panel/Single/Crew").transform;
		for (int i = 0; i < 12; i++)
		{
			var member = Kit.Obj("Member", crew, typeof(Image));
			foreach (var part in new[] { "MemberSlot", "Hp/Bar", "Elite_crew", "Damaged" }) Kit.Child(member, part, typeof(Image));
			Kit.Child(member, "CountBack/CountText", typeof(Text));
			Kit.Child(member, "Text", typeof(Text));
		}
		var group = Kit.Child(panel, "Panel/Group").transform;
		for (int i = 0; i < 22; i++)
		{
			var card = Kit.Obj("Unit" + i, group);
			foreach (var part in new[] { "Icon", "Hp/Bar", "Shield/Bar", "GroupWarnings/Multiflash", "GroupWarnings/MultiflashMaintenance", "GroupWarnings/MultiflashSuffer", "Selected", "Equipment", "Elite" })
				Kit.Child(card, part, typeof(Image));
		}
		var info = panel.GetComponent<InfoPanelUI>();
		info.backgrounds = Kit.BlankSprites(Enum.GetValues(typeof(Country)).Length);
		info.seats = Kit.BlankSprites(Enum.GetValues(typeof(SeatType)).Length);
	}

}
