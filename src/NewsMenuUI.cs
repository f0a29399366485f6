/*
 * Shows a news panel whose items come from a NewsPrototype asset. The list objects are built once
 * in ClientStart, and their text is refreshed every time the panel opens. Remote settings turn
 * news on or off. When news is on, the panel opens by itself once for each news version, tracked
 * in PlayerPrefs. Update shows or hides the news button and its hints every frame from
 * newsEnabled, main-menu and controller state.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Analytics;
using UnityEngine.UI;

public class NewsMenuUI : MonoBehaviourSingleton<NewsMenuUI>
{
	public GameObject newsButton; // only visible if newsEnabled = true
	public GameObject newsPS4Touchpad;
	public GameObject newsXBoxButton;
	public GameObject panel;

	public GameObject listItemPrefab;
	public GameObject listItemPrefabLarge;
	public GameObject listBox;
	public GameObject listBoxGrid;
	public Scrollbar scrollbar;

	public NewsPrototype prototype;
	public NewsPrototype prototypePS4;
	public NewsPrototype prototypePS4Japan;
	public NewsPrototype prototypeXBox;

	public GameObject subText;

	internal bool isActive;

	/// <summary>
	/// Stays false until remote settings arrive, so no news button or auto-open appears before
	/// then.
	/// </summary>
	internal bool newsEnabled;
	
	List<GameObject> news = new List<GameObject>();

	internal void ClientStart()
	{
		newsEnabled = false;
		InitListBox();
		RemoteSettings.Updated += RemoteSettingsUpdated;
	}

	void RemoteSettingsUpdated()
	{
		newsEnabled = RemoteSettings.GetBool("NewsEnabled", false);
		CheckAutoOpen();
	}

	public void CheckAutoOpen()
	{
		// The stored float defaults to 0 when the player has never seen any news.
		float lastNewsVersion = PlayerPrefs.GetFloat("LastNewsVersion", 0);

		// Opens only when news is on, no other panel is showing and the profile's news version
		// differs from the last one stored. The version is saved before opening, so each version
		// opens by itself at most once.
		if (newsEnabled && MetaGameSingleton<CommonUI>.instance.currentPanel == null && lastNewsVersion != MetaGameSingleton<PlayerProfile>.instance.newsVersion)
		{
			PlayerPrefs.SetFloat("LastNewsVersion", MetaGameSingleton<PlayerProfile>.instance.newsVersion);
			PlayerPrefs.Save();

			OnClick();
		}
	}

	public void OnClick()
	{
		MonoBehaviourSingleton<MainMenuUI>.instance.DeselectSocialButtons();

		SetActive(true);

		Analytics.CustomEvent(AnalyticsType.General.ToString(), new Dictionary<string, object>
		{
			{AnalyticsSubType.NewsButtonPressed.ToString(), "NewsButtonPressed" }
		});
	}

	internal void SetActive(bool state)
	{
		isActive = state;

		if (!isActive)
		{
			MonoBehaviourSingleton<MainMenuUI>.instance.BackToMainMenu();
			panel.GetComponent<Animator>().Play("FadeOut");
		}
		else
		{
			UpdateText();

			MetaGameSingleton<CommonUI>.instance.currentPanel = panel;
			panel.GetComponent<Animator>().Play("FadeIn");

			MetaGameSingleton<CommonUI>.instance.eventSystem.SetSelectedGameObject(null);
		}
	}

	NewsPrototype GetPrototype()
	{
		return prototype;
	}

	/// <summary>
	/// Writes freshly localized text into the existing items without rebuilding them. It must walk
	/// the news array in the same reverse order, with the same skip test as InitListBox, so
	/// news[index] is the object created for that item.
	/// </summary>
	internal void UpdateText()
	{
		int index = 0;

		NewsPrototype prototype = GetPrototype();

		for (int i = prototype.news.Length - 1, j = 0; i >= j; i--)
		{
			string title = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(prototype.news[i].title);
			string description = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(prototype.news[i].description);

			if (ShouldSkipItem(prototype.news[i]))
			{
				continue;
			}

			news[index].gameObject.transform.Find("Title").GetComponent<Text>().text = title;
			news[index].gameObject.transform.Find("Description").GetComponent<Text>().text = description;

			index++;
		}
	}

	internal void InitListBox()
	{
		NewsPrototype prototype = GetPrototype();

		// Walks the array from the last item to the first, so the last entry appears at the top of
		// the grid.
		for (int i = prototype.news.Length - 1, j = 0; i >= j; i--)
		{
			string title = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(prototype.news[i].title);
			string description = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(prototype.news[i].description);

			if (ShouldSkipItem(prototype.news[i]))
			{
				continue;
			}

			CreatePrefab(title, description, prototype.news[i].image, prototype.news[i].isLarge);
		}

		StartCoroutine(InitNextFrame());
	}

	/// <summary>
	/// Returns false for every item, so every news entry gets an object.
	/// </summary>
	bool ShouldSkipItem(NewsPrototype.NewsItem item)
	{
		return false;
	}

	IEnumerator InitNextFrame()
	{
		yield return 0;
		yield return 0;
		scrollbar.value = 1;
	}

	/// <summary>
	/// Large items use their own prefab. Both prefabs need "Image", "Title" and "Description"
	/// children.
	/// </summary>
	void CreatePrefab(string title, string description, Sprite sprite, bool isLarge)
	{
		GameObject obj;
		if (isLarge)
		{
			obj = Instantiate(listItemPrefabLarge);
		}
		else
		{
			obj = Instantiate(listItemPrefab);
		}

		obj.transform.SetParent(listBoxGrid.transform);
		// SetParent keeps world space by default and so can change the local scale. This line
		// resets it to 1.
		obj.transform.localScale = new Vector3(1, 1, 1);

		obj.gameObject.transform.Find("Image").GetComponent<Image>().sprite = sprite;

		obj.gameObject.transform.Find("Title").GetComponent<Text>().text = title;
		obj.gameObject.transform.Find("Description").GetComponent<Text>().text = description;

		news.Add(obj);
	}

	public void Back()
	{
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		SetActive(false);
		MonoBehaviourSingleton<MainMenuUI>.instance.SelectMainMenuButtons();
		MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
	}

	internal void UpdateControllerState()
	{
		MonoBehaviourSingleton<Controller>.instance.InitButtons(gameObject);
	}

	/// <summary>
	/// The news button shows only in the main menu when news is on. The Xbox hint also needs
	/// controller mode, and the sub text needs mouse mode. The PS4 touchpad hint is always hidden.
	/// </summary>
	void Update()
	{
		newsButton.SetActive(newsEnabled && MonoBehaviourSingleton<MainMenuUI>.instance.isInMainMenu);
		subText.SetActive(newsEnabled && !MonoBehaviourSingleton<Controller>.instance.isControllerMode);
		
		newsPS4Touchpad.SetActive(false);
		newsXBoxButton.SetActive(newsEnabled && MonoBehaviourSingleton<MainMenuUI>.instance.isInMainMenu && MonoBehaviourSingleton<Controller>.instance.isControllerMode);
	}

	internal void ClientUpdate()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			Back();
		}

		// In controller mode, the left stick and the D-pad each add 0.05 per frame times their
		// axis value to the scrollbar.
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
		{
			scrollbar.value += Input.GetAxis("VerticalLS") * 0.05f;
			scrollbar.value += Input.GetAxis("DPadY") * 0.05f;
		}
	}
}
