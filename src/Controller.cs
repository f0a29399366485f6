using Kite;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Game pad state for the menus and the game: whether the pad drives the UI, the left stick as a
/// ground direction (x right, z forward), and the pad's button releases.
/// </summary>
public class Controller : MonoBehaviourSingleton<Controller>
{
	/// <summary>
	/// Stick deflection below this counts as the stick resting in the middle.
	/// </summary>
	public float stickDeadZone = 0.2f;
	/// <summary>
	/// Degrees the stick has to turn before a turn counts as significant.
	/// </summary>
	public float significantTurnDegrees = 15f;

	internal bool isControllerMode;
	internal Vector3 lStickDir;
	internal Angle lastLStickAngle;
	internal bool madeSignificantTurn;

	Angle turnStartAngle;

	internal void SetControllerState(bool state)
	{
		isControllerMode = state;
		Cursor.visible = !state;
	}

	internal bool IsLeftStickInIdlelPosition()
	{
		return lStickDir.magnitude < stickDeadZone;
	}

	internal bool IsJoystick1Button0Up()
	{
		return Input.GetKeyUp(KeyCode.Joystick1Button0);
	}

	internal bool IsJoystick1Button1Up()
	{
		return Input.GetKeyUp(KeyCode.Joystick1Button1);
	}

	/// <summary>
	/// In controller mode the first active, interactable control under root gets the focus, so the
	/// pad can navigate from there.
	/// </summary>
	internal void InitButtons(GameObject root)
	{
		if (!isControllerMode || root == null || EventSystem.current == null)
			return;
		foreach (Selectable selectable in root.GetComponentsInChildren<Selectable>())
		{
			if (selectable.gameObject.activeInHierarchy && selectable.interactable)
			{
				EventSystem.current.SetSelectedGameObject(selectable.gameObject);
				return;
			}
		}
	}

	internal void ClientUpdate()
	{
		lStickDir = new Vector3(Input.GetAxis("Horizontal"), 0f, Input.GetAxis("Vertical"));
		if (IsLeftStickInIdlelPosition())
		{
			turnStartAngle = lastLStickAngle;
			return;
		}
		lastLStickAngle = Angle.FromDegrees(Mathf.Atan2(lStickDir.x, lStickDir.z) * Mathf.Rad2Deg);
		if (Mathf.Abs(Mathf.DeltaAngle(turnStartAngle.degrees, lastLStickAngle.degrees)) > significantTurnDegrees)
			madeSignificantTurn = true;
	}
}
