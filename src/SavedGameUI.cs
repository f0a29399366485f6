/*
 * Shows one saved-game entry in a list. SetSavedGameInfo fills the screenshot, mission,
 * difficulty, play time, version and date from the info, or switches to an incompatible layout
 * when the version marks it so or when any conversion fails. OnEnable localizes the static labels
 * and counts an entry with no info yet as compatible. Selecting the entry through the event system
 * raises the selected callback. OnDestroy frees the screenshot texture and sprite that
 * SetSavedGameInfo created.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class SavedGameUI : MonoBehaviour, ISelectHandler
{
	// Certain parts cannot be preemptively removed from the prefab,
	// because they will be needed for show/hide animation.

	public Toggle toggle;

	public Image selectedImage;

	[Header("Screenshot area")]
	public Image screenshotImage;

	public GameObject quickSaveObject;

	public Text quickSaveLabel;

	public GameObject incompatiblePanel;

	public Text incompatibleText;

	[Header("Labels")]
	public Text newSaveLabel;

	public Text versionText;

	public Text missionLabel;

	public Text difficultyLabel;

	public Text dateLabel;

	public Text timePlayedLabel;

	[Header("Label values")]
	public Text missionText;

	public Text difficultyText;

	public Text dateText;

	public Text timePlayedText;

	public SaveGameSerializer.SavedGameInfo savedGameInfo { get; private set; }

	public bool isCompatible { get; private set; }
	
	/// <summary>
	/// The empty default delegate lets OnSelect invoke it with no subscribers and no null check.
	/// </summary>
	public Action<SavedGameUI> selected = delegate { };

	private bool hasSavedGameInfo;

	void OnEnable()
	{
		Localization.instance.LocalizeText(quickSaveLabel);
		Localization.instance.LocalizeText(newSaveLabel);
		Localization.instance.LocalizeText(missionLabel);
		Localization.instance.LocalizeText(difficultyLabel);
		Localization.instance.LocalizeText(dateLabel);
		Localization.instance.LocalizeText(timePlayedLabel);
		Localization.instance.LocalizeText(incompatibleText);
		// An entry that never received SetSavedGameInfo keeps counting as compatible, which also
		// lets OnDestroy check its sprite.
		if (!hasSavedGameInfo)
			isCompatible = true;
	}

	void OnDestroy()
	{
		// Only compatible entries got a sprite built from a runtime texture in SetSavedGameInfo,
		// so only those are destroyed here.
		if(screenshotImage && screenshotImage.sprite && isCompatible)
		{
			// destroy the sprite, otherwise it stays in memory
			Destroy(screenshotImage.sprite.texture);
			Destroy(screenshotImage.sprite);
		}
	}

	public void OnSelect(BaseEventData eventData)
	{
		// Set this item as selected
		selected(this);
	}

	public void SetSavedGameInfo(SaveGameSerializer.SavedGameInfo info)
	{
		savedGameInfo = info;
		hasSavedGameInfo = true;

		isCompatible = info.version != "incompatible";

		if (isCompatible)
		{
			try
			{
				// The raw bytes must fill a 480x270 RGB24 texture, that is 480*270*3 = 388800
				// bytes. Any exception in this block sends the entry to the incompatible layout.
				var dibImage = new Texture2D(480, 270, TextureFormat.RGB24, false);
				dibImage.LoadRawTextureData(info.screenshot);
				dibImage.Apply(false, false);

				var screenshotSprite = Sprite.Create(dibImage, new Rect(0, 0, dibImage.width, dibImage.height), new Vector2(0.5f, 0.5f));

				// Enum.Parse throws when the stored mission name is not a Missions member, which
				// also ends in the catch.
				var missionEnum = (Missions)Enum.Parse(typeof(Missions), info.mission);
				var missionString = Localization.instance.GetLocalizedText(missionEnum + "_Title");

				var difficultyString = Localization.instance.GetLocalizedText(info.difficulty);

				// TotalHours keeps hours past 24 from wrapping, so 26h 5m 3s prints as "26:05:03".
				var timePlayedString = string.Format("{0:00}:{1:00}:{2:00}", (int)info.timePlayed.TotalHours, info.timePlayed.Minutes, info.timePlayed.Seconds);

				var versions = info.version.Split('.');
				// Keeps the first two dot parts and strips "v", so "v1.4.2" becomes "1.4". A
				// version with no dot throws and ends in the catch.
				var versionString = string.Format("{0}.{1}", versions[0], versions[1]).Replace("v", string.Empty);

				// The fields are assigned only after every conversion has succeeded, so a failure
				// leaves them for the fallback below to overwrite.
				screenshotImage.sprite = screenshotSprite;
				missionText.text = missionString;
				difficultyText.text = difficultyString;
				timePlayedText.text = timePlayedString;
				versionText.text = versionString;
			}
			catch
			{
				Debug.LogError("Error during initializing saved game UI, reverting to incompatible...");
				isCompatible = false;
			}
		}

		if (!isCompatible)
		{
			// The mission slot is reused to show the raw mission string under a save-name label.
			missionLabel.text = Localization.instance.GetLocalizedText("SaveGameName");
			missionText.text = info.mission;
			difficultyText.text = "-";
			timePlayedText.text = "-";
			versionText.text = string.Empty;
		}

		dateText.text = info.date.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss");

		// The quick-save badge appears only on compatible entries.
		quickSaveObject.SetActive(info.loadParam.IsQuickSave && isCompatible);

		incompatiblePanel.SetActive(!isCompatible);
	}
}
