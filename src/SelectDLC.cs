using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The panel shown for an addon that can still be bought: its title and description, taken from
/// the localisation by the addon's name. While open it is the current panel; Back closes it.
/// </summary>
public class SelectDLC : MonoBehaviourSingleton<SelectDLC>
{
	public GameObject panel;
	public Text title;
	public Text description;

	internal bool isActive;
	internal CampaignPack campaignPack;

	internal void Init(CampaignPack campaignPack)
	{
		this.campaignPack = campaignPack;
		isActive = true;
		if (title)
			title.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(campaignPack + "_Title").ToUpper();
		if (description)
			description.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(campaignPack + "_Desc");
		if (panel)
			panel.SetActive(true);
		MetaGameSingleton<CommonUI>.instance.currentPanel = gameObject;
		MonoBehaviourSingleton<Controller>.instance.InitButtons(gameObject);
	}

	public void Back()
	{
		if (!isActive)
			return;
		isActive = false;
		if (panel)
			panel.SetActive(false);
		if (MetaGameSingleton<CommonUI>.instance.currentPanel == gameObject)
			MetaGameSingleton<CommonUI>.instance.currentPanel = null;
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
	}

	internal void ClientUpdate()
	{
		if (Input.GetKeyDown(KeyCode.Escape) || MonoBehaviourSingleton<Controller>.instance.IsJoystick1Button1Up())
			Back();
	}
}
