/*
 * Keeps the selected child of a scroll view's "Grid" content inside the visible area by scrolling
 * smoothly. Update waits for the CommonUI singleton, then runs setup once, which subscribes to
 * selection changes. A selection of a direct Grid child starts a coroutine. One frame later it
 * measures how far the child lies outside the viewport and shifts the target position.
 * UpdateScroll moves the content toward that target, and disabling snaps back to the start.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class ScrollRectHelper : MonoBehaviour
{
	private ScrollRect scrollRect;

	private RectTransform scrollContent;

	private Vector2 targetScrollPosition;

	private Vector2 startScrollPosition;

	private bool initialized;

	private float scrollSpeed = 1000f;

	private bool targetScrollPositionReached = true;

	private void ClientStart()
	{
		scrollRect = GetComponent<ScrollRect>();
		scrollContent = transform.Find("Grid").gameObject.transform as RectTransform;
		// The start keeps the content's x offset and uses y = 0, the top.
		startScrollPosition = new Vector2(scrollContent.anchoredPosition.x, 0);
		ResetScroll();
		// Removing before adding prevents a double subscription.
		MetaGameSingleton<CommonUI>.instance.selectedObjectChanged -= OnSelectedGameObjectChanged;
		MetaGameSingleton<CommonUI>.instance.selectedObjectChanged += OnSelectedGameObjectChanged;
	}

	void OnDisable()
	{
		// Before setup scrollContent is null, so ResetScroll would throw.
		if (initialized)
		{
			ResetScroll();
		}
	}

	private void OnSelectedGameObjectChanged(GameObject obj)
	{
		if (obj && obj.transform.parent == scrollContent)
		{
			var selectedRT = obj.transform as RectTransform;
			StartCoroutine(StartScrollNextFrame(selectedRT));
		}
	}

	private IEnumerator StartScrollNextFrame(RectTransform selectedRT)
	{
		// Layout is read only after one frame, and by then the selected object may have been
		// destroyed.
		yield return 0;

		if (selectedRT == null)
		{
			yield break;
		}

		var scrollRectRT = scrollRect.transform as RectTransform;
		var scrollContentRT = scrollRect.content;

		// In content-relative coordinates the viewport spans y from -height to 0.
		var minVisibleY = -1 * scrollRectRT.rect.height; // a little hack, rect values are relative to "origin", so a bit easier to work with if we "normalize" them to be just rect height
		var maxVisibleY = 0f;

		var scrollContentY = scrollContentRT.anchoredPosition.y;
		// Example: viewport 400, content y 100, item at -550 with rect -50..50 gives a range of
		// -500..-400. That is below -400 by 100, so the target y rises by 100.
		var minSelectedY = scrollContentY + selectedRT.anchoredPosition.y + selectedRT.rect.yMin;
		var maxSelectedY = scrollContentY + selectedRT.anchoredPosition.y + selectedRT.rect.yMax;

		var signedDistance = 0f;

		if (maxSelectedY > maxVisibleY)
		{
			signedDistance = maxSelectedY - maxVisibleY;
		}

		// Checked second, so for an item taller than the viewport the bottom edge wins.
		if (minSelectedY < minVisibleY)
		{
			signedDistance = minSelectedY - minVisibleY;
		}

		if (signedDistance != 0)
		{
			// Offsets the current target, so quick successive selections add up during a scroll.
			targetScrollPosition = targetScrollPosition - (Vector2.up * signedDistance);
			targetScrollPositionReached = false;
		}
	}

	internal void ResetScroll()
	{
		targetScrollPosition = startScrollPosition;
		scrollContent.anchoredPosition = startScrollPosition;
		targetScrollPositionReached = true;
	}

	private void UpdateScroll()
	{
		if (targetScrollPositionReached)
		{
			// keep updating target position while the actual position lags behind but can catch up using scrolling speed
			targetScrollPosition = scrollContent.anchoredPosition;
		}
		else
		{
			// Unscaled time keeps the scroll moving while Time.timeScale is 0.
			scrollContent.anchoredPosition = Vector2.MoveTowards(scrollContent.anchoredPosition, targetScrollPosition, scrollSpeed * Time.unscaledDeltaTime);

			// MoveTowards lands exactly on the target, so this holds on the arrival frame.
			if ((scrollContent.anchoredPosition - targetScrollPosition).sqrMagnitude < Mathf.Epsilon)
			{
				targetScrollPositionReached = true;
			}
		}
	}

	void Update()
	{
		if(!initialized)
		{
			if (!MetaGameSingleton<CommonUI>.instance)
			{
				return;
			}

			ClientStart();
			initialized = true;
		}

		UpdateScroll();
	}
}
