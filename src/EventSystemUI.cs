/*
 * Shows badge and objective popups one at a time in a banner, with a sound and a localized
 * caption. Each Show call goes through QueueAnim: it plays at once when the banner is free, and
 * otherwise waits in a FIFO queue. Update runs a 4-second timer on unscaled time, so popups keep
 * counting down while game time is paused or slowed. When the timer ends it frees the banner and
 * dequeues the next event.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

public class EventSystemUI : MonoBehaviourSingleton<EventSystemUI>
{
	internal enum ObjectiveEventType
	{
		ObjectiveAdded = 0,
		ObjectiveCompleted,
		ObjectiveFailed,
		ObjectiveReinforcements
	}

	/// <summary>
	/// Stores what PlayAnim needs to replay a queued popup.
	/// </summary>
	internal class StoredEvent
	{
		internal Sprite sprite;
		internal string text;
		internal Color color;
		internal Unit unit;

		internal StoredEvent(Sprite sprite, string text, Color color, Unit unit = null)
		{
			this.sprite = sprite;
			this.text = text;
			this.color = color;
			this.unit = unit;
		}
	}

	public Image image;
	public Text text;
	public Animator anim;
	public AudioClip clip;

	public GameObject unitBadgePrefab;

	public Sprite objectiveAdded;
	public Sprite objectiveCompleted;
	public Sprite objectiveFailed;
	public Sprite objectiveReinforcements;

	bool isActive;
	float timer;

	Queue<StoredEvent> storedEvents = new Queue<StoredEvent>();

	internal void Show(BadgeType type, Unit unit)
	{
		// Badge sprites come from ResultsMenuUI's badge list indexed by the BadgeType value. The
		// enum name doubles as the localization key.
		var badgeImage = MonoBehaviourSingleton<ResultsMenuUI>.instance.badges[(int) type].transform.Find("Selected").GetComponent<Image>();
		QueueAnim(badgeImage.sprite, type.ToString(), Color.white, unit);
	}

	internal void Show(EventSystemUI.ObjectiveEventType type)
	{
		Sprite sprite = null;
		var message = string.Empty;
		// A type with no matching case leaves a null sprite, an empty key and the default color.
		Color color = new Color();

		switch (type)
		{
			case ObjectiveEventType.ObjectiveAdded:
				sprite = objectiveAdded;
				message = "ObjectiveAdded";
				color = Color.white;
				break;
			case ObjectiveEventType.ObjectiveCompleted:
				sprite = objectiveCompleted;
				message = "ObjectiveCompleted";
				color = Color.green;
				break;
			case ObjectiveEventType.ObjectiveFailed:
				sprite = objectiveFailed;
				message = "ObjectiveFailed";
				color = Color.red;
				break;
			case ObjectiveEventType.ObjectiveReinforcements:
				sprite = objectiveReinforcements;
				message = "ReinforcementsArrived";
				color = Color.red;
				break;
		}

		QueueAnim(sprite, message, color);
	}

	/// <summary>
	/// The object is deactivated when the wait ends, so it disappears at once although Destroy
	/// finishes later.
	/// </summary>
	IEnumerator WaitThenDestroy(GameObject objectToDestroy, float waitTime)
	{
		yield return new WaitForSeconds(waitTime);
		objectToDestroy.SetActive(false);
		Destroy(objectToDestroy);
	}

	void QueueAnim(Sprite sprite, string text, Color color, Unit unit = null)
	{
		// While popups are disabled in settings, events are dropped rather than queued.
		if (!GameplaySettings.badgePopupsEnabled) return;

		if (isActive)
		{
			var storedEvent = new StoredEvent(sprite, text, color);
			storedEvents.Enqueue(storedEvent);
		}
		else
		{
			PlayAnim(sprite, text, color, unit);
		}
	}

	void PlayAnim(Sprite sprite, string text, Color color, Unit unit = null)
	{
		MetaGameSingleton<InGameUI>.instance.audioSource.PlayOneShot(clip, 1f);

		isActive = true;
		image.sprite = sprite;
		this.text.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(text);
		anim.Play("bar_panel");

		// The banner stays busy for 4 seconds, and only then can Update start the next event.
		timer = 4f;
	}

	void Update()
	{
		if (timer > 0)
		{
			timer -= Time.unscaledDeltaTime;
			if (timer <= 0)
			{
				isActive = false;
				timer = 0f;
			}
		}

		// This runs in the same frame the timer expires, so queued popups follow each other with
		// no gap.
		if (!isActive && storedEvents.Count > 0)
		{
			var storedEvent = storedEvents.Dequeue();
			PlayAnim(storedEvent.sprite, storedEvent.text, storedEvent.color, storedEvent.unit);
		}
	}
}
