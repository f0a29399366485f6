/*
 * Drives the on-screen objectives panel, its world markers and multiplayer countdown messages, and
 * must be ticked by an outside caller through ClientUpdate. Each objective gets a row in
 * objectiveList with a text label and, in single-player events, a checkbox; the row is found again
 * by comparing its Objective reference. A row must be created before UpdateObjectiveText can fill
 * it, because the lookup only searches objectiveList. After any change that alters row heights,
 * UpdatePositions stacks the rows vertically and resizes the "Bottom" background. Reinforcement
 * and zeppelin countdowns each create a fresh Objective as a key for their own row and rewrite or
 * delete that row as their frame-based timers run out.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System;
using System.Collections.Generic;
using Kite;

public class ObjectiveUI : MonoBehaviourSingleton<ObjectiveUI>
{
	public GameObject objectiveIndicatorPrefab;
	public RectTransform objectiveIndicatorParent;

	public GameObject button;
	public GameObject title;
	private GameObject top;
	private GameObject bottom;

	private AudioSource objSource;
	/// <summary>
	/// Each countdown owns one row through its displayReference, and that row is deleted when the
	/// countdown is removed.
	/// </summary>
	private List<ClientReinforcementCountdown> clientReinforcements = new List<ClientReinforcementCountdown>();
	private List<ClientReinforcementCountdown> clientZeppelinCountdowns = new List<ClientReinforcementCountdown>();
	private List<ClientObjective> objectiveList = new List<ClientObjective>();

	public Font font;
	/// <summary>
	/// Anchored y of the first row; each later row is placed below the one before it.
	/// </summary>
	private const int objStartPosY = 95;
	/// <summary>
	/// Toggled by ToggleMenu and applied to every new row in AddSupplements, so rows created while
	/// hidden stay hidden.
	/// </summary>
	private bool visible = true;

	private Color successColor = new Color(0.8f, 0.8f, 0.8f);
	private Color failedColor = new Color(0.8f, 0.0f, 0.0f);
	public Sprite checkbox;
	public Sprite checkboxActive;

	/// <summary>
	/// Looks up the child objects named "Top" and "Bottom"; if either is missing, Find returns null
	/// and the .gameObject access throws.
	/// </summary>
	protected override void OnAwake()
	{
		top = transform.Find("Top").gameObject;
		bottom = transform.Find("Bottom").gameObject;

		objSource = GetComponent<AudioSource>();
	}
	internal void DeleteAllObjective()
	{
		// Walks backwards so that removing the current item does not shift the items still to be
		// visited.
		for (int i = objectiveList.Count - 1, ende = 0; i >= ende; i--)
		{
			ClientObjective obj = objectiveList[i];
			obj.DestroyMarkers();
			Destroy(obj.gameObject);
			objectiveList.Remove(obj);
		}
	}
	/// <summary>
	/// The countdown lists are cleared without deleting their rows, because DeleteAllObjective has
	/// already destroyed every row.
	/// </summary>
	internal void LevelExit()
	{
		DeleteAllObjective();
		clientReinforcements.Clear();
		clientZeppelinCountdowns.Clear();
	}
	internal void ClientUpdate()
	{
		// The panel follows the player setting, but in multiplayer only the Classic game type
		// keeps it; there the title is hidden, and every other type forces the panel off.
		bool shouldActivate = GameplaySettings.objectivesPanelEnabled;

		if (Multiplayer.instance.IsMultiplayerGame)
		{
			if (Multiplayer.instance.lobbySettings.gameType == GameType.Classic)
			{
				title.SetActive(false);
			}
			else
			{
				shouldActivate = false;
			}
		}

		if (gameObject.activeSelf != shouldActivate)
		{
			gameObject.SetActive(shouldActivate);

			if (shouldActivate)
			{
				// The coroutine runs on InGameUI rather than on this component, so it is not tied
				// to this panel's GameObject, which this method switches on and off.
				MetaGameSingleton<InGameUI>.instance.StartCoroutine(UpdatePositions());
			}
		}
		
		if (objectiveIndicatorParent.gameObject.activeSelf != GameplaySettings.objectiveMarkersEnabled)
		{
			objectiveIndicatorParent.gameObject.SetActive(GameplaySettings.objectiveMarkersEnabled);
		}

		foreach (ClientObjective obj in objectiveList)
		{
			obj.ClientUpdate();
		}

		ClientUpdateReinforcements();
		ClientUpdateCaptureZeppelinGroup();
	}

	/// <summary>
	/// Differs from CreateMultiplayerEvent only by adding a checkbox. AddSupplements puts the row
	/// into objectiveList, which is why it must run before UpdateObjectiveText. The notification
	/// sound plays only if it is not already playing and minimap notifications are enabled.
	/// </summary>
	internal ClientObjective OnCreateObjectiveEvent(Objective objective, string text, params object[] list)
	{
		ClientObjective cObjective = CreateObjectiveBase(objective);
		AddCheckBox(cObjective);
		AddSupplements(cObjective);
		UpdateObjectiveText(objective, text, list);

		if (!objSource.isPlaying)
		{
			if (GameplaySettings.minimapNotificationsEnabled)
			{
				objSource.Play();
			}
		}

		return cObjective;
	}

	internal ClientObjective CreateMultiplayerEvent(Objective objective, string text, params object[] list)
	{
		ClientObjective cObjective = CreateObjectiveBase(objective);
		AddSupplements(cObjective);
		UpdateObjectiveText(objective, text, list);

		if (!objSource.isPlaying)
		{
			if (GameplaySettings.minimapNotificationsEnabled)
			{
				objSource.Play();
			}
		}

		return cObjective;
	}

	private ClientObjective CreateObjectiveBase(Objective objective)
	{
		// The constructor's GameObject is replaced by the one created on the next line, which is
		// parented under this panel.
		ClientObjective cObjective = new ClientObjective(objective);
		cObjective.gameObject = new GameObject();
		cObjective.gameObject.transform.parent = transform;
		cObjective.rect = cObjective.gameObject.AddComponent<RectTransform>();
		cObjective.rect.SetParent(GetComponent<RectTransform>());
		// SetParent keeps the world scale by default, so the local scale is reset to 1 afterwards.
		cObjective.rect.localScale = new Vector3(1, 1, 1);

		return cObjective;
	}
	private void AddCheckBox(ClientObjective clientObjective)
	{
		GameObject imageObject = new GameObject();
		RectTransform imageRect = imageObject.gameObject.AddComponent<RectTransform>();
		imageRect.SetParent(clientObjective.gameObject.GetComponent<RectTransform>());
		imageRect.position = clientObjective.rect.position;
		imageRect.sizeDelta = new Vector2(30, 30);
		imageRect.localScale = new Vector3(1, 1, 1);
		clientObjective.image = imageRect.gameObject.AddComponent<Image>();
		clientObjective.image.sprite = checkbox;
		// Puts the 30x30 checkbox 163 units left of the row centre, to the left of the 275-wide
		// text.
		clientObjective.image.gameObject.transform.localPosition = new Vector3(-163, 0, 0);
	}
	private void AddSupplements(ClientObjective clientObjective)
	{
		GameObject textObject = new GameObject();
		RectTransform textRect = textObject.gameObject.AddComponent<RectTransform>();
		textRect.SetParent(clientObjective.gameObject.GetComponent<RectTransform>());
		textRect.position = clientObjective.rect.position;
		// The height starts at 0; the ContentSizeFitter added below grows it to the text's
		// preferred height, and UpdatePositions reads that height.
		textRect.sizeDelta = new Vector2(275, 0);
		textRect.localScale = new Vector3(1, 1, 1);
		clientObjective.textRect = textRect;

		Outline outline = textObject.AddComponent<Outline>();
		outline.effectDistance = new Vector2(2, -2);
		outline.effectColor = new Color(0f, 0f, 0f, 1f);


		clientObjective.rect.sizeDelta = new Vector2(355, 0);

		clientObjective.text = textObject.AddComponent<Text>();
		clientObjective.text.font = font;
		clientObjective.text.fontSize = 20;
		clientObjective.text.alignment = TextAnchor.MiddleLeft;
		clientObjective.text.transform.localPosition = new Vector3();

		objectiveList.Add(clientObjective);
		// The name uses the count after adding, so the third row created is called "Obj 3".
		clientObjective.gameObject.name = "Obj " + objectiveList.Count;
		clientObjective.gameObject.SetActive(visible);

		ContentSizeFitter fitter = textObject.AddComponent<ContentSizeFitter>();
		fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
	}
	/// <summary>
	/// Removes only the first matching row. The break right after Remove is required, because
	/// continuing a foreach over a modified List throws. An unknown objective does nothing.
	/// </summary>
	internal void DeleteObjective(Objective objective)
	{
		foreach (ClientObjective cObjective in objectiveList)
		{
			if (cObjective.objective == objective)
			{
				cObjective.DestroyMarkers();
				Destroy(cObjective.gameObject);
				objectiveList.Remove(cObjective);
				MetaGameSingleton<InGameUI>.instance.StartCoroutine(UpdatePositions());
				break;
			}
		}
	}
	/// <summary>
	/// Deactivates the row without destroying it or its markers. Once removed from objectiveList,
	/// the row can no longer be reached by any lookup here.
	/// </summary>
	internal void HideObjective(Objective objective)
	{
		foreach (ClientObjective cObjective in objectiveList)
		{
			if (cObjective.objective == objective)
			{
				cObjective.gameObject.SetActive(false);
				objectiveList.Remove(cObjective);
				MetaGameSingleton<InGameUI>.instance.StartCoroutine(UpdatePositions());
				break;
			}
		}
	}
	/// <summary>
	/// Waits two frames so that the ContentSizeFitter heights are final, then lays out the rows.
	/// </summary>
	private IEnumerator UpdatePositions()
	{
		/// why twice? > When you have a ContentSizeFitter that is set to preferred size then its preferred size must be calculated. 
		/// When the text on the object changes, its preferred size changes too, but since the ContentSizeFitter needs to calculate 
		/// what the layout should look like according to that preferred size, it needs to wait for the preferred size to be calculated first. 
		/// Calculations happen when things are set to dirty, but calculations for preferred size are only made after having been set dirty twice. 
		/// Rebuilds of layout takes place in the Canvas.willRenderCanvases callback, which happens before the canvas is drawn. 
		/// So before something is drawn, it's always set as dirty once, but not twice. So if it's set as dirty during a frame, 
		/// the preferred size will have to wait 1 frame, and get set dirty again. After the second step the preferred size will be calculated, 
		/// but the layout wont adapt to it, because the layout already did calculate its dirty state. The second update we do what is ready 
		/// meaning calculate and set the layout dirty, but since that already happened it wont execute. So it takes two updates to deal with the 
		/// issue.
		yield return 0;
		yield return 0;

		float height = 0;
		float posy = objStartPosY;

		// Each row sits at x 25. The step down is text height plus 10, raised by 20 when that is
		// under 60. For example, a 24-high text gives 34, which becomes 54, so the next row is at
		// 95 - 54 = 41. The background height adds text height plus 50 for each row.
		for (int i = 0, ende = objectiveList.Count; i < ende; i++)
		{
			objectiveList[i].rect.anchoredPosition = new Vector3(25, posy, 0);

			float tempPosy = objectiveList[i].textRect.sizeDelta.y + 10f;
			if (tempPosy < 60)
			{
				tempPosy += 20;
			}

			posy -= tempPosy;
			height += objectiveList[i].textRect.sizeDelta.y + 50;
			objectiveList[i].text.transform.localPosition = new Vector3();
		}
		RectTransform rect = bottom.GetComponent<RectTransform>();

		// Only the height changes; the background keeps its current width.
		bottom.GetComponent<RectTransform>().sizeDelta = new Vector2(rect.sizeDelta.x, height);
	}

	/// <summary>
	/// Does nothing when no Localization instance exists. The text argument is a localization key
	/// whose translation is used as a string.Format pattern filled from list. Any exception in the
	/// block, such as a pattern needing more arguments than given, is caught and logged with the
	/// key. Only the first matching row is updated.
	/// </summary>
	internal void UpdateObjectiveText(Objective objective, string text, params object[] list)
	{
		if (!MonoBehaviourSingleton<Localization>.instance)
		{
			return;
		}

		try
		{
			string translation = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(text);

			translation = string.Format(translation, list);

			foreach (ClientObjective cObjective in objectiveList)
			{
				if (cObjective.objective == objective)
				{
					cObjective.text.text = translation;
					MetaGameSingleton<InGameUI>.instance.StartCoroutine(UpdatePositions());
					break;
				}
			}
		}
		catch (Exception)
		{
			Debug.LogError("ObjectiveText invalid parameters: " + text);
		}
	}

	internal void UpdateObjectiveTextColor(Objective objective, Color color)
	{
		foreach (ClientObjective cObjective in objectiveList)
		{
			if (cObjective.objective == objective)
			{
				cObjective.text.color = color;
				break;
			}
		}
	}
	/// <summary>
	/// Marks the row done by greying the text and swapping in the active checkbox sprite.
	/// </summary>
	internal void SetObjectiveSuccess(Objective objective)
	{
		foreach (ClientObjective cObjective in objectiveList)
		{
			if (cObjective.objective == objective)
			{
				cObjective.text.color = successColor;

				cObjective.image.sprite = checkboxActive;

				break;
			}
		}
	}
	/// <summary>
	/// Only recolours the text red; the checkbox sprite is left as it is.
	/// </summary>
	internal void SetObjectiveFailed(Objective objective)
	{
		foreach (ClientObjective cObjective in objectiveList)
		{
			if (cObjective.objective == objective)
			{
				cObjective.text.color = failedColor;
				break;
			}
		}
	}

	/// <summary>
	/// Removes the row like DeleteObjective, but does not call DestroyMarkers on it.
	/// </summary>
	internal void DestroyObjective(Objective objective)
	{
		foreach (ClientObjective cObjective in objectiveList)
		{
			if (cObjective.objective == objective)
			{
				Destroy(cObjective.gameObject);

				objectiveList.Remove(cObjective);
				MetaGameSingleton<InGameUI>.instance.StartCoroutine(UpdatePositions());
				break;
			}
		}
	}
	/// <summary>
	/// Forwards to the first row with this objective; if there is none, the marker is not created.
	/// </summary>
	internal void OnAddMarkerEvent(Objective objective, Marker marker, Vector3 pos, MarkerType type, MarkerSize size, MarkerMode mode)
	{
		foreach (ClientObjective cObjective in objectiveList)
		{
			if (cObjective.objective == objective)
			{
				cObjective.OnAddMarkerEvent(marker, pos, type, size, mode);

				break;
			}
		}
	}

	internal void OnRemoveMarker(Objective objective, Marker marker)
	{
		foreach (ClientObjective cObjective in objectiveList)
		{
			if (cObjective.objective == objective)
			{
				cObjective.OnRemoveMarker(marker);
				break;
			}
		}
	}

	/// <summary>
	/// Ignored while the game is in the in-game menu state. Otherwise it flips visibility for the
	/// panel parts and every existing row, then re-stacks the rows.
	/// </summary>
	public void ToggleMenu()
	{
		if (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.InGameMenu)
		{
			return;
		}

		visible = !visible;
		
		top.gameObject.SetActive(visible);
		bottom.gameObject.SetActive(visible);

		foreach (var item in objectiveList)
		{
			item.gameObject.SetActive(visible);
		}
		
		MetaGameSingleton<InGameUI>.instance.StartCoroutine(UpdatePositions());
	}

	/// <summary>
	/// For the local team, the countdown lasts the group's reinforcementDelay and shows a live
	/// seconds timer (dynamic). For other teams, a static message lasts messageDuration. The colour
	/// is applied only when a multiplayerPrototype exists.
	/// </summary>
	internal void RequestClientReinforcement(UnitGroup reinforcementGroup, TeamId team)
	{
		Objective newObjective = new Objective();

		float townCaptureDuration = MonoBehaviourSingleton<GameLogic>.instance.messageDuration;
		bool timerDynamic = false;

		TeamId localTeam = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().team;
		if (team == localTeam)
		{
			townCaptureDuration = reinforcementGroup.reinforcementDelay;
			timerDynamic = true; 
			CreateMultiplayerEvent(newObjective, "ReinforcementTimer", townCaptureDuration);
		}
		else
		{
			CreateMultiplayerEvent(newObjective, "EnemyZeppelinCapture");
		}

		

		ClientReinforcementCountdown countdown = new ClientReinforcementCountdown(reinforcementGroup, townCaptureDuration, team);
		countdown.displayReference = newObjective;
		countdown.dynamic = timerDynamic;

		

		clientReinforcements.Add(countdown);

		if (MonoBehaviourSingleton<GameLogic>.instance.multiplayerPrototype)
		{
			UpdateObjectiveTextColor(countdown.displayReference, MonoBehaviourSingleton<GameLogic>.instance.multiplayerPrototype.GetReinforcementMessageColor(reinforcementGroup.reinforcementGroupIndex));
		}
	}

	private void ClientUpdateReinforcements()
	{
		// Iterates backwards because expired entries are removed with RemoveAt.
		for (int i = clientReinforcements.Count - 1; i >= 0; i--)
		{
			if (clientReinforcements[i].Update())
			{
				// A dynamic countdown has two phases. When its timer first expires, it turns
				// static, restarts for messageDuration and shows the arrival text, a shout and a
				// minimap warning at the local player's start location. When that second timer
				// expires, the row is deleted.
				if (clientReinforcements[i].dynamic)
				{
					clientReinforcements[i].dynamic = false;
					clientReinforcements[i].SetTimer(MonoBehaviourSingleton<GameLogic>.instance.messageDuration);
					UpdateObjectiveText(clientReinforcements[i].displayReference, "ReinforcementsArrived");

					MetaGameSingleton<InGameUI>.instance.OnShout("cmd_reinf", MissionVoiceMode.Normal);

					string team = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().GetStartLocationName();
					Vector3 loc = MonoBehaviourSingleton<GameLogic>.instance.GetLocation(team).position;
					MonoBehaviourSingleton<MiniMap>.instance.RegisterWarning(MinimapWarningType.Reinforcement, loc, PlayerId.Invalid);
				}
				else
				{
					DeleteObjective(clientReinforcements[i].displayReference);
					clientReinforcements.RemoveAt(i);
				}
			}
            else
            {
                if (clientReinforcements[i].dynamic)
                {
                    // The timer text is rewritten every tick only while it is dynamic; static
                    // messages keep their text until deleted.
                    UpdateObjectiveText(clientReinforcements[i].displayReference, "ReinforcementTimer", clientReinforcements[i].remainingSeconds);
                }
            }
		}
	}

	/// <summary>
	/// When state is false, the first countdown matching both team and group is removed together
	/// with its row; the break keeps the forward loop valid after RemoveAt. When state is true, a
	/// new dynamic countdown of timeUntilCaptureZeppelin is started, with the message key chosen by
	/// whether the team is the local one.
	/// </summary>
	internal void CaptureZeppelinGroupEvent(UnitGroup reinforcementGroup, TeamId team, bool state)
	{
		if (!state)
		{

			for (int i = 0, ende = clientZeppelinCountdowns.Count; i < ende; i++)
			{
				if (clientZeppelinCountdowns[i].reinforcedTeam == team && clientZeppelinCountdowns[i].reinforcementGroup == reinforcementGroup)
				{
					MonoBehaviourSingleton<ObjectiveUI>.instance.DeleteObjective(clientZeppelinCountdowns[i].displayReference);
					clientZeppelinCountdowns.RemoveAt(i);

					break;
				}
			}
			return;
		}

		Objective newObjective = new Objective();

		float zeppelinCountdown = Multiplayer.instance.timeUntilCaptureZeppelin;
		bool timerDynamic = true;

		TeamId localTeam = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().team;
		if (team == localTeam)
		{
			CreateMultiplayerEvent(newObjective, "ZeppelinCapturedTimed", zeppelinCountdown);
		}
		else
		{
			CreateMultiplayerEvent(newObjective, "EnemyZeppelinCaptureTimed", zeppelinCountdown);
		}

		ClientReinforcementCountdown countdown = new ClientReinforcementCountdown(reinforcementGroup, zeppelinCountdown, team);
		countdown.displayReference = newObjective;
		countdown.dynamic = timerDynamic;

		clientZeppelinCountdowns.Add(countdown);

		if (MonoBehaviourSingleton<GameLogic>.instance.multiplayerPrototype)
		{
			UpdateObjectiveTextColor(countdown.displayReference, MonoBehaviourSingleton<GameLogic>.instance.multiplayerPrototype.GetReinforcementMessageColor(reinforcementGroup.reinforcementGroupIndex));
		}
	}

	/// <summary>
	/// Zeppelin countdowns have a single phase: the row is deleted as soon as the timer runs out.
	/// Until then, the remaining time is re-rendered each tick with the local or enemy key.
	/// </summary>
	private void ClientUpdateCaptureZeppelinGroup()
	{
		TeamId localTeam = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().team;

		for (int i = clientZeppelinCountdowns.Count - 1; i >= 0; i--)
		{
			if (clientZeppelinCountdowns[i].Update())
			{
				DeleteObjective(clientZeppelinCountdowns[i].displayReference);
				clientZeppelinCountdowns.RemoveAt(i);
			}
			else
			{
				if (clientZeppelinCountdowns[i].dynamic)
				{
					if (localTeam == clientZeppelinCountdowns[i].reinforcedTeam)
					{
						UpdateObjectiveText(clientZeppelinCountdowns[i].displayReference, "ZeppelinCapturedTimed", clientZeppelinCountdowns[i].remainingSeconds);
					}
					else
					{
						UpdateObjectiveText(clientZeppelinCountdowns[i].displayReference, "EnemyZeppelinCaptureTimed", clientZeppelinCountdowns[i].remainingSeconds);
					}
				}
			}
		}
	}

	/// <summary>
	/// Holds one row's UI parts and the markers placed in the world for its objective.
	/// </summary>
	internal class ClientObjective
	{
		internal Objective objective = null;
		internal GameObject gameObject;
		internal Image image;
		internal RectTransform rect;
		internal RectTransform textRect;
		internal Text text;
		internal List<ClientMarker> markerList = new List<ClientMarker>();

		internal ClientObjective(Objective objective)
		{
			this.objective = objective;
			gameObject = new GameObject();
		}
		internal void ClientUpdate()
		{
			foreach (ClientMarker marker in markerList)
			{
				marker.ClientUpdate();
			}
		}
		private void Dispose()
		{
			DestroyMarkers();
		}
		/// <summary>
		/// Runs backwards because each removal ends in ClientMarker.Destroy, which takes the marker
		/// out of markerList.
		/// </summary>
		internal void RemoveMarkers()
		{
			for (int i = markerList.Count - 1; i >= 0; i--)
			{
				OnRemoveMarker(markerList[i].marker);
			}
		}
		/// <summary>
		/// Runs backwards for the same reason: each Destroy removes that marker from markerList.
		/// </summary>
		internal void DestroyMarkers()
		{
			for (int i = markerList.Count - 1; i >= 0; i--)
			{
				markerList[i].Destroy();
			}
		}
		/// <summary>
		/// Creates a world object at pos and, unless the NoTerrain flag is set, a terrain decal. It
		/// also creates a screen-edge indicator under objectiveIndicatorParent and, unless
		/// NoMinimap is set, a minimap entry.
		/// </summary>
		internal void OnAddMarkerEvent(Marker marker, Vector3 pos, MarkerType type, MarkerSize size, MarkerMode mode)
		{
			GameObject markerObject = new GameObject("ObjectiveMarker" + type.ToString() + size.ToString());
			markerObject.transform.position = pos;

			// Create visual marker on terrain.
			Decal2 decal = null;
			if (!mode.HasFlag(MarkerMode.NoTerrain))
			{
				decal = MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(MetaGameSingleton<InGameUI>.instance.GetObjectiveMarkerMaterial(type, size), 2.5f, false, 120.0f, false, true, true);
				decal.position = pos;
			}

			GameObject indicatorObj = UnityEngine.Object.Instantiate(MonoBehaviourSingleton<ObjectiveUI>.instance.objectiveIndicatorPrefab) as GameObject;
			indicatorObj.transform.SetParent(MonoBehaviourSingleton<ObjectiveUI>.instance.objectiveIndicatorParent);
			indicatorObj.transform.localScale = Vector3.one;

			ClientMarker clientMarker = new ClientMarker(this, marker, markerObject, indicatorObj, decal, pos);
			markerList.Add(clientMarker);

			if (!mode.HasFlag(MarkerMode.NoMinimap))
			{
				MonoBehaviourSingleton<MiniMap>.instance.RegisterObjectiveMarker(markerObject, type);
			}
		}

		/// <summary>
		/// The break is required because Destroy removes cMarker from the list being enumerated.
		/// </summary>
		internal void OnRemoveMarker(Marker marker)
		{
			foreach (ClientMarker cMarker in markerList)
			{
				if (cMarker.marker == marker)
				{
					cMarker.Destroy();

					break;
				}
			}
		}
	}

	internal class ClientMarker
	{
		private const float rotationSpeed = 5f;
		private const float pulseFreq = 0.5f;
		private const float pulseAplhaAmplitude = 0.3f;
		private const float pulseScaleAmplitude = 0.05f;

		internal ClientObjective objective = null;
		internal Marker marker;
		internal GameObject gameObject;
		internal Vec2 position;
		internal Decal2 decal;

		internal GameObject indicator;

		internal ClientMarker(ClientObjective objective, Marker marker, GameObject gameObject, GameObject indicator, Decal2 decal, Vec2 position)
		{
			this.objective = objective;
			this.marker = marker;
			this.gameObject = gameObject;
			this.decal = decal;
			this.indicator = indicator;
			this.position = position;
		}

		/// <summary>
		/// Moves the marker object, the stored position and, if present, the decal together to the
		/// named location.
		/// </summary>
		internal void SetPosition(string locationName)
		{
			Location location = MonoBehaviourSingleton<GameLogic>.instance.GetLocation(locationName);
			gameObject.transform.position = location.position;
			position = location.position;
			if (decal != null)
			{
				decal.position = position;
			}
		}

		internal void ClientUpdate()
		{
			if (decal != null)
			{
				// The decal is drawn only while the UI canvas is enabled and objective markers are
				// switched on.
				decal.enabled = MetaGameSingleton<InGameUI>.instance.canvas.enabled && GameplaySettings.objectiveMarkersEnabled;

				float time = Time.unscaledTime;

				decal.rotation = Angle.FromDegrees(rotationSpeed * time);

				// pulseFreq 0.5 gives a 2-second cycle. Scale runs from 0.95 to 1.0 and opacity
				// from 0.7 to 1.0, a quarter cycle apart. At time 0, scale is 0.975 and opacity is
				// 1.0. Rotation advances 5 degrees per unscaled second.
				float pulseTime = time * pulseFreq * Mathf.PI * 2.0f;

				float pulseScale = (Mathf.Sin(pulseTime) + 1.0f) * 0.5f;
				float pulseAlpha = (Mathf.Cos(pulseTime) + 1.0f) * 0.5f;

				decal.opacity = (pulseAlpha * pulseAplhaAmplitude) + (1.0f - pulseAplhaAmplitude);
				decal.scale = Vector2.one * ((pulseScale * pulseScaleAmplitude) + 1.0f - pulseScaleAmplitude);
			}

			Vector3 viewportSpace = CameraControl.main.WorldToViewportPoint(position);
			// Counts as visible when in front of the camera, with x between 0 and 1 and y between
			// -0.3 and 1, so a marker up to 30% of the screen height below the bottom edge still
			// hides the indicator.
			bool insideViewport = viewportSpace.z > 0.0f && viewportSpace.x > 0.0f && viewportSpace.x < 1.0f && viewportSpace.y > -0.3f && viewportSpace.y < 1.0f;
			if (insideViewport)
			{
				if (indicator.activeSelf)
				{
					indicator.SetActive(false);
				}
			}
			else
			{
				if (!indicator.activeSelf)
				{
					indicator.SetActive(true);
				}
				Vec2 directionToPoint = (position - MonoBehaviourSingleton<CameraControl>.instance.position).normalized;
				Angle angle = Angle.FromDir(new Vec2(directionToPoint.x, -directionToPoint.z));
				// Rotates the indicator arrow from the flat direction between camera and marker,
				// offset by 180 degrees plus the camera yaw.
				float angleDifference = angle.degrees + 180.0f + MonoBehaviourSingleton<CameraControl>.instance.yaw;
				indicator.transform.eulerAngles = new Vector3(0.0f, 0.0f, angleDifference);

				// If the forward direction is more than 90 degrees away from the marker direction we can use the screen position of the marker itself.
				//  Otherwise we create the screen position out of a point lying in the viewing direction of the marker.
				Vector3 screenPos = new Vector3();
				// For a marker behind the camera, origPos is moved level with the camera on the
				// axis the level orientation selects, and extraPos twice as far. For example, with
				// the camera at z 100 and the marker at z 40, they become 100 and 160. The screen
				// point is then pushed away from extraPos's projection by the same distance.
				if (Vector3.Dot(MonoBehaviourSingleton<CameraControl>.instance.forward, directionToPoint) < 0.0f)
				{
					Vec2 origPos = position;
					Vec2 extraPos = position;
					switch (MonoBehaviourSingletonEditMode<LevelLimits>.Instance.levelOrientation)
					{
						case LevelLimits.LevelOrientation.Original:
						case LevelLimits.LevelOrientation.Rotated180:
							origPos.z += MonoBehaviourSingleton<CameraControl>.instance.position.z - position.z;
							extraPos.z += (MonoBehaviourSingleton<CameraControl>.instance.position.z - position.z) * 2;
							break;
						case LevelLimits.LevelOrientation.Rotated90:
						case LevelLimits.LevelOrientation.RotatedMinus90:
							origPos.x += MonoBehaviourSingleton<CameraControl>.instance.position.x - position.x;
							extraPos.x += (MonoBehaviourSingleton<CameraControl>.instance.position.x - position.x) * 2;
							break;
					}
					screenPos = CameraControl.main.WorldToScreenPoint(origPos);
					Vector3 extraScreenPos = CameraControl.main.WorldToScreenPoint(extraPos);
					screenPos.y += screenPos.y - extraScreenPos.y;
					screenPos.x += screenPos.x - extraScreenPos.x;
				}
				else
				{
					screenPos = CameraControl.main.WorldToScreenPoint(position);
				}
				// Zero depth keeps the indicator on the canvas plane.
				screenPos.z = 0.0f;

				indicator.transform.position = screenPos;

				Vector3 indicatorPos = indicator.transform.localPosition;

				float yMax = 540f;
				// Clamps in a 1080-high reference space. For example, a 1920x1080 screen gives
				// xMax 960, and a position past the right edge becomes 935.
				float xMax = (1080f / Screen.height * Screen.width) / 2f;

				if (indicatorPos.y > yMax)
				{
					indicatorPos.y = yMax - 25f;
				}
				else if (indicatorPos.y < -yMax + 25f)
				{
					indicatorPos.y = -yMax + 25f;
				}

				if (indicatorPos.x > xMax)
				{
					indicatorPos.x = xMax - 25f;
				}
				else if (indicatorPos.x < -xMax)
				{
					indicatorPos.x = -xMax + 25f;
				}

				indicator.transform.localPosition = indicatorPos;
			}
		}

		/// <summary>
		/// Removes the marker from its owner's markerList, so any caller looping over that list
		/// must go backwards or stop right after the call.
		/// </summary>
		internal void Destroy()
		{
			if (decal != null)
			{
				MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(decal);
			}

			UnityEngine.Object.Destroy(gameObject);

			objective.markerList.Remove(this);

			UnityEngine.Object.Destroy(indicator);
		}
	}

	/// <summary>
	/// Timer measured in GameLogic frames rather than real time.
	/// </summary>
	internal class ClientReinforcementCountdown
	{
		internal float remainingSeconds;
		internal bool dynamic;

		internal UnitGroup reinforcementGroup;
		internal TeamId reinforcedTeam;
		internal float duration;
		internal int startFrame;
		internal Objective displayReference;

		internal ClientReinforcementCountdown(UnitGroup group, float longevity, TeamId team)
		{
			reinforcementGroup = group;
			reinforcedTeam = team;
			SetTimer(longevity);
		}
		/// <summary>
		/// Restarts the countdown from the current frame with a new length.
		/// </summary>
		internal void SetTimer(float longevity)
		{
			duration = longevity;
			startFrame = MonoBehaviourSingleton<GameLogic>.instance.frameCount;
		}
		internal bool Update()
		{
			// Integer division of the frame difference by 20; for example, 45 frames gives 2, so
			// remainingSeconds drops in whole steps. Update keeps returning true on every call
			// after expiry, and a duration of 0 expires on the first call.
			float elapsed = (MonoBehaviourSingleton<GameLogic>.instance.frameCount - startFrame) / 20;
			remainingSeconds = duration - elapsed;
			return (remainingSeconds <= 0);
		}
	}
}
