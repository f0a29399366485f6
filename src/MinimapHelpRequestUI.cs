/*
 * Drives the two minimap buttons with which a player in a multiplayer game asks the AI teammate
 * for minor or major help. Initialize resets both buttons, fetches the player's skirmish AI from
 * GameLogic and picks Shown or Hidden from controller mode. Every frame, Update keeps
 * pendingRequestType in step with GameInput's drag mode and refreshes both buttons from the AI's
 * current requests through SetButtonState, which turns request state and cooldown into a button
 * look. A press either cancels the local player's active request or starts a target drag, and
 * ShowTooltip and HideTooltip share one tooltip panel.
 */
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using static KeyboardLayoutSchemes;

public class MinimapHelpRequestUI : MonoBehaviourSingleton<MinimapHelpRequestUI>
{
	/// <summary>
	/// Serialized per button: the toggle widget plus the disabled sprites used when another player
	/// owns the active request (multi) or the local player may cancel it.
	/// </summary>
	[Serializable]
	public class HelpRequestButton
	{
		public Kite.UI.CooldownToggleButton button;
		public Sprite multiDisabledSprite;
		public Sprite cancelableDisabledSprite;
	}

	public enum State
	{
		Disabled, // not setup, e.g. no AI
		Hidden, // not visible, e.g. controller mode
		Shown // visible
	}

	/// <summary>
	/// Reset stores None, so the next SetButtonState call always differs from the stored value and
	/// applies its state.
	/// </summary>
	public enum ButtonState
	{
		None,
		Available,
		Toggled,
		Disabled,
		DisabledInMulti,
		PendingRequest
	}

	public HelpRequestButton minorRequestButton;
	public HelpRequestButton majorRequestButton;
	public Text tooltip;
	public HorizontalLayoutGroup buttonLayout;

	private State currentState;
	/// <summary>
	/// Last state applied to each button. SetButtonState skips work when the computed state matches
	/// this entry, so Reset must add both keys before any lookup.
	/// </summary>
	private Dictionary<HelpRequestButton, ButtonState> buttonStates = new Dictionary<HelpRequestButton, ButtonState>();

	/// <summary>
	/// Type of team request whose target the player is choosing, or None. Update clears it once
	/// GameInput leaves the matching drag mode.
	/// </summary>
	public TeamRequestType pendingRequestType;
	private SkirmishAI skirmishAI;
	private bool isInitialized = false;

	/// <summary>
	/// Fetched lazily on first use. Initialize and Reset null the field, so the next access fetches
	/// it again.
	/// </summary>
	public SkirmishAI SkirmishAI
	{
		get
		{
			if (skirmishAI == null)
				skirmishAI = MonoBehaviourSingleton<GameLogic>.instance.PlayerSkirmishAI;
			return skirmishAI;
		}
	}

	// Show/Hide
	public State CurrentState
	{
		// Reports Disabled whenever IsAvailable is false, whatever was last stored.
		get
		{
			if (!IsAvailable)
				return State.Disabled;
			return currentState;
		}

		// Writes only on change. The buttons are active only in Shown while the UI is available,
		// so Hidden and Disabled both deactivate them.
		set
		{
			if (value == CurrentState)
				return;

			currentState = value;
			bool active = value == State.Shown && IsAvailable;
			minorRequestButton.button.gameObject.SetActive(active);
			majorRequestButton.button.gameObject.SetActive(active);
		}
	}

	public bool HasPendingRequestClick
	{
		get
		{
			return pendingRequestType != TeamRequestType.None;
		}
	}

	public bool IsAvailable
	{
		get
		{
			// Reads the cached field rather than the SkirmishAI property, so checking availability
			// never triggers a fetch.
			return skirmishAI != null &&
				isInitialized &&
				Multiplayer.instance.IsMultiplayerGame &&
				MonoBehaviourSingleton<GameLogic>.instance != null;
		}
	}

	void Update()
	{
		if (!IsAvailable)
			return;

		// The drag can end outside this class, so the pending type is derived again from
		// GameInput's drag mode. When it drops to None, the buttons are refreshed.
		if (HasPendingRequestClick)
		{
			if (MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.MajorTeamRequest)
				pendingRequestType = TeamRequestType.Major;
			else if (MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.MinorTeamRequest)
				pendingRequestType = TeamRequestType.Minor;
			else
				pendingRequestType = TeamRequestType.None;

			if (!HasPendingRequestClick)
				InitButtons();
		}

		// Refreshing every frame picks up cooldown progress and request state changes from the AI.
		InitButtons();
	}

	public void UpdateControllerMode(bool isControllerMode)
	{
		// Controller mode hides the buttons. On an actual change, any team-request drag in
		// progress is cleared through ClearCommand(false).
		State newState = isControllerMode ? State.Hidden : State.Shown;
		if (newState != CurrentState)
		{
			CurrentState = newState;
			if(MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.MajorTeamRequest ||
				MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.MinorTeamRequest)
			{
				MonoBehaviourSingleton<GameInput>.instance.ClearCommand(false);
			}
		}
	}

	/// <summary>
	/// isInitialized is set only here, and only when the game is multiplayer and a skirmish AI
	/// exists, so IsAvailable stays false until this succeeds. Otherwise the whole object is
	/// deactivated.
	/// </summary>
	public void Initialize()
	{
		Reset();
		skirmishAI = null;

		bool show = true;

        bool shouldAppear = Multiplayer.instance.IsMultiplayerGame &&
			SkirmishAI != null && 
			show;

		gameObject.SetActive(shouldAppear);

		if (!shouldAppear)
		{
			CurrentState = State.Disabled;
			return;
		}

		buttonLayout.enabled = true;

		isInitialized = true;

		InitButtons();

		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
			CurrentState = State.Hidden;
		else
			CurrentState = State.Shown;
	}

	/// <summary>
	/// Returns both buttons to a baseline: entries set to None, the disabled sprite set to the
	/// cancelable one, the cooldown cleared by passing a null request, and the state set to Hidden.
	/// </summary>
	public void Reset()
	{
		skirmishAI = null;

		buttonStates.Clear();
		buttonStates.Add(minorRequestButton, ButtonState.None);
		buttonStates.Add(majorRequestButton, ButtonState.None);

		minorRequestButton.button.transition.disabledSprite = minorRequestButton.cancelableDisabledSprite;
		majorRequestButton.button.transition.disabledSprite = majorRequestButton.cancelableDisabledSprite;

		SetButtonState(minorRequestButton, null);
		SetButtonState(majorRequestButton, null);

		CurrentState = State.Hidden;
	}

	private void InitButtons()
	{
		if (SkirmishAI == null)
			return;

		SetButtonState(minorRequestButton, SkirmishAI.CurrentMinorTeamRequest);
		SetButtonState(majorRequestButton, SkirmishAI.CurrentMajorTeamRequest);
	}

	/// <summary>
	/// Derives one state and applies it only if it differs from the stored one. The first rule that
	/// matches wins: countdown not ended gives Disabled, this button's pending target pick gives
	/// Available, cooling down gives Disabled, an active request (neither Finished nor None) gives
	/// Toggled, and anything else gives Available.
	/// </summary>
	private void SetButtonState(HelpRequestButton requestButton, SkirmishTeamRequest request)
	{
		Kite.UI.CooldownToggleButton button = requestButton.button;
		ButtonState buttonState = ButtonState.None;

		float cooldown = 0f;
		if (request != null)
		{
			// The widget gets 1 minus CooldownNormalized. For example, 0.25 gives 0.75, which
			// disables the button; 1 gives 0, which counts as ready; 0 or a null request gives -1.
			cooldown = request.CooldownNormalized > 0 ? 1 - request.CooldownNormalized : -1;
			button.SetCooldown(cooldown);
		}
		else
		{
			button.SetCooldown(-1);
		}

		if (!MonoBehaviourSingleton<GameLogic>.instance.countDownProecessEnded)
		{
			buttonState = ButtonState.Disabled;
		}
		else if (HasPendingRequestClick && request != null && pendingRequestType == request.type)
		{
			buttonState = ButtonState.Available;
		}
		else if (cooldown > 0)
		{
			buttonState = ButtonState.Disabled;
		}
		else if (request != null && request.CurrentState != SkirmishTeamRequest.State.Finished &&
			request.CurrentState != SkirmishTeamRequest.State.None)
		{
			buttonState = ButtonState.Toggled;
		}
		else
		{
			buttonState = ButtonState.Available;
		}

		// An unchanged state returns here, so the per-frame refresh does not keep hiding the
		// tooltip.
		if (buttonState == buttonStates[requestButton])
			return;

		// The tooltip text depends on the state, so the tooltip is hidden whenever the state
		// changes.
		HideTooltip(button.gameObject);

		buttonStates[requestButton] = buttonState;
		switch (buttonState)
		{
			case ButtonState.Available:
			{
				button.Interactable = true;
				button.IsToggled = false;
			}
			break;

			// Only the requester can click an active request to cancel it. For everyone else the
			// button is non-interactive and shows the multi disabled sprite.
			case ButtonState.Toggled:
			{
				bool ownerIsPlayer = request != null && request.requester.ident == MonoBehaviourSingleton<GameLogic>.instance.localPlayer;
				button.Interactable = ownerIsPlayer;
				button.transition.disabledSprite = ownerIsPlayer ? requestButton.cancelableDisabledSprite : requestButton.multiDisabledSprite;
				button.IsToggled = true;
			}
			break;

			case ButtonState.Disabled:
			{
				button.Interactable = false;
				button.IsToggled = false;
			}
			break;
		}
	}

	/// <summary>
	/// If a request of this type already exists, the local player's own request is cancelled with a
	/// CancelTeamRequest command, and anyone else's is left alone. Only when no request exists does
	/// the player enter the matching drag mode to pick a target.
	/// </summary>
	private void SetPendingHelpRequest(TeamRequestType requestType)
	{
		// Already requested -> cancel this
		SkirmishTeamRequest request = null;
		if (SkirmishAI != null)
		{
			request = requestType == TeamRequestType.Minor ?
							SkirmishAI.CurrentMinorTeamRequest : SkirmishAI.CurrentMajorTeamRequest;
		}

		if (request != null)
		{
			if (request.requester.ident == MonoBehaviourSingleton<GameLogic>.instance.localPlayer)
			{
				CommandQueue.Command cancelCommand = new CommandQueue.Command
				{
					commandType = UnitCommandType.CancelTeamRequest,
					teamRequestType = requestType
				};
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(cancelCommand);
			}
			return;
		}

		// Set before InitButtons, so this button computes as Available while the target is being
		// chosen.
		pendingRequestType = requestType;

		if (requestType == TeamRequestType.Minor)
			MonoBehaviourSingleton<GameInput>.instance.dragMode = GameInput.DragMode.MinorTeamRequest;
		else
			MonoBehaviourSingleton<GameInput>.instance.dragMode = GameInput.DragMode.MajorTeamRequest;

		InitButtons();
	}

	public void ShowTooltip(GameObject requestButton)
	{
		// Any object other than the major button is treated as the minor one.
		TeamRequestType requestType = requestButton == majorRequestButton.button.gameObject ? 
			TeamRequestType.Major : TeamRequestType.Minor;

		// Get Details
		SkirmishTeamRequest request = null;
		if (SkirmishAI != null)
		{
			request = requestType == TeamRequestType.Minor ?
				SkirmishAI.CurrentMinorTeamRequest : SkirmishAI.CurrentMajorTeamRequest;
		}

		// Cancel text is used while the request is pending or executing. Otherwise the
		// availability text depends on there being no request or CooldownNormalized being exactly
		// 1.
		bool hasPendingRequest = request != null &&
			(request.CurrentState == SkirmishTeamRequest.State.PendingNextCommandExecution ||
			request.CurrentState == SkirmishTeamRequest.State.ExecutingCommand);
		bool hasFinishedCooldown = request == null || request.CooldownNormalized == 1;

		// Figure out right message
		string tooltipString = string.Empty;
		switch (requestType)
		{
			case TeamRequestType.Minor:
			{
				if (hasPendingRequest)
					tooltipString = "MinorHelpRequestCancelButton_Tooltip";
				else
					tooltipString = hasFinishedCooldown ? "MinorRequestButtonTooltip" : "MinorHelpRequestUnavailableButton_Tooltip";
			}
			break;

			case TeamRequestType.Major:
			{
				if (hasPendingRequest)
					tooltipString = "MajorHelpRequestCancelButton_Tooltip";
				else
					tooltipString = hasFinishedCooldown ? "MajorRequestButtonTooltip" : "MajorHelpRequestUnavailableButton_Tooltip";
			}
			break;
		}

		var keyboardCommand = requestType == TeamRequestType.Minor ? 
			KeyboardCommand.AbilityMinorHelpRequest : KeyboardCommand.AbilityMajorHelpRequest;

		// Appends the bound key in parentheses, then shows the text's parent panel.
		tooltip.text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(tooltipString) + " (" + GetLocalizationForKeyCommand(keyboardCommand) + ")";
		tooltip.transform.parent.gameObject.SetActive(true);
	}

	/// <summary>
	/// Hides the single shared panel, whichever button is passed.
	/// </summary>
	public void HideTooltip(GameObject requestButton)
	{
		tooltip.transform.parent.gameObject.SetActive(false);
	}

	public void OnMinorAIHelpRequestButtonPressed()
	{
		SetPendingHelpRequest(TeamRequestType.Minor);
	}

	public void OnMajorAIHelpRequestButtonPressed()
	{
		SetPendingHelpRequest(TeamRequestType.Major);
	}
}
