// The skirmish debug panel of the in-game UI (InGameUI.skirmishDebugPanel, SkirmishDebugUI), hidden until the game shows
// it: its tab control with a tab button per tab (Summary, Group, ShopInfo, Events, AutoTest), each showing its content
// (the game's tab component on a plain table with a row prototype), the filter button and panel, tooltip, alpha slider
// and close button, each wired as the scene's listeners are to the panel's public handlers.
using System;
using System.Linq;
using Kite.UI;
using UnityEngine;
using UnityEngine.UI;

static class SkirmishDebugPanel
{
	public static void Build(InGameUI inGame)
	{
		var go = Kit.Obj("SkirmishDebugPanel", inGame.transform, typeof(RectTransform), typeof(CanvasGroup));
		go.SetActive(false);
		var ui = go.AddComponent<SkirmishDebugUI>();
		inGame.skirmishDebugPanel = ui;

		ui.tabControl = Kit.Obj("Tabs", go.transform).AddComponent<TabControl>();
		ui.tabControl.onTabChanged.AddListener(ui.OnTabChanged);
		var contents = Kit.Obj("Contents", go.transform).transform;
		foreach (var (tab, type) in new[] { (SkirmishDebugUI.Tabs.Summary, typeof(SkirmishDebugSummaryTab)), (SkirmishDebugUI.Tabs.Group, typeof(SkirmishDebugGroupTab)),
			(SkirmishDebugUI.Tabs.ShopInfoTab, typeof(SkirmishDebugShopInfoTab)), (SkirmishDebugUI.Tabs.Events, typeof(SkirmishDebugEventTab)), (SkirmishDebugUI.Tabs.AutoTest, typeof(SkirmishDebugAutoTestTab)) })
		{
			var content = Kit.Obj(tab.ToString(), contents);
			content.SetActive(false);
			var table = (SkirmishDebugTabBase)content.AddComponent(type);
			table.type = tab;
			table.rowProto = Row(content.transform, "Row");
			if (table is SkirmishDebugShopInfoTab shop) shop.playerSummaryRowProto = Row(content.transform, "PlayerRow");
			if (table is SkirmishDebugEventTab events) { events.eventRowProto = Row(content.transform, "EventRow"); events.airstrikeRowProto = Row(content.transform, "AirstrikeRow"); }
			Kit.Fill(table);
			ui.tabContents.Add(table);

			var button = DebugMenuScene.Button(ui.tabControl.transform, tab + "Tab", tab.ToString(), null);
			var toggle = button.gameObject.AddComponent<ToggleButton>();
			toggle.tabControl = ui.tabControl;
			toggle.activate.Add(content);
			button.onClick.AddListener(toggle.Toggle);
			ui.tabControl.tabs.Add(toggle);
		}
		ui.defaultActiveTab = ui.tabContents[0];
		ui.shopInfoTab = ui.tabControl.tabs.First(t => t.name == "ShopInfoTabTab");
		ui.autoTestTab = ui.tabControl.tabs.First(t => t.name == "AutoTestTab");

		ui.filterButton = DebugMenuScene.Button(go.transform, "FilterButton", "Filter", ui.OnFilterButton);
		ui.filter = Kit.Obj("Filter", go.transform).AddComponent<SkirmishDebugFilter>();
		ui.filter.gameObject.SetActive(false);
		Kit.Fill(ui.filter);
		ui.tooltip = Kit.Obj("Tooltip", go.transform, typeof(RectTransform)).AddComponent<SkirmishDebugTooltip>();
		ui.tooltip.rect = (RectTransform)ui.tooltip.transform;
		ui.tooltip.tooltipLabel = Kit.Obj("Text", ui.tooltip.transform, typeof(Text)).GetComponent<Text>();
		ui.alphaSlider = Kit.Obj("Alpha", go.transform, typeof(Slider)).GetComponent<Slider>();
		ui.alphaSlider.onValueChanged.AddListener(_ => ui.OnAlphaSliderValueChanged());
		DebugMenuScene.Button(go.transform, "CloseButton", "Close", ui.OnCloseButton);
		Kit.Fill(ui);
	}

	// A table row: a background and six cells (the most records a tab's row takes).
	static SkirmishDebugRow Row(Transform table, string name)
	{
		var row = Kit.Obj(name, table, typeof(RectTransform), typeof(Image)).AddComponent<SkirmishDebugRow>();
		row.backgroundImage = row.GetComponent<Image>();
		row.labels = Enumerable.Range(0, 6).Select(i => Kit.Obj("Cell" + i, row.transform, typeof(Text)).GetComponent<Text>()).ToArray();
		return row;
	}
}
