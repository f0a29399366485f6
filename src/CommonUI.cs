/*
 * Shared UI singleton that localizes its child Text components, plays button clicks at most once
 * per frame, swaps sprite tags inside text for icon images, sends a mission-start analytics event
 * and runs the per-frame UI loop. Start records each non-empty Text with its original string so
 * that UpdateLanguage can re-localize from that source text on each language change. Update clears
 * the click throttle, reports selection changes, forwards ClientUpdate to the Controller and the
 * current panel, and confines the cursor during gameplay.
 */
using UnityEngine;

using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Analytics;

using System.Collections.Generic;

public class CommonUI : MetaGameSingleton<CommonUI> {
	public Sprite[] icons;
	public Sprite[] iconsXbox;

	const int sliceImageSize = 46;
	public AudioSource audioSource;
	public AudioClip buttonClick;
	
	internal System.Action<GameObject> selectedObjectChanged = a => {};
	GameObject oldSelectedObject;
	
	internal GameObject currentPanel;
	internal EventSystem eventSystem;
	internal bool skipNextUpdateBecauseOfUIEvent;

	internal bool clickSoundDisabledUntilNextFrame;

	// Start is called before the first frame update
	void Start() {
		// The static flag is consumed once, so the MetaGame reload callback runs only on the first
		// Start after it is set.
		if (afterReloadFontsAndMetaGame) {
			MetaGame.instance.OnAfterReloadFontsAndMetaGame();
			afterReloadFontsAndMetaGame = false;
		}
		eventSystem = GameObject.Find("EventSystem").GetComponent<EventSystem>();

		Text[] allTexts = gameObject.GetComponentsInChildren<Text>(true);
		for (int i = 0, count = allTexts.Length; i < count; ++i) {
			// Texts that are empty at startup are never registered and so are never localized.
			if (!string.IsNullOrEmpty(allTexts[i].text)) 
				locTexts.Add(new LocalizationText(allTexts[i], allTexts[i].text));
		}

		// Click sounds stay audible while the AudioListener is paused.
		audioSource.ignoreListenerPause = true;
		UpdateLanguage();
	}
	
	internal static bool afterReloadFontsAndMetaGame;
	
	List<LocalizationText> locTexts = new List<LocalizationText>();

	internal void UpdateLanguage() {
		for (int i = 0, count = locTexts.Count; i < count; ++i) {
			locTexts[i].text.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(locTexts[i].originalText);
		}
	}
	
	internal static bool fromMetaGameStart;
	
	public void PlayClickSound() {
		// The flag is cleared at the top of Update, which limits clicks to one per frame.
		if (clickSoundDisabledUntilNextFrame) {
			return;
		}
		clickSoundDisabledUntilNextFrame = true;
		audioSource.PlayOneShot (buttonClick, 0.1f);
	}

	internal void SliceTexts(Text text) {
		foreach (Image img in text.gameObject.gameObject.GetComponentsInChildren<Image>())
		{
			if (img.name == "Icon")
			{
				Destroy(img.gameObject);
			}
		}

		// Each tag such as "<sprite=3>" (10 characters) is overwritten with non-breaking spaces,
		// and then 2 of them are removed, leaving 8 spaces; "<sprite=12>" has 11 characters and
		// loses 3, also leaving 8, so the counts assume one- or two-digit numbers.
		string newText = text.text;
		List<SpriteGlyph> sprites = new List<SpriteGlyph>();

		while(true)
		{
			int index = newText.IndexOf("<sprite=");
			// The loop ends because each found tag is overwritten, so the next IndexOf moves on to
			// the next tag.
			if(index == -1)
			{
				break;
			}

			SpriteGlyph spr = new SpriteGlyph();

			sprites.Add(spr);

			spr.pos = index;

			int z0 = newText.IndexOf("=",index) + 1;
			int z1 = newText.IndexOf(">",index);

			string num = newText.Substring(z0, z1 - z0);

			// If parsing fails, type stays 0.
			int.TryParse(num, out spr.type);

			for(int a = index, count = index + 10 + (spr.type > 9 ? 1 : 0); a < count; ++a)
			{
				newText = newText.Remove(a, 1);
				newText = newText.Insert(a, "\u00A0"); // A0 whitespace
			}

			for(int a = index, count = index + 2 + (spr.type > 9 ? 1 : 0); a < count; ++a)
			{
				newText = newText.Remove(a, 1);
			}
		}

		text.text = newText;

		// Text layout must be rebuilt before GetCharPos reads the generator's character positions
		// for the edited string.
		Canvas.ForceUpdateCanvases();
		for (int i = 0, count = sprites.Count; i < count; ++i)
		{
			GameObject sub = new GameObject();
			sub.name = "Icon";
			sub.transform.parent = text.gameObject.transform;


			RectTransform subRect = sub.gameObject.AddComponent<RectTransform>();
			subRect.sizeDelta = new Vector2(sliceImageSize, sliceImageSize);
			
			subRect.SetParent(sub.GetComponent<RectTransform>());
			subRect.localScale = new Vector3(1f,1f,1f);


			Image subImage = sub.gameObject.AddComponent<Image>();
			subImage.raycastTarget = false;
			subImage.sprite = iconsXbox[sprites[i].type];
			
			// Offset 4 targets the middle of the 8 spaces that replaced the tag.
			subRect.position = GetCharPos(sprites[i].pos + 4, text) ;
		}
	}

	internal class SpriteGlyph
	{
		internal int pos;
		internal int type;
	}

	Vector2 GetCharPos(int id, Text text)
	{
		// The scale factor comes from the InGameUI canvas, not from the canvas that holds this
		// text.
		float factor = MetaGameSingleton<InGameUI>.instance.canvas.scaleFactor;
		
		// cursorPos is in generator pixels, and dividing by pixelsPerUnit converts it to the
		// Text's local units.
		Vector2 pos2 = new Vector2(text.cachedTextGenerator.characters[id].cursorPos.x / text.pixelsPerUnit, text.cachedTextGenerator.characters[id].cursorPos.y / text.pixelsPerUnit);

		Vector3 transPos = text.transform.TransformPoint(pos2);
		transPos.y -= 10 * factor;

		return transPos;
	}

	internal void ReportStartGame() {
		string difficulty = "Normal";
		// Challenge mode takes precedence over the mission's easy-mode flag.
		if (MetaGame.instance.currentChallenge != ChallengeType.None) {
			difficulty = "Challenge";
		} else if (PlayerProfile.instance.missionProgress[(int)MetaGame.instance.currentMission].easyModeSelected) {
			difficulty = "EasyMode";
		}

		Analytics.CustomEvent(AnalyticsType.MissionStarted.ToString(), new Dictionary<string, object>() 
		                      {
			{ AnalyticsSubType.Scene.ToString(), MetaGame.instance.currentMission.ToString() },
			{ AnalyticsSubType.General.ToString(), PlayerProfile.instance.GetSelectedGeneral().ToString() },
			{ AnalyticsSubType.GameMode.ToString(), difficulty }
		});
	}

	internal static string MBtoGB(int mb) {
		// The result is rounded up, so 1500 MB gives 1.46, which becomes "2GB".
		return Mathf.Ceil(mb/1024f).ToString() + "GB";
	}

	void Update() {
		clickSoundDisabledUntilNextFrame = false;
		if( eventSystem.currentSelectedGameObject != oldSelectedObject ) {
			selectedObjectChanged( eventSystem.currentSelectedGameObject );
			oldSelectedObject = eventSystem.currentSelectedGameObject;
		}
		// The skip still runs after the selection check, so the callback fires even on skipped
		// frames.
		if( skipNextUpdateBecauseOfUIEvent ) {
			skipNextUpdateBecauseOfUIEvent = false;
			return;
		}

		MonoBehaviourSingleton<Controller>.instance.ClientUpdate();

		if(MetaGameSingleton<MetaGame>.instance && MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.GamePlay && !MonoBehaviourSingleton<LoadingUI>.instance) {
			Cursor.lockState = CursorLockMode.Confined;
		}
		else {
			Cursor.lockState = CursorLockMode.None;
		}

		// While the message box is open, selection is pulled back to it unless the box's input
		// field already has focus.
		if(MonoBehaviourSingleton<MessageBoxUI>.instance && MonoBehaviourSingleton<MessageBoxUI>.instance.isActive) {
			if(!currentPanel) {
				MonoBehaviourSingleton<MessageBoxUI>.instance.SetCurrentPanel();
			}
			if(eventSystem.currentSelectedGameObject && eventSystem.currentSelectedGameObject != MonoBehaviourSingleton<MessageBoxUI>.instance.panel.inputField.gameObject) {
				MonoBehaviourSingleton<MessageBoxUI>.instance.SetSelectedObject();
			}
		}
		if (currentPanel != null) {
			currentPanel.SendMessage("ClientUpdate");
		}
	}

	internal class LocalizationText
	{
		internal Text text;
		internal string originalText;

		internal LocalizationText(Text text, string originalText)
		{
			this.text = text;
			this.originalText = originalText;
		}
	}

}
