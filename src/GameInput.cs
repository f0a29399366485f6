
/*
 * Turns mouse, keyboard and gamepad input into camera movement, unit selection and unit commands
 * for the local player, once per client frame. ClientUpdate is the entry point. After a chain of
 * early exits for loading, focus, menus, chat and UI, it moves the camera, raycasts the cursor
 * onto the terrain and picks the hovered unit. It then runs a small state machine in dragMode and
 * selectedCommand: a button press starts it, later frames refine it, and the release sends
 * commands through CommandQueue. SetCommand arms a command and ClearCommand disarms it; both also
 * drive the range feedback in UnitRangeFeedbackManager.
 */
using Kite;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


using UnityEngine;

/// <summary>
/// Singleton component whose fields persist between ClientUpdate calls, so a drag started in one
/// frame is refined and finished in later frames from the same stored state.
/// </summary>
public class GameInput : MonoBehaviourSingleton<GameInput>
{
	/// <summary>
	/// Phase of the current pointer interaction. None is idle, Select is a box selection and
	/// Command means a command is armed and waits for a click. The Command*Turn values are drags
	/// that also set a facing. The Ping and team request values make the next left click send a map
	/// signal, and IsDragModePing groups those five together.
	/// </summary>
	internal enum DragMode
	{
		None = 0,
		Select,
		Command,
		CommandAttackTurn,
		CommandAttackTurnWithDir,
		CommandMoveTurn,
		CommandTurn,
		CameraMove,
		CommandRallyPoint,
		Ping,
		PingAttack,
		PingDefense,
		MinorTeamRequest,
		MajorTeamRequest
	}

	internal const int scrollDistance = 5;

	internal GameInput.DragMode dragMode;

	/// <summary>
	/// Screen position (mouse or controller cursor) where the current press began; IsActiveDragging
	/// measures its 30 pixel threshold from here.
	/// </summary>
	internal Vector3 dragStartPos;

	/// <summary>
	/// World point under the cursor, refreshed by RayCastMousePositionToTerrain; meaningful only
	/// while rayCastSuccess is true.
	/// </summary>
	internal Vector3 currentTerrainPos;

	/// <summary>
	/// World point where the current drag began. Directional commands take it as the destination
	/// and take currentTerrainPos as the point that sets the facing. A right drag that starts close
	/// to a selected unit replaces it with that unit's position.
	/// </summary>
	internal Vector3 terrainStartPos;

	/// <summary>
	/// Origin remembered by GetHeavyMGDeployDirection, so that a release at the start point reuses
	/// the last usable origin instead of measuring a zero-length direction.
	/// </summary>
	internal Vector3 lastHeavyMGTerrainStartPos;

	/// <summary>
	/// Last point sent as an aim notification. SetCommand sets it to float.MinValue on every axis,
	/// so the first squared distance check against it is huge and the first aim is always sent.
	/// </summary>
	internal Vector3 lastNotificationPos;

	/// <summary>
	/// Last angle sent as an aim notification; a new one is sent only after a turn of more than 5
	/// degrees. SetCommand resets it to 0.
	/// </summary>
	internal float lastNotificationDir = float.MinValue;

	internal bool rayCastSuccess;

	/// <summary>
	/// True when the cursor point lies outside LevelLimits.IsInside or the terrain raycast missed.
	/// An air support command released while it or mapEdgeHitAtStart is set is cancelled.
	/// </summary>
	internal bool mapEdgeHit;

	/// <summary>
	/// Snapshot of mapEdgeHit taken when the drag began, so both ends of an air support drag are
	/// checked at release.
	/// </summary>
	internal bool mapEdgeHitAtStart;

	/// <summary>
	/// True when the cursor point fails LevelLimits.IsInsideInnner; always false for minimap hits.
	/// </summary>
	internal bool mapOuterHit;

	/// <summary>
	/// True when the cursor point lies inside any cave spline of GameLogic; air support commands
	/// are cancelled if it is set at release.
	/// </summary>
	internal bool insideCaveHit;

	/// <summary>
	/// Set by the press that begins a drag, but only after a successful raycast; cleared by
	/// ClearCommand. Most drag-refining branches require it, so a button that was already held
	/// before the press was seen cannot drive them.
	/// </summary>
	internal bool dragStarted;

	/// <summary>
	/// Set when a command click is released with Shift held, which keeps the command armed for more
	/// clicks. The first later frame with Shift released calls ClearCommand.
	/// </summary>
	internal bool commandQueueOn;

	/// <summary>
	/// Armed command; Stop stands for no command armed.
	/// </summary>
	internal UnitCommandType selectedCommand = UnitCommandType.Stop;

	/// <summary>
	/// Unit under the cursor as chosen by SetUnitHighlights, or null; the release and right-click
	/// handlers act on it.
	/// </summary>
	internal Unit targetUnit;

	/// <summary>
	/// Point where the selection ray met targetUnit's hit proxy, as reported by
	/// CheckSelectionRayDistance.
	/// </summary>
	internal Vector3 targetUnitHitPoint;

	/// <summary>
	/// Unit pressed on when a naval fighter or bomber drag begins; ExecuteSelectedCommand aims
	/// relative to it.
	/// </summary>
	internal Unit firstTargetUnit;

	/// <summary>
	/// Press point relative to firstTargetUnit's server position, stored at press time so the ship
	/// may move before release.
	/// </summary>
	internal Vector3 firstTargetUnitHitPoint;

	/// <summary>
	/// Yaw of firstTargetUnit at press time; DeployBomber rotates the stored offset by its negative
	/// to get the offset in the unit's own frame.
	/// </summary>
	internal Kite.Angle firstTargetUnitServerYaw;

	/// <summary>
	/// Left Alt or gamepad button 5 held this frame. It shows the warship target indicators, and in
	/// controller mode it picks all-chat instead of team chat.
	/// </summary>
	internal bool altKeyPressed;

	/// <summary>
	/// Camera pan drag in progress; it and isDraggingRotation cannot both begin, since each start
	/// check requires the other to be false.
	/// </summary>
	internal bool isDraggingPosition;

	internal bool isDraggingRotation;

	/// <summary>
	/// Time of the last left release, on unscaled time. A second click within 0.3 seconds selects
	/// every unit of the same type on screen.
	/// </summary>
	private float lastLeftButtonClickTime;

	/// <summary>
	/// Time of the last right release; a second right release within 0.3 seconds sends its command
	/// with the force flag.
	/// </summary>
	private float lastRightButtonClickTime;

	/// <summary>
	/// Time of the last controller triangle release, used for the same 0.3 second force check as
	/// the right button.
	/// </summary>
	private float lastTriangleButtonClickTime;

	/// <summary>
	/// Whether the pointer was over UI last frame, so range feedback is switched off or on only
	/// when that state changes.
	/// </summary>
	private bool lastUIHit;

	/// <summary>
	/// Layer indices looked up in Start; RayCast and GetTargetUnit build raycast bit masks from
	/// them.
	/// </summary>
	internal int terrainLayer;

	internal int buildingLayer;

	internal int bridgeLayer;

	internal int waterLayer;

	internal int ghostLayer;

	/// <summary>
	/// Set when pausing so that the next ClientUpdate returns at once, keeping the key or click
	/// that paused from also acting on the game.
	/// </summary>
	internal bool skipNextUpdateBecauseOfUIEvent;

	/// <summary>
	/// Set while a controller drag orients a move or turn. Controller camera panning stops while it
	/// is set. ClientUpdate clears it once the drag mode has left the four turn modes and the stick
	/// is idle or no significant turn was made.
	/// </summary>
	internal bool isCameraLocked;

	/// <summary>
	/// Set after a ping is sent. ClientUpdate skips all pointer handling until the left button is
	/// up, so the same click doesn't also select or command.
	/// </summary>
	private bool isLeftButtonLocked;

	/// <summary>
	/// Set when Escape cancels a command while the right button is held. Pointer handling waits for
	/// the button to be released, so the release doesn't issue a move.
	/// </summary>
	private bool isRightButtonLocked;

	/// <summary>
	/// Start of the current ping counting window, used by SendMinimapWarning to allow five pings
	/// per window.
	/// </summary>
	private float minimapPingTime;

	/// <summary>
	/// Time of the last ping attempt that got past the 0.5 second spacing check.
	/// </summary>
	private float lastPingTime;

	/// <summary>
	/// Pings counted in the current window. At 5 the window is pushed 10 seconds into the future,
	/// and later calls only increment it until the window expires.
	/// </summary>
	private int minimapPingCounter;

	/// <summary>
	/// Edge latch for the D-pad: one downward push selects the next subgroup once, and it takes
	/// effect again only after the axis returns to 0.
	/// </summary>
	private bool lockDPad;

	internal float zoomFactor = 1f;

	/// <summary>
	/// Ground point under the cursor when a camera pan started. Each pan frame is computed from
	/// this and the next two fields rather than from accumulated deltas.
	/// </summary>
	private Kite.Vec2 mmbDragStartPosition = Vec2.zero;

	private Kite.Vec2 mmbDragStartCameraPosition = Vec2.zero;

	/// <summary>
	/// Camera transform position at pan start. Pan frames briefly restore it so that ground points
	/// are measured from the same viewpoint.
	/// </summary>
	private Vector3 mmbDragStartCameraTransformPosition = Vector3.zero;

	/// <summary>
	/// Artillery units per player, indexed by PlayerId cast to int. It holds 8 slots and each list
	/// is allocated on first use by ResetArtilleryUnits or OnAddArtilleryUnitEvent.
	/// </summary>
	private List<Unit>[] artilleryUnits = new List<Unit>[8];

	/// <summary>
	/// True once the Alt-held target indicators have been built, so they are created once per Alt
	/// press and removed when Alt is released.
	/// </summary>
	private bool unitRangeFeedbackCreated;

	private static Profiler.Section profileUpdateCameraInput = new Profiler.Section("GameInput.UpdateCameraInput", Profiler.Frame.Client);

	private static Profiler.Section profileSetUnitHighlights = new Profiler.Section("GameInput.SetUnitHighlights", Profiler.Frame.Client);

	private static Profiler.Section profileSetUnitHighLightsForLoop = new Profiler.Section("GameInput.SetUnitHighlights/ForLoop", Profiler.Frame.Client);

	private static Profiler.Section profileGetTargetUnit = new Profiler.Section("GameInput.GetTargetUnit", Profiler.Frame.Client);

	private static Profiler.Section profileCheckSelectionRayDistance = new Profiler.Section("GameInput.CheckSelectionRayDistance", Profiler.Frame.Client);

	private static Profiler.Section profileGetTargetUnitForLoop = new Profiler.Section("GameInput.GetTargetUnit/ForLoop", Profiler.Frame.Client);

	/// <summary>
	/// Set when a left click consumed a team request. Until that button is released, a held left
	/// button over the minimap doesn't move the camera.
	/// </summary>
	private bool wasPendingTeamRequestClick;

	/// <summary>
	/// Command recorded when a press arms external support or a naval aircraft drag. A right
	/// release checks it, and an air support value there makes the release cancel the command.
	/// </summary>
	private UnitCommandType rightButtonCommand;

	public static bool b;

	public static float degree;

	private void Start()
	{
		this.terrainLayer = LayerMask.NameToLayer("Terrain");
		this.buildingLayer = LayerMask.NameToLayer("Buildings");
		this.bridgeLayer = LayerMask.NameToLayer("Bridges");
		this.waterLayer = LayerMask.NameToLayer("Water");
		this.ghostLayer = LayerMask.NameToLayer("Ghosts");
	}

	internal void ClientStart()
	{
		this.isCameraLocked = false;
	}

	/// <summary>
	/// Disarms any command without a fade and empties the artillery lists for player indices 0 to
	/// 7, matching the eight slots of artilleryUnits.
	/// </summary>
	internal void LevelExit()
	{
		this.ClearCommand(false);
		int i = 0;
		int playerCount = 8;
		while (i < playerCount)
		{
			PlayerId id = (PlayerId)i;
			this.ResetArtilleryUnits(id);
			i++;
		}
	}

	/// <summary>
	/// Arms a command and waits for a target click. Queueing and the right-button record are reset,
	/// and the aim throttles are reset so the first aim notification is sent. Range feedback is
	/// rebuilt for the new command.
	/// </summary>
	internal void SetCommand(UnitCommandType command)
	{
		this.selectedCommand = command;
		this.dragMode = GameInput.DragMode.Command;
		this.rightButtonCommand = UnitCommandType.Stop;
		this.commandQueueOn = false;
		this.lastNotificationPos = new Vector3(float.MinValue, float.MinValue, float.MinValue);
		this.lastNotificationDir = 0f;
		this.ClearUnitRangeFeedbacks();
		this.CreateUnitRangeFeedbacks();
		MetaGameSingleton<InGameUI>.instance.ResetDirectionArrows();
	}

	/// <summary>
	/// Returns to idle. With confirm true the range feedback fades out, which the release path uses
	/// after a successful click; otherwise it is removed at once.
	/// </summary>
	internal void ClearCommand(bool confirm = false)
	{
		this.selectedCommand = UnitCommandType.Stop;
		this.dragMode = GameInput.DragMode.None;
		this.dragStarted = false;
		this.commandQueueOn = false;
		this.mapEdgeHitAtStart = false;
		if (confirm)
		{
			this.FadeOutUnitRangeFeedbacks();
		}
		else
		{
			this.ClearUnitRangeFeedbacks();
		}
	}

	/// <summary>
	/// Builds range circles for the armed command. Artillery strikes use the local player's
	/// registered artillery, and naval aircraft commands go to CreateNavalAimFeedback. Everything
	/// else uses the selected units, and a building stands for its crew. Units with a master unit
	/// are skipped. Special ammo and grenade commands stop after the first eligible unit, so only
	/// one circle shows.
	/// </summary>
	private void CreateUnitRangeFeedbacks()
	{
		// The user's feedback setting is checked only for commands other than artillery strikes.
		// Off shows nothing, and OnlySingleUnit shows nothing when more than one unit is selected.
		if (this.selectedCommand != UnitCommandType.CallArtilleryStrike)
		{
			if (GameplaySettings.unitRangeFeedbackMode == GameplaySettings.UnitRangeFeedbackMode.Off)
			{
				return;
			}
			if (GameplaySettings.unitRangeFeedbackMode == GameplaySettings.UnitRangeFeedbackMode.OnlySingleUnit && MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits.Count > 1)
			{
				return;
			}
		}
		IEnumerable<Unit> enumerable = MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits;
		if (this.selectedCommand == UnitCommandType.CallArtilleryStrike)
		{
			// An empty or not yet allocated list for the local player means there is no artillery
			// to show, so no feedback is created.
			List<Unit> list = this.artilleryUnits[(int)MonoBehaviourSingleton<GameLogic>.instance.localPlayer];
			if (list == null || list.Count <= 0)
			{
				return;
			}
			enumerable = list;
		}
		else if (this.selectedCommand == UnitCommandType.DeployFighter || this.selectedCommand == UnitCommandType.DeployBomber || this.selectedCommand == UnitCommandType.DeployTorpedoBomber)
		{
			this.CreateNavalAimFeedback();
			return;
		}
		bool singleFeedbackCreated = false;
		foreach (Unit current in enumerable)
		{
			List<Unit> crewUnits;
			// A selected building is expanded into its crew units; any other unit is wrapped in a
			// one-item list so the same inner loop handles both.
			if (current.IsBuilding())
			{
				crewUnits = current.GetCrewUnits();
			}
			else
			{
				crewUnits = new List<Unit>();
				crewUnits.Add(current);
			}
			using (List<Unit>.Enumerator enumerator2 = crewUnits.GetEnumerator())
			{
				while (enumerator2.MoveNext())
				{
					Unit crewUnit = enumerator2.Current;
					if (!crewUnit.HasMasterUnit())
					{
						switch (this.selectedCommand)
						{
						case UnitCommandType.AttackGround:
							if (crewUnit.HasGroundAttackGunner(true))
							{
								MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(crewUnit, UnitRangeFeedback.Type.GroundAttack);
							}
							break;
						case UnitCommandType.AttackMoveToPoint:
							if (crewUnit.HasAttackingGunner())
							{
								MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(crewUnit, UnitRangeFeedback.Type.Attack);
							}
							break;
						// The ammo cases also require a ground vehicle with a gunner and a
						// positive count of that ammo. For example, a tank with apcrAmmo 0 is
						// passed over and the next selected unit is tried.
						case UnitCommandType.AttackUnitWithAPCR:
							if (crewUnit.IsGroundVehicle() && crewUnit.HasAttackingGunner() && crewUnit.state.resources.apcrAmmo > 0)
							{
								MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(crewUnit, UnitRangeFeedback.Type.ACPR);
								singleFeedbackCreated = true;
							}
							break;
						case UnitCommandType.AttackUnitWithImprovedHE:
							if (crewUnit.IsGroundVehicle() && crewUnit.HasAttackingGunner() && crewUnit.state.resources.improvedHEAmmo > 0)
							{
								MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(crewUnit, UnitRangeFeedback.Type.ImprovedHE);
								singleFeedbackCreated = true;
							}
							break;
						case UnitCommandType.AttackUnitWithFirepower2:
							if (crewUnit.IsGroundVehicle() && crewUnit.HasAttackingGunner() && crewUnit.state.resources.improvedFirePower2Ammo > 0)
							{
								MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(crewUnit, UnitRangeFeedback.Type.ImprovedHE);
								singleFeedbackCreated = true;
							}
							break;
						case UnitCommandType.AttackUnitWithGrenade:
							if (crewUnit.GetUnitType() == UnitType.Infantry && crewUnit.state.resources.grenade > 0)
							{
								MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(crewUnit, UnitRangeFeedback.Type.Grenade);
								singleFeedbackCreated = true;
							}
							break;
						case UnitCommandType.AttackUnitWithGrenadeAT:
							if (crewUnit.GetUnitType() == UnitType.Infantry && crewUnit.state.resources.grenadeAT > 0)
							{
								MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(crewUnit, UnitRangeFeedback.Type.GrenadeAT);
								singleFeedbackCreated = true;
							}
							break;
						case UnitCommandType.AttackUnitWithSatchelCharge:
							if (crewUnit.GetUnitType() == UnitType.Infantry && crewUnit.state.resources.satchelCharge > 0)
							{
								MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(crewUnit, UnitRangeFeedback.Type.SatchelCharge);
								singleFeedbackCreated = true;
							}
							break;
						case UnitCommandType.AttackUnitWithPanzersfaust:
							if (crewUnit.GetUnitType() == UnitType.Infantry && crewUnit.state.resources.panzerfaust > 0)
							{
								MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(crewUnit, UnitRangeFeedback.Type.Panzerfaust);
								singleFeedbackCreated = true;
							}
							break;
						case UnitCommandType.AttackGroundWithSmokeGrenade:
							if (crewUnit.GetUnitType() == UnitType.Infantry && crewUnit.state.resources.smokeGrenade > 0)
							{
								MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(crewUnit, UnitRangeFeedback.Type.SmokeGrenade);
								singleFeedbackCreated = true;
							}
							break;
						case UnitCommandType.CallArtilleryStrike:
							if (crewUnit.HasGroundAttackGunner(true))
							{
								MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(crewUnit, UnitRangeFeedback.Type.ArtilleryStrike);
							}
							break;
						case UnitCommandType.AttackMoveWithBanzaiCharge:
							if (crewUnit.HasAttackingGunner())
							{
								MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(crewUnit, UnitRangeFeedback.Type.Attack);
							}
							break;
						}
						// A single-unit feedback was made, so the crew loop stops here and the
						// outer loop stops just after it.
						if (singleFeedbackCreated)
						{
							break;
						}
					}
				}
			}
			if (singleFeedbackCreated)
			{
				break;
			}
		}
		// If the pointer was over UI last frame, the new circles start hidden; ClientUpdate
		// enables them once the pointer leaves the UI.
		if (this.lastUIHit)
		{
			MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetEnabled(false);
		}
	}

	private void ClearUnitRangeFeedbacks()
	{
		MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.RemoveAllFeedbacks();
	}

	private void FadeOutUnitRangeFeedbacks()
	{
		MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.FadeOutAllFeedbacks();
	}

	/// <summary>
	/// Updates currentTerrainPos and the edge, outer and cave flags from the cursor. A minimap
	/// hover maps the cursor through the minimap and is never an edge hit. Otherwise a ray is cast
	/// against terrain, bridges and water. A miss counts as an edge hit, and callers must check
	/// rayCastSuccess before using the point.
	/// </summary>
	private void RayCastMousePositionToTerrain()
	{
		bool hit = false;
		bool minimapHit = MetaGameSingleton<InGameUI>.instance.CheckMinimapHit();
		if (minimapHit)
		{
			this.currentTerrainPos = MonoBehaviourSingleton<MiniMap>.instance.GetWorldPositionFromMousePosition();
			hit = true;
		}
		else
		{
			RaycastHit raycastHit;
			hit = this.RayCast(this.GetInputPosition(), out raycastHit);
			this.currentTerrainPos = raycastHit.point;
		}
		if (hit)
		{
			if (minimapHit)
			{
				this.mapEdgeHit = false;
				this.mapOuterHit = false;
			}
			else
			{
				this.mapEdgeHit = !MonoBehaviourSingletonEditMode<LevelLimits>.Instance.IsInside(MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos);
				this.mapOuterHit = !MonoBehaviourSingletonEditMode<LevelLimits>.Instance.IsInsideInnner(MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos);
			}
			this.insideCaveHit = false;
			// Cave check: the first cave spline containing the point sets the flag and ends the
			// search.
			foreach (Spline current in MonoBehaviourSingleton<GameLogic>.instance.caves)
			{
				if (current.IsInside(this.currentTerrainPos))
				{
					this.insideCaveHit = true;
					break;
				}
			}
		}
		else
		{
			this.mapEdgeHit = true;
			this.insideCaveHit = false;
		}
		this.rayCastSuccess = hit;
	}

	/// <summary>
	/// Losing application focus disarms any command, so a drag isn't left half finished while keys
	/// and buttons go unseen.
	/// </summary>
	private void OnApplicationFocus(bool focusStatus)
	{
		if (!focusStatus)
		{
			this.ClearCommand(false);
		}
	}

	internal bool IsDragModePing()
	{
		return this.dragMode == GameInput.DragMode.Ping || this.dragMode == GameInput.DragMode.PingAttack || this.dragMode == GameInput.DragMode.PingDefense || this.IsDragModeHelpRequest();
	}

	internal bool IsDragModeHelpRequest()
	{
		return this.dragMode == GameInput.DragMode.MinorTeamRequest || this.dragMode == GameInput.DragMode.MajorTeamRequest;
	}

	/// <summary>
	/// Per-frame input handler, called by the client loop. The order of the early exits sets
	/// priority: loading, focus, paused UI, the in-game menu, chat, game state, pie menu, selection
	/// circle, the UI-event skip and the missing camera. Several of these still update the camera
	/// so it keeps moving.
	/// </summary>
	internal void ClientUpdate()
	{
		if (MonoBehaviourSingleton<LoadingUI>.instance)
		{
			return;
		}
		// Without focus, Alt is treated as released so it doesn't stay stuck, and only the camera
		// is updated.
		if (!MetaGameSingleton<MetaGame>.instance.isApplicationInFocus)
		{
			this.altKeyPressed = false;
			MonoBehaviourSingleton<CameraControl>.instance.ClientUpdate(false);
			return;
		}
		// While the in-game UI has disabled updates, only pause/Escape and debug input are read,
		// plus the camera update.
		if (MetaGameSingleton<InGameUI>.instance.isUpdateDisabled)
		{
			this.UpdatePauseInput();
			this.UpdateDebugInput();
			MonoBehaviourSingleton<CameraControl>.instance.ClientUpdate(false);
			return;
		}
		// In the in-game menu, Escape resumes the game and nothing else is handled.
		if (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.InGameMenu)
		{
			if (Input.GetKeyDown(KeyCode.Escape))
			{
				MonoBehaviourSingleton<InGameMenuUI>.instance.ResumeButtonEvent();
			}
			return;
		}
		// While chat is typing, Escape closes the input field and no game key is read, so typed
		// letters don't trigger hotkeys.
		if (MonoBehaviourChatUISingleton<InGameChatUI>.instance.isChatActive)
		{
			if (Input.GetKeyDown(KeyCode.Escape))
			{
				MonoBehaviourChatUISingleton<InGameChatUI>.instance.DeactivateinputField();
			}
			return;
		}
		if (MetaGameSingleton<MetaGame>.instance.gameState != MetaGame.GameState.GamePlay)
		{
			return;
		}
		if (MonoBehaviourSingleton<PiePanelUI>.instance.IsActive)
		{
			MonoBehaviourSingleton<CameraControl>.instance.ClientUpdate(false);
			return;
		}
		// While the selection circle is open, the camera stops following units and no other input
		// is handled.
		if (MonoBehaviourSingleton<SelectionCircle>.instance.isActive)
		{
			MonoBehaviourSingleton<CameraControl>.instance.UnfollowUnits();
			return;
		}
		if (this.skipNextUpdateBecauseOfUIEvent)
		{
			this.skipNextUpdateBecauseOfUIEvent = false;
			return;
		}
		if (!CameraControl.main)
		{
			return;
		}
		// Holding gamepad button 1 freezes camera input, because that button is then used to
		// orient a command; cutscenes freeze it too.
		if (!Input.GetKey(KeyCode.Joystick1Button1) && !MonoBehaviourSingleton<CameraControl>.instance.isInCutsceneMode)
		{
			GameInput.profileUpdateCameraInput.Begin();
			this.UpdateCameraInput();
			GameInput.profileUpdateCameraInput.End();
		}
		MonoBehaviourSingleton<CameraControl>.instance.ClientUpdate(false);
		// In minimap mode only the cursor point is refreshed, which team requests and pings read
		// for their position.
		if (MonoBehaviourSingleton<MiniMap>.instance.isInMinimapMode)
		{
			this.RayCastMousePositionToTerrain();
			return;
		}
		if (MonoBehaviourSingleton<CameraControl>.instance.isInCutsceneMode)
		{
			this.UpdatePauseInput();
			this.UpdateDebugInput();
			return;
		}
		Profiler.BeginSample("GameInput.UpdateKeyInput");
		this.UpdateKeyInput();
		Profiler.EndSample();
		// Hotkeys above still work in these states, but pointer commands stop for a tutorial input
		// lock or while the waiting-for-data box is shown.
		if (MonoBehaviourSingleton<TutorialSystemUI>.instance.isGameInputLocked)
		{
			return;
		}
		if (MetaGameSingleton<InGameUI>.instance.waitingForDataMessageBox.activeSelf)
		{
			return;
		}
		this.altKeyPressed = (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.Joystick1Button5));
		this.UpdateUnitTargetIndicators();
		// Over UI, pointer handling stops while idle or with a command armed, and range feedback
		// is hidden on the first such frame. Drags already in other modes keep running so a drag
		// can cross the UI.
		bool uiHit = MetaGameSingleton<InGameUI>.instance.CheckUIHit();
		if (uiHit && (this.dragMode == GameInput.DragMode.None || this.dragMode == GameInput.DragMode.Command))
		{
			if (!this.lastUIHit)
			{
				MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetEnabled(false);
			}
			this.lastUIHit = uiHit;
			return;
		}
		// Leaving the UI shows the range feedback again.
		if (this.lastUIHit)
		{
			MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetEnabled(true);
		}
		this.lastUIHit = uiHit;
		// The team request latch is released with the left button, after which minimap camera
		// dragging works again.
		if (this.wasPendingTeamRequestClick && Input.GetMouseButtonUp(0))
		{
			this.wasPendingTeamRequestClick = false;
		}
		this.RayCastMousePositionToTerrain();
		GameInput.profileSetUnitHighlights.Begin();
		this.SetUnitHighlights();
		GameInput.profileSetUnitHighlights.End();
		bool shiftPressed = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.Joystick1Button4);
		bool ctrlPressed = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
		bool control = false;
		if (this.altKeyPressed)
		{
			MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.UseAltMidcore, true);
		}
		// Shift, or gamepad button 4, queues the resulting command behind the current orders
		// instead of replacing them.
		CommandFlags shiftCommandFlag = shiftPressed ? CommandFlags.EnqueueBack : CommandFlags.None;
		if (this.commandQueueOn && !shiftPressed)
		{
			this.ClearCommand(false);
		}
		// An armed non-player command that has no drag yet is dropped when no selected unit is
		// free of isSuffering. For example, if the only selected unit becomes suffering, the
		// command and its feedback disappear.
		if (!this.IsDragModePing() && this.dragMode != GameInput.DragMode.None && (!UnitCommandTypeHelper.IsPlayerCommand(this.selectedCommand) && !this.dragStarted))
		{
			bool hasActiveSelectedUnit = false;
			using (List<Unit>.Enumerator enumerator = MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Unit current = enumerator.Current;
					if (current.isSelected)
					{
						if (!current.state.isSuffering)
						{
							hasActiveSelectedUnit = true;
							break;
						}
					}
				}
			}
			if (!hasActiveSelectedUnit)
			{
				this.ClearCommand(false);
			}
		}
		if (this.isCameraLocked && this.dragMode != GameInput.DragMode.CommandMoveTurn && this.dragMode != GameInput.DragMode.CommandTurn && this.dragMode != GameInput.DragMode.CommandAttackTurnWithDir && this.dragMode != GameInput.DragMode.CommandAttackTurn && (!MonoBehaviourSingleton<Controller>.instance.madeSignificantTurn || MonoBehaviourSingleton<Controller>.instance.IsLeftStickInIdlelPosition()))
		{
			this.isCameraLocked = false;
		}
		// Both button locks swallow all pointer handling until their button is up, which also
		// keeps the release from acting.
		if (this.isLeftButtonLocked)
		{
			if (!Input.GetMouseButton(0))
			{
				this.isLeftButtonLocked = false;
			}
			return;
		}
		if (this.isRightButtonLocked)
		{
			if (!Input.GetMouseButton(1))
			{
				this.isRightButtonLocked = false;
			}
			return;
		}
		if (MonoBehaviourSingleton<TutorialSystemUI>.instance.isCameraLocked)
		{
			return;
		}
		bool minimapHit = MetaGameSingleton<InGameUI>.instance.CheckMinimapHit();
		// In multiplayer, a left press sends a signal when Ctrl is held on the minimap while idle,
		// or when a ping or team request mode is armed and the pointer isn't over UI.
		if (Multiplayer.instance.IsMultiplayerGame && Input.GetMouseButtonDown(0) && ((this.dragMode == GameInput.DragMode.None && minimapHit && ctrlPressed) || (this.IsDragModePing() && !MetaGameSingleton<InGameUI>.instance.CheckUIHit())))
		{
			switch (this.dragMode)
			{
			case GameInput.DragMode.MinorTeamRequest:
			case GameInput.DragMode.MajorTeamRequest:
				// Clicking on a surface that restricts team requests cancels the request, but
				// still latches the click so the minimap doesn't take it as a camera move.
				if (MetaGameSingleton<InGameUI>.instance.CheckTeamRequestRestrictingSurfaceHit())
				{
					this.ClearCommand(false);
					this.wasPendingTeamRequestClick = true;
				}
				else
				{
					// Position priority: the camera position in minimap mode, then the world point
					// under a minimap hover, then the terrain point under the cursor.
					Vector3 position = new Vector3();
					if (MonoBehaviourSingleton<MiniMap>.instance.isInMinimapMode)
					{
						position = MonoBehaviourSingleton<CameraControl>.instance.position;
					}
					else if (MetaGameSingleton<InGameUI>.instance.CheckMinimapHit())
					{
						position = MonoBehaviourSingleton<MiniMap>.instance.GetWorldPositionFromMousePosition();
					}
					else
					{
						position = this.currentTerrainPos;
					}
					CommandQueue.Command command = new CommandQueue.Command
					{
						commandType = UnitCommandType.TeamRequest,
						teamRequestType = ((this.dragMode == GameInput.DragMode.MinorTeamRequest) ? TeamRequestType.Minor : TeamRequestType.Major),
						targetPoint = position
					};
					MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(command);
					this.ClearCommand(false);
					this.wasPendingTeamRequestClick = true;
				}
				break;
			case GameInput.DragMode.PingAttack:
				this.SendMinimapWarning(MinimapWarningType.PingAttack);
				break;
			case GameInput.DragMode.PingDefense:
				this.SendMinimapWarning(MinimapWarningType.PingDefense);
				break;
			default:
				this.SendMinimapWarning(MinimapWarningType.Ping);
				break;
			}
		}
		else if (Input.GetMouseButton(0) && this.dragMode == GameInput.DragMode.None && minimapHit && !MetaGameSingleton<InGameUI>.instance.ColorModeButtonHit())
		{
			if (!ctrlPressed && !this.wasPendingTeamRequestClick)
			{
				MonoBehaviourSingleton<CameraControl>.instance.position = MonoBehaviourSingleton<MiniMap>.instance.GetWorldPositionFromMousePosition();
				MonoBehaviourSingleton<CameraControl>.instance.UnfollowUnits();
			}
		}
		else
		{
			// A press on left, right or a controller face button begins a drag. It records the
			// screen start, then the terrain start and edge flag, but only if the terrain raycast
			// hit. A press that misses the terrain leaves dragStarted false.
			if ((Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Joystick1Button1) || Input.GetKeyDown(KeyCode.Joystick1Button0) || Input.GetKeyDown(KeyCode.Joystick1Button3)) && !this.dragStarted)
			{
				this.dragStartPos = this.GetInputPosition();
				if (!this.rayCastSuccess)
				{
					return;
				}
				this.terrainStartPos = this.currentTerrainPos;
				this.mapEdgeHitAtStart = this.mapEdgeHit;
				this.dragStarted = true;
				// External support commands and directional attack-move go straight into
				// attack-turn mode, so dragging sets their facing. Heavy guns and torpedo bombers
				// start in the with-direction mode.
				if (UnitCommand.IsExternalSupportCommand(this.selectedCommand))
				{
					this.dragMode = GameInput.DragMode.CommandAttackTurn;
					this.rightButtonCommand = this.selectedCommand;
				}
				else if (this.selectedCommand == UnitCommandType.AttackMoveToPointWithDir)
				{
					this.dragMode = GameInput.DragMode.CommandAttackTurn;
				}
				else if (this.selectedCommand == UnitCommandType.DeployHeavyGun || this.selectedCommand == UnitCommandType.DeployTorpedoBomber)
				{
					this.dragMode = GameInput.DragMode.CommandAttackTurnWithDir;
				}
				else if (this.selectedCommand == UnitCommandType.DeployBomber)
				{
					if (this.targetUnit != null)
					{
						this.firstTargetUnit = this.targetUnit;
						this.firstTargetUnitHitPoint = this.targetUnitHitPoint - this.firstTargetUnit.ServerPosition;
						this.firstTargetUnitServerYaw = this.targetUnit.ServerYaw;
						this.dragMode = GameInput.DragMode.CommandAttackTurn;
						this.rightButtonCommand = this.selectedCommand;
					}
					else
					{
						this.firstTargetUnit = null;
					}
				}
				else if (this.selectedCommand == UnitCommandType.DeployFighter)
				{
					if (this.targetUnit != null)
					{
						this.firstTargetUnit = this.targetUnit;
						this.firstTargetUnitHitPoint = this.targetUnitHitPoint - this.firstTargetUnit.ServerPosition;
						this.firstTargetUnitServerYaw = this.targetUnit.ServerYaw;
						this.dragMode = GameInput.DragMode.CommandAttackTurn;
						this.rightButtonCommand = this.selectedCommand;
					}
					else
					{
						this.firstTargetUnit = null;
					}
				}
			}
			else if (this.dragMode == GameInput.DragMode.Command)
			{
				if (this.dragStarted && this.selectedCommand == UnitCommandType.AttackMoveToPoint)
				{
					if (this.IsActiveDragging())
					{
						this.dragMode = GameInput.DragMode.CommandAttackTurnWithDir;
						this.selectedCommand = UnitCommandType.AttackMoveToPointWithDir;
						this.ClearUnitRangeFeedbacks();
					}
				}
				// Grenade, anti-tank grenade, panzerfaust and satchel previews lock onto a hovered
				// unit unless it is a trench. Attack-move, APCR and improved HE lock onto any
				// hovered unit.
				if (this.targetUnit && (this.selectedCommand == UnitCommandType.AttackMoveToPoint || this.selectedCommand == UnitCommandType.AttackUnitWithAPCR || this.selectedCommand == UnitCommandType.AttackUnitWithImprovedHE || ((this.selectedCommand == UnitCommandType.AttackUnitWithGrenade || this.selectedCommand == UnitCommandType.AttackUnitWithGrenadeAT || this.selectedCommand == UnitCommandType.AttackUnitWithPanzersfaust || this.selectedCommand == UnitCommandType.AttackUnitWithSatchelCharge) && this.targetUnit.GetUnitType() != UnitType.Trench)))
				{
					if (this.selectedCommand == UnitCommandType.AttackMoveToPoint)
					{
						MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetEnabled(true);
					}
					MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetTargetUnit(this.targetUnit);
				}
				else if (!this.targetUnit && this.selectedCommand == UnitCommandType.AttackMoveToPoint)
				{
					MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetEnabled(false);
				}
				else if (this.selectedCommand == UnitCommandType.CallArtilleryStrike)
				{
					MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetTargetUnit(null);
					MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetTargetPositions(this.GetArtilleryTargetPoints(this.currentTerrainPos));
					if ((this.currentTerrainPos - this.lastNotificationPos).sqrMagnitude > 3f)
					{
						this.lastNotificationPos = this.currentTerrainPos;
						MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AimArtilleryStrike, this.currentTerrainPos, CommandFlags.None, false);
					}
				}
				else if (this.selectedCommand == UnitCommandType.LaunchTorpedoes)
				{
					MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetEnabled(false);
					float torpedoLaunchDirection = this.GetTorpedoLaunchDirection(this.currentTerrainPos);
					if (Mathf.Abs(torpedoLaunchDirection - this.lastNotificationDir) > 5f)
					{
						this.lastNotificationDir = torpedoLaunchDirection;
						MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AimTorpedoes, this.currentTerrainPos, torpedoLaunchDirection, CommandFlags.None);
					}
				}
				else
				{
					MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetTargetUnit(null);
					MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetTargetPosition(this.currentTerrainPos);
				}
			}
			else if (this.dragMode == GameInput.DragMode.Select)
			{
				this.SelectUnits();
			}
			else if (this.dragStarted && this.dragMode == GameInput.DragMode.CommandAttackTurn)
			{
				if (this.IsActiveDragging())
				{
					this.dragMode = GameInput.DragMode.CommandAttackTurnWithDir;
					if (this.selectedCommand == UnitCommandType.AttackMoveToPoint)
					{
						this.selectedCommand = UnitCommandType.AttackMoveToPointWithDir;
					}
					else if (this.selectedCommand == UnitCommandType.CallArtilleryStrike)
					{
						MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetTargetUnit(null);
						MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetTargetPositions(this.GetArtilleryTargetPoints(this.terrainStartPos));
						float commandDirectionForCommandAttackTurn = this.GetCommandDirectionForCommandAttackTurn();
						if (Mathf.Abs(commandDirectionForCommandAttackTurn - this.lastNotificationDir) > 5f)
						{
							this.lastNotificationDir = commandDirectionForCommandAttackTurn;
							MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AimArtilleryStrike, this.currentTerrainPos, commandDirectionForCommandAttackTurn, CommandFlags.None);
						}
					}
				}
			}
			else if (this.dragStarted && this.dragMode == GameInput.DragMode.CommandAttackTurnWithDir)
			{
				if (this.selectedCommand == UnitCommandType.CallArtilleryStrike)
				{
					MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetTargetUnit(null);
					MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.SetTargetPositions(this.GetArtilleryTargetPoints(this.terrainStartPos));
					float commandDirectionForCommandAttackTurn2 = this.GetCommandDirectionForCommandAttackTurn();
					if (Mathf.Abs(commandDirectionForCommandAttackTurn2 - this.lastNotificationDir) > 5f)
					{
						this.lastNotificationDir = commandDirectionForCommandAttackTurn2;
						MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AimArtilleryStrike, this.currentTerrainPos, commandDirectionForCommandAttackTurn2, CommandFlags.None);
					}
				}
				else if (this.selectedCommand == UnitCommandType.DeployBomber && !this.IsActiveDragging())
				{
					this.dragMode = GameInput.DragMode.CommandAttackTurn;
				}
			}
			else if (this.dragStarted && this.dragMode == GameInput.DragMode.None && this.IsActiveDragging())
			{
				if (Input.GetMouseButton(0) && !MonoBehaviourSingleton<Controller>.instance.isControllerMode)
				{
					this.dragMode = GameInput.DragMode.Select;
					MonoBehaviourSingleton<SelectionBox>.instance.enabled = true;
				}
				else if ((Input.GetMouseButton(1) || Input.GetKey(KeyCode.Joystick1Button1) || (Input.GetKey(KeyCode.Joystick1Button3) && !control)) && MetaGameSingleton<InGameUI>.instance.GetSelectUnitNumber() > 0)
				{
					// The selected unit nearest the drag start becomes the InGameUI selected unit.
					// A start more than 2 world units away from every unit (squared distance over
					// 4) means move there and face the drag. Otherwise the nearest unit is the
					// pivot and the drag turns units in place.
					float minSqrDistance = float.MaxValue;
					foreach (Unit current2 in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
					{
						float sqrMagnitude = (this.terrainStartPos - current2.transform.position).sqrMagnitude;
						if (sqrMagnitude < minSqrDistance)
						{
							minSqrDistance = sqrMagnitude;
							MetaGameSingleton<InGameUI>.instance.selectedUnit = current2;
						}
					}
					if (minSqrDistance > 4f)
					{
						if (Input.GetKey(KeyCode.Joystick1Button3))
						{
							this.dragMode = GameInput.DragMode.CommandAttackTurnWithDir;
							this.selectedCommand = UnitCommandType.AttackMoveToPointWithDir;
						}
						else
						{
							this.dragMode = GameInput.DragMode.CommandMoveTurn;
						}
						// In controller mode the camera recentres on the cursor point, and the
						// drag start is reset to that point with its edge flag.
						if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
						{
							MonoBehaviourSingleton<CameraControl>.instance.position = this.currentTerrainPos;
							this.terrainStartPos = this.currentTerrainPos;
							this.mapEdgeHitAtStart = this.mapEdgeHit;
						}
					}
					else
					{
						this.terrainStartPos = MetaGameSingleton<InGameUI>.instance.selectedUnit.transform.position;
						this.dragMode = (Input.GetKey(KeyCode.Joystick1Button3) ? GameInput.DragMode.CommandAttackTurn : GameInput.DragMode.CommandTurn);
					}
					// The camera is locked so that the stick, now aiming the facing, doesn't also
					// pan the camera.
					if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
					{
						this.isCameraLocked = true;
						MonoBehaviourSingleton<Controller>.instance.madeSignificantTurn = false;
					}
				}
			}
		}
		// Left release, or controller button 0 release, completes whatever the press started.
		// Tutorial-restricted commands are dropped first.
		if (Input.GetMouseButtonUp(0) || Input.GetKeyUp(KeyCode.Joystick1Button0))
		{
			if (MonoBehaviourSingleton<TutorialSystemUI>.instance.IsCommandRestricted(this.selectedCommand))
			{
				this.ClearCommand(false);
				return;
			}
			// Air support is cancelled if the drag start or end is off the map, or the end is in a
			// cave. Bomber and fighter releases go through ExecuteSelectedCommand, which uses
			// firstTargetUnit.
			if (this.dragMode == GameInput.DragMode.CommandAttackTurn || this.dragMode == GameInput.DragMode.CommandAttackTurnWithDir)
			{
				if (UnitCommand.IsAirSupportCommand(this.selectedCommand) && (this.mapEdgeHit || this.mapEdgeHitAtStart || this.insideCaveHit))
				{
					this.ClearCommand(false);
					return;
				}
				if (this.selectedCommand == UnitCommandType.DeployFighter || this.selectedCommand == UnitCommandType.DeployBomber)
				{
					this.ExecuteSelectedCommand();
				}
				else if (this.selectedCommand == UnitCommandType.DeployTorpedoBomber)
				{
					float commandDirectionForCommandAttackTurn3 = this.GetCommandDirectionForCommandAttackTurn();
					int formationRows = 0;
					Vector3 targetPosition = this.GetTorpedoBomberMaxRange(this.currentTerrainPos, this.terrainStartPos);
					MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(this.selectedCommand, targetPosition, this.terrainStartPos, formationRows, commandDirectionForCommandAttackTurn3, shiftCommandFlag);
					MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.terrainStartPos);
					this.ClearCommand(false);
				}
				else
				{
					// Other attack-turn commands send the drag start as target and the cursor as
					// the facing point, with formation rows 0. Artillery places one confirmation
					// marker per scatter point around the drag start.
					float commandDirectionForCommandAttackTurn4 = this.GetCommandDirectionForCommandAttackTurn();
					int formationRows = 0;
					MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(this.selectedCommand, this.terrainStartPos, this.currentTerrainPos, formationRows, commandDirectionForCommandAttackTurn4, shiftCommandFlag);
					if (this.selectedCommand == UnitCommandType.CallArtilleryStrike)
					{
						Vector3[] artilleryTargetPoints = this.GetArtilleryTargetPoints(this.terrainStartPos);
						for (int i = 0; i < artilleryTargetPoints.Length; i++)
						{
							Vector3 position = artilleryTargetPoints[i];
							MetaGameSingleton<InGameUI>.instance.CreateConfirmation(position);
						}
					}
					else
					{
						MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.terrainStartPos);
					}
					this.selectedCommand = UnitCommandType.Stop;
				}
			}
			else if (this.dragMode == GameInput.DragMode.Command)
			{
				this.commandQueueOn = shiftPressed;
				if (!MonoBehaviourSingleton<TutorialSystemUI>.instance.IsCommandRestricted(this.selectedCommand))
				{
					this.ExecuteSelectedCommand();
				}
			}
			else if (this.dragMode == GameInput.DragMode.Select)
			{
				this.dragMode = GameInput.DragMode.None;
				this.SelectUnits();
				if (MetaGameSingleton<InGameUI>.instance.GetSelectUnitNumber() > 0)
				{
					if (MonoBehaviourSingleton<TutorialSystemUI>.instance.IsUnitMultiSelectionTutorial() || MonoBehaviourSingleton<TutorialSystemUI>.instance.IsUnitSelectionTutorial())
					{
						MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(MonoBehaviourSingleton<TutorialSystemUI>.instance.currentTutorial, true);
					}
					MonoBehaviourSingleton<TutorialSystemUI>.instance.UpdateNavalSelectionTutorial();
				}
			}
			else if (!MetaGameSingleton<InGameUI>.instance.CheckMinimapHit() && !MetaGameSingleton<InGameUI>.instance.ColorModeButtonHit() && !this.IsDragModePing())
			{
				if (!shiftPressed && (!MonoBehaviourSingleton<Controller>.instance.isControllerMode || (Input.GetKeyUp(KeyCode.Joystick1Button0) && !control)))
				{
					foreach (Unit current3 in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits)
					{
						current3.isSelected = false;
					}
				}
				if (this.targetUnit)
				{
					if (this.targetUnit.IsSelectable())
					{
						bool isSelected = this.targetUnit.isSelected;
						// Ctrl-click, or a second click within 0.3 seconds, selects every unit
						// that shares the clicked unit's player and prototype, is unowned, isn't
						// abandoned and is inside the camera viewport.
						bool selectAllOfType = ctrlPressed || Time.unscaledTime - this.lastLeftButtonClickTime < 0.3f;
						if (selectAllOfType)
						{
							bool anySelected = false;
							// With Shift held, the clicked unit's current selection state is
							// copied to all matching units, so a group can be added or removed
							// together; without Shift they are all selected.
							bool selectionValue = shiftPressed ? this.targetUnit.isSelected : true;
							foreach (Unit current4 in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits)
							{
								if (!current4.HasOwner())
								{
									if (current4.state.player == this.targetUnit.state.player && current4.prototype == this.targetUnit.prototype && !current4.IsAbandoned())
									{
										// The viewport test keeps units in front of the camera (z
										// above 0) whose x and y both lie strictly between 0 and
										// 1, which is the visible screen area.
										Vector3 vector = CameraControl.main.WorldToViewportPoint(current4.gameObject.transform.position);
										if ((double)vector.z > 0.0 && (double)vector.x > 0.0 && (double)vector.x < 1.0 && (double)vector.y > 0.0 && (double)vector.y < 1.0)
										{
											current4.isSelected = selectionValue;
											if (current4.isSelected)
											{
												current4.feedback.PulseOutline();
												current4.feedback.FadeOutlineOut();
												anySelected = true;
											}
										}
									}
								}
							}
							if (anySelected && MonoBehaviourSingleton<TutorialSystemUI>.instance.IsUnitMultiSelectionTutorial())
							{
								MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(MonoBehaviourSingleton<TutorialSystemUI>.instance.currentTutorial, true);
							}
						}
						else if (shiftPressed)
						{
							this.targetUnit.isSelected = !this.targetUnit.isSelected;
						}
						else
						{
							this.targetUnit.isSelected = true;
						}
						if (!isSelected && this.targetUnit.isSelected && MonoBehaviourSingleton<TutorialSystemUI>.instance.IsUnitSelectionTutorial())
						{
							MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(MonoBehaviourSingleton<TutorialSystemUI>.instance.currentTutorial, true);
						}
						if (!isSelected && this.targetUnit.isSelected)
						{
							MonoBehaviourSingleton<TutorialSystemUI>.instance.UpdateNavalSelectionTutorial();
						}
						if (this.targetUnit.isSelected)
						{
							this.targetUnit.feedback.PulseOutline();
						}
					}
				}
			}
			// Queued commands and ping modes stay armed. Any other release disarms with a fade and
			// resets the cursor.
			if (!this.commandQueueOn && !this.IsDragModePing())
			{
				this.ClearCommand(true);
				MetaGameSingleton<InGameUI>.instance.SetCursor(InGameUI.CursorState.Default, false);
			}
			this.lastLeftButtonClickTime = Time.unscaledTime;
		}
		bool commandIssued = false;
		// Right release, or controller button 1 or 3 release, issues the context action. Tutorial
		// restrictions, air support recorded on the press and any ping or team request mode cancel
		// instead.
		if (Input.GetMouseButtonUp(1) || (!control && (Input.GetKeyUp(KeyCode.Joystick1Button1) || Input.GetKeyUp(KeyCode.Joystick1Button3))))
		{
			if (MonoBehaviourSingleton<TutorialSystemUI>.instance.IsCommandRestricted(this.selectedCommand) || UnitCommand.IsAirSupportCommand(this.rightButtonCommand) || this.dragMode == GameInput.DragMode.Ping || this.dragMode == GameInput.DragMode.PingAttack || this.dragMode == GameInput.DragMode.PingDefense || this.dragMode == GameInput.DragMode.MinorTeamRequest || this.dragMode == GameInput.DragMode.MajorTeamRequest)
			{
				this.rightButtonCommand = UnitCommandType.Stop;
				this.ClearCommand(false);
				return;
			}
			// Two right releases within 0.3 seconds pass forceCommand. The time is updated even
			// when the release then issues nothing.
			bool forceCommand = Time.unscaledTime - this.lastRightButtonClickTime < 0.3f;
			this.lastRightButtonClickTime = Time.unscaledTime;
			// Right-clicking a unit while idle issues the Default command on it, whose meaning
			// depends on the target. Aircraft are excluded, and so are destroyed buildings (dead
			// units that are not buildings still qualify).
			if (this.dragMode == GameInput.DragMode.None && this.targetUnit && (this.targetUnit.IsAlive() || !this.targetUnit.IsBuilding()) && this.targetUnit.GetUnitType() != UnitType.Aircraft)
			{
				Unit.UnitAlignment unitAlignment = MonoBehaviourSingleton<GameInput>.instance.targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
				if (this.targetUnit.IsBuilding())
				{
					MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.SendSoldierIntoHouseMidcore, true);
					bool isBlocked = false;
					// A non-enemy building that can't store any selected unit, or that blocks
					// them, turns the right-click into a move to the cursor point.
					if (unitAlignment != Unit.UnitAlignment.Enemy && !InGameUI.CanTargetUnitStoreAnySelectedUnit(InGameUI.StorageOptions.DenyEmpty | InGameUI.StorageOptions.DenyBlock, out isBlocked))
					{
						this.IssueDefaultMoveCommand(ctrlPressed, shiftCommandFlag, forceCommand);
						this.ClearCommand(false);
						return;
					}
				}
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Default, this.targetUnit, shiftCommandFlag, forceCommand);
				if (unitAlignment == Unit.UnitAlignment.Enemy)
				{
					MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.AttackMidcore, true);
				}
				this.targetUnit.feedback.PulseOutline();
				this.ClearCommand(false);
				return;
			}
			// A right release ends an attack-turn drag. In controller mode, for commands that are
			// neither external support nor naval deploys, it sends the directional command with
			// stick-based formation rows. Otherwise it just cancels.
			if (this.dragMode == GameInput.DragMode.CommandAttackTurn || this.dragMode == GameInput.DragMode.CommandAttackTurnWithDir)
			{
				if (MonoBehaviourSingleton<Controller>.instance.isControllerMode && !UnitCommand.IsExternalSupportCommand(this.selectedCommand) && !UnitCommand.IsNavalDeployCommand(this.selectedCommand))
				{
					float commandDirectionForCommandAttackTurn5 = this.GetCommandDirectionForCommandAttackTurn();
					int maxNumOfFormationRows = this.GetMaxNumOfFormationRows();
					MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(this.selectedCommand, this.terrainStartPos, this.currentTerrainPos, maxNumOfFormationRows, commandDirectionForCommandAttackTurn5, shiftCommandFlag);
					MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.terrainStartPos);
					commandIssued = true;
				}
				else
				{
					this.ClearCommand(false);
				}
				this.selectedCommand = UnitCommandType.Stop;
			}
			else if (this.dragMode == GameInput.DragMode.CommandMoveTurn || this.dragMode == GameInput.DragMode.CommandTurn)
			{
				if (!MonoBehaviourSingleton<TutorialSystemUI>.instance.IsCommandRestricted(UnitCommandType.MoveToPointWithDir) && !MonoBehaviourSingleton<GameLogic>.instance.AreAllTargetUnitsBeingTowedOrRescueTowed())
				{
					float commandDirection = this.GetCommandDirection();
					int maxNumOfFormationRows2 = this.GetMaxNumOfFormationRows();
					MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.MoveToPointWithDir, this.terrainStartPos, this.currentTerrainPos, maxNumOfFormationRows2, commandDirection, shiftCommandFlag);
					MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.terrainStartPos);
				}
			}
			else if (this.dragMode != GameInput.DragMode.Command && !MonoBehaviourSingleton<TutorialSystemUI>.instance.IsCommandRestricted(UnitCommandType.MoveToPoint) && !MonoBehaviourSingleton<GameLogic>.instance.AreAllTargetUnitsBeingTowedOrRescueTowed())
			{
				this.IssueDefaultMoveCommand(ctrlPressed, shiftCommandFlag, forceCommand);
			}
			this.ClearCommand(false);
		}
		// Releasing controller triangle without a drag issuing a command attack-moves to the
		// cursor; a second release within 0.3 seconds forces it.
		if (!control && Input.GetKeyUp(KeyCode.Joystick1Button3) && !commandIssued && MetaGameSingleton<InGameUI>.instance.selectedUnitCount > 0)
		{
			bool forceCommand2 = Time.unscaledTime - this.lastTriangleButtonClickTime < 0.3f;
			this.lastTriangleButtonClickTime = Time.unscaledTime;
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackMoveToPoint, this.currentTerrainPos, shiftCommandFlag, forceCommand2);
			MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
		}
		if (control && Input.GetKeyUp(KeyCode.Joystick1Button3))
		{
			if (MetaGameSingleton<InGameUI>.instance.selectedUnitCount > 0)
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackGround, this.currentTerrainPos, shiftCommandFlag, false);
				MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			}
		}
		// Controller button 2 release stops the selected units.
		if (!control && Input.GetKeyUp(KeyCode.Joystick1Button2) && !commandIssued && MetaGameSingleton<InGameUI>.instance.selectedUnitCount > 0)
		{
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Stop);
		}
	}

	/// <summary>
	/// Range of the first selected, selectable aircraft carrier's torpedo bomber, read from the
	/// first projectile of its first gunner; 0 when no such carrier is selected.
	/// </summary>
	internal float GetTorpedoBomberMaxDistance()
	{
		foreach (Unit current in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
		{
			if (current.IsSelectable() && current.IsWarship() && current.prototype.watercraftType == WatercraftType.AircraftCarrier)
			{
				return current.prototype.navalTorpedoBomber.gunners[0].weapon.projectiles[0].maxEffectivenessDistance;
			}
		}
		return 0f;
	}

	private Kite.Vec2 GetTorpedoBomberMaxRange(Kite.Vec2 currStart, Kite.Vec2 currTarget)
	{
		float torpedoBomberMaxDistance = this.GetTorpedoBomberMaxDistance();
		return this.GetTorpedoBomberMaxRange(currStart, currTarget, torpedoBomberMaxDistance);
	}

	/// <summary>
	/// Clamps currStart to at most 95% of maxDistance from currTarget along the same line. For
	/// example, maxDistance 100 gives a limit of 95: a start 200 away is pulled to 95 away, and a
	/// start 50 away is returned unchanged. With maxDistance 0, any separation returns currTarget
	/// itself.
	/// </summary>
	internal Kite.Vec2 GetTorpedoBomberMaxRange(Kite.Vec2 currStart, Kite.Vec2 currTarget, float maxDistance)
	{
		maxDistance *= 0.95f;
		float magnitude = (currStart - currTarget).magnitude;
		if (magnitude > maxDistance)
		{
			Kite.Vec2 normalized = (currStart - currTarget).normalized;
			return currTarget + normalized * maxDistance;
		}
		return currStart;
	}

	/// <summary>
	/// Moves, or attack-moves when control is true, the selection to the cursor point. Nothing
	/// happens without a selection or without a terrain hit.
	/// </summary>
	private void IssueDefaultMoveCommand(bool control, CommandFlags shiftCommandFlag, bool forceCommand)
	{
		if (MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits.Count > 0 && this.rayCastSuccess)
		{
			if (control)
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackMoveToPoint, this.currentTerrainPos, shiftCommandFlag, forceCommand);
			}
			else
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.MoveToPoint, this.currentTerrainPos, shiftCommandFlag, forceCommand);
			}
			MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
		}
	}

	/// <summary>
	/// While Alt is held and nothing is being dragged, range indicators are built once for warship
	/// modules whose ship is selected or highlighted. Each module needs an autocast weapon that can
	/// target vehicles and a live focus target. Releasing Alt removes all range feedback, including
	/// that of an armed command.
	/// </summary>
	private void UpdateUnitTargetIndicators()
	{
		if (this.altKeyPressed && this.dragMode == GameInput.DragMode.None)
		{
			if (!this.unitRangeFeedbackCreated)
			{
				using (List<Unit>.Enumerator enumerator = MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						Unit current = enumerator.Current;
						if (!current.isDead)
						{
							if (current.IsWarshipModule())
							{
								if (current.ownerUnit.isSelected || current.ownerUnit.isHighlighted)
								{
									ClientWeapon primaryWeapon = current.GetPrimaryWeapon();
									if (primaryWeapon != null && primaryWeapon.weaponInfo.autocastByPlayer && primaryWeapon.weaponInfo.projectiles.Length != 0 && primaryWeapon.weaponInfo.projectiles[0].ValidatePrimaryTargetType(UnitType.Vehicle))
									{
										Unit unit = null;
										MonoBehaviourSingleton<GameLogic>.instance.clientUnitByIndex.TryGetValue(current.ownerUnit.state.focusTarget, out unit);
										if (unit)
										{
											MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(current, UnitRangeFeedback.Type.WarshipModule);
										}
									}
								}
							}
						}
					}
				}
				this.unitRangeFeedbackCreated = true;
			}
		}
		else if (this.unitRangeFeedbackCreated)
		{
			MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.RemoveAllFeedbacks();
			this.unitRangeFeedbackCreated = false;
		}
	}

	/// <summary>
	/// Places a flak aim indicator for each controllable module of a selected ship that has a
	/// manual flak weapon. The indicator is lifted above the cursor point by that weapon's aim
	/// altitude.
	/// </summary>
	private void CreateWarshipFlakAimFeedback()
	{
		using (List<Unit>.Enumerator enumerator = MonoBehaviourSingleton<GameLogic>.instance.controllableClientUnits.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				Unit current = enumerator.Current;
				if (current.IsModule())
				{
					Unit ownerUnit = current.ownerUnit;
					if (!(ownerUnit == null))
					{
						if (ownerUnit.isSelected)
						{
							ClientWeapon weapon = current.GetWeapon(WeaponType.ManualFlak);
							if (weapon != null)
							{
								MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(current, this.currentTerrainPos + Vector3.up * weapon.gunnerInfo.aimAltitude, UnitRangeFeedback.Type.WarshipFlak);
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Places one naval aircraft aim indicator at the cursor, on the first selected controllable
	/// unit that has a naval deployer and a nonzero stock of the aircraft the command launches.
	/// </summary>
	private void CreateNavalAimFeedback()
	{
		using (List<Unit>.Enumerator enumerator = MonoBehaviourSingleton<GameLogic>.instance.controllableClientUnits.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				Unit current = enumerator.Current;
				if (current.isSelected && (current.state.resources.navalFighter != 0 || this.selectedCommand != UnitCommandType.DeployFighter) && (current.state.resources.navalBomber != 0 || this.selectedCommand != UnitCommandType.DeployBomber) && (current.state.resources.navalTorpedoBomber != 0 || this.selectedCommand != UnitCommandType.DeployTorpedoBomber) && current.GetWeapon(GunnerType.NavalDeployer) != null)
				{
					UnitRangeFeedback.Type feedbackType = UnitRangeFeedback.Type.NavalFighter;
					if (this.selectedCommand == UnitCommandType.DeployBomber)
					{
						feedbackType = UnitRangeFeedback.Type.NavalBomber;
					}
					else if (this.selectedCommand == UnitCommandType.DeployTorpedoBomber)
					{
						feedbackType = UnitRangeFeedback.Type.NavalTorpedoBomber;
					}
					MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.CreateFeedback(current, this.currentTerrainPos, feedbackType);
					break;
				}
			}
		}
	}

	/// <summary>
	/// A drag counts once the cursor moves more than 30 screen pixels from the press, or whenever
	/// the controller's left stick is out of its idle position.
	/// </summary>
	internal bool IsActiveDragging()
	{
		float magnitude = (this.dragStartPos - this.GetInputPosition()).magnitude;
		return magnitude > 30f || !MonoBehaviourSingleton<Controller>.instance.IsLeftStickInIdlelPosition();
	}

	/// <summary>
	/// Naval aircraft drags are measured in world units instead: more than 30 between the terrain
	/// start and the current point.
	/// </summary>
	internal bool IsActiveDraggingForNavalAirCraft()
	{
		return this.dragStarted && (this.terrainStartPos - this.currentTerrainPos).magnitude > 30f;
	}

	/// <summary>
	/// Clears every unit's highlight, then highlights the single unit under the cursor. Reverse
	/// move and turn commands, and hovering the minimap panel, leave targetUnit null because those
	/// commands aim at ground.
	/// </summary>
	internal void SetUnitHighlights()
	{
		GameInput.profileSetUnitHighLightsForLoop.Begin();
		foreach (Unit current in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits)
		{
			if (current)
			{
				current.isHighlighted = false;
			}
		}
		GameInput.profileSetUnitHighLightsForLoop.End();
		if ((this.dragMode == GameInput.DragMode.Command && (this.selectedCommand == UnitCommandType.BackMoveToPoint || this.selectedCommand == UnitCommandType.TurnToDir)) || MetaGameSingleton<InGameUI>.instance.CheckHit(MetaGameSingleton<InGameUI>.instance.minimapPanel))
		{
			this.targetUnit = null;
			return;
		}
		GameInput.profileGetTargetUnit.Begin();
		this.targetUnit = this.GetTargetUnit(out this.targetUnitHitPoint);
		GameInput.profileGetTargetUnit.End();
		if (this.targetUnit)
		{
			this.targetUnit.isHighlighted = true;
		}
	}

	/// <summary>
	/// Finds the unit under the cursor in two passes. First, colliders on the building, bridge and
	/// ghost layers within 300 units are walked up to their Unit. Then visible mobile units are
	/// tested by distance to the ray. A candidate from the second pass replaces the first-pass
	/// result, because bestDistance is reset in between.
	/// </summary>
	private Unit GetTargetUnit(out Vector3 hitPoint)
	{
		Unit result = null;
		float bestDistance = float.MaxValue;
		hitPoint = Vector3.zero;
		Ray ray = CameraControl.main.ScreenPointToRay(this.GetInputPosition());
		int layerMask = 1 << this.buildingLayer | 1 << this.bridgeLayer | 1 << this.ghostLayer;
		bool foundRepair = MetaGameSingleton<InGameUI>.instance.foundRepair;
		// Bridge deployment needs foundRepair from InGameUI; bridge deployment and demolition
		// restrict the pick to pontoon segments and demolishable obstacles and skip the second
		// pass.
		bool deployBridgeMode = foundRepair && this.dragMode == GameInput.DragMode.Command && this.selectedCommand == UnitCommandType.DeployBridge;
		bool demolishMode = this.dragMode == GameInput.DragMode.Command && this.selectedCommand == UnitCommandType.Demolish;
		RaycastHit[] hits = Physics.RaycastAll(ray, 300f, layerMask);
		if (hits != null)
		{
			for (int i = 0; i < hits.Length; i++)
			{
				RaycastHit raycastHit = hits[i];
				GameObject hitObject = raycastHit.collider.gameObject;
				// Walks from the hit collider up the parent chain until it finds a living Unit.
				// Only the first living unit found on a chain is judged: it is either used or
				// skipped, and the walk stops after using it.
				while (hitObject)
				{
					Unit hitUnit = hitObject.GetComponent<Unit>();
					if (hitUnit && !hitUnit.isDead)
					{
						// Skipped: broken bridges unless repair is available, non-pontoons while
						// deploying bridges and non-obstacles while demolishing. In normal mode
						// anything but a building, bridge or zeppelin is skipped, and so are
						// capturable units that are not operational in this game mode.
						bool skip = (!foundRepair && hitUnit.IsRepairableBridge())
							|| (deployBridgeMode && !hitUnit.HasDeployablePontoonSegment())
							|| (demolishMode && !hitUnit.IsDemolishableObstacle())
							|| (!deployBridgeMode && !demolishMode && !hitUnit.IsBuilding() && !hitUnit.IsRepairableBridge() && !hitUnit.IsZeppelin())
							|| (hitUnit.IsCaptureable() && !hitUnit.IsOperationalInCurrentGameMode());
						if (!skip)
						{
							// A trench gets a fixed distance of 1 and is kept only if nothing
							// closer was found yet; other structures are measured along the ray.
							if (hitUnit.GetUnitType() == UnitType.Trench && bestDistance > 1f)
							{
								result = hitUnit;
								bestDistance = 1f;
							}
							else
							{
								this.CheckSelectionRayDistance(hitUnit, hitUnit.ServerPosition, ray, ref result, ref hitPoint, ref bestDistance);
							}
							break;
						}
					}
					hitObject = ((hitObject.transform.parent != null) ? hitObject.transform.parent.gameObject : null);
				}
			}
		}
		if (deployBridgeMode || demolishMode)
		{
			return result;
		}
		// Second pass: visible units that are not aircraft, buildings, bridges, trenches,
		// obstacles, engineers, owned or dead. Enemy units in smoke are skipped, meaning a
		// smokeAffectionTimer above 0 on a unit not owned by the local player.
		bestDistance = float.MaxValue;
		GameInput.profileGetTargetUnitForLoop.Begin();
		int j = 0;
		int count = MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits.Count;
		while (j < count)
		{
			Unit unit = MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits[j];
			if (unit.feedback.isVisibleByCamera)
			{
				if (unit.feedback.isVisibleByVisibilitySystem)
				{
					if (unit.prototype.type != UnitType.Aircraft && unit.prototype.type != UnitType.Building && unit.prototype.type != UnitType.Bridge && unit.prototype.type != UnitType.Trench && unit.prototype.type != UnitType.Obstacle)
					{
						if (!unit.HighlightableUnTargetable())
						{
							if (!unit.HasOwner() && !unit.isDead)
							{
								if (unit.prototype.subtype != Subtype.Engineer)
								{
									if (unit.state.player == MonoBehaviourSingleton<GameLogic>.instance.localPlayer || unit.state.smokeAffectionTimer <= 0f)
									{
										GameInput.profileCheckSelectionRayDistance.Begin();
										this.CheckSelectionRayDistance(unit, unit.ServerPosition, ray, ref result, ref hitPoint, ref bestDistance);
										GameInput.profileCheckSelectionRayDistance.End();
									}
								}
							}
						}
					}
				}
			}
			j++;
		}
		GameInput.profileGetTargetUnitForLoop.End();
		return result;
	}

	/// <summary>
	/// Keeps the unit if it is nearer to the ray than the current best. Units above the ray origin
	/// are ignored. A unit with a hit proxy must intersect the ray segment, 1500 units long on
	/// naval levels and 300 otherwise. Without a proxy, the unit's position must lie within 1 unit
	/// of the ray.
	/// </summary>
	private void CheckSelectionRayDistance(Unit unit, Vector3 pos, Ray targetRay, ref Unit bestUnit, ref Vector3 bestPoint, ref float bestDistance)
	{
		if (targetRay.origin.y < pos.y)
		{
			return;
		}
		float distance = float.MaxValue;
		Vector3 vector = pos;
		if (unit.feedback.hitProxy != null)
		{
			if (!unit.feedback.IntersectLine(targetRay.origin, targetRay.GetPoint((float)(MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel ? 1500 : 300)), out vector, out distance))
			{
				return;
			}
		}
		else
		{
			distance = Utils.DistanceToPoint(targetRay, pos);
			if (distance > 1f)
			{
				return;
			}
		}
		if (distance < bestDistance)
		{
			bestDistance = distance;
			bestUnit = unit;
			bestPoint = vector;
		}
	}

	/// <summary>
	/// Sends the armed command for a click at currentTerrainPos and targetUnit; nothing happens
	/// without a terrain hit. Unit-targeted cases fall back to ground versions or do nothing when
	/// no suitable unit is hovered. Shift queues the command, and the outline pulse at the end
	/// marks the targeted unit.
	/// </summary>
	internal void ExecuteSelectedCommand()
	{
		if (!this.rayCastSuccess)
		{
			return;
		}
		bool shiftPressed = (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.Joystick1Button4));
		CommandFlags shiftCommandFlag = (shiftPressed ? CommandFlags.EnqueueBack : CommandFlags.None);
		bool pulseTarget = this.targetUnit && this.targetUnit.IsTargetable();
		switch (this.selectedCommand)
		{
		case UnitCommandType.AttackMoveToPoint:
			if (this.targetUnit && this.targetUnit.IsAttackable())
			{
				pulseTarget = true;
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnit, this.targetUnit, shiftCommandFlag, false);
			}
			else
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackMoveToPoint, this.currentTerrainPos, shiftCommandFlag, false);
				MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			}
			break;
		// Directional attack-move is sent by the drag release path in ClientUpdate, so a click
		// does nothing here.
		case UnitCommandType.AttackMoveToPointWithDir:
			break;
		case UnitCommandType.AttackGround:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackGround, this.currentTerrainPos, shiftCommandFlag, false);
			MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			break;
		case UnitCommandType.AttackUnit:
			if (this.targetUnit && this.targetUnit.IsAttackable())
			{
				pulseTarget = true;
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnit, this.targetUnit, shiftCommandFlag, false);
			}
			break;
		// Special ammo attacks a hovered targetable unit, or else the ground point, carrying the
		// ammo flag either way.
		case UnitCommandType.AttackUnitWithAPCR:
			if (this.targetUnit && this.targetUnit.IsTargetable())
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnit, this.targetUnit, CommandFlags.APCRAttack | shiftCommandFlag, false);
			}
			else
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackGround, this.currentTerrainPos, CommandFlags.APCRAttack | shiftCommandFlag, false);
				MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			}
			break;
		case UnitCommandType.AttackUnitWithImprovedHE:
			if (this.targetUnit && this.targetUnit.IsTargetable())
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnit, this.targetUnit, CommandFlags.ImprovedHEAttack | shiftCommandFlag, false);
			}
			else
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackGround, this.currentTerrainPos, CommandFlags.ImprovedHEAttack | shiftCommandFlag, false);
				MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			}
			break;
		case UnitCommandType.AttackUnitWithFirepower2:
			if (this.targetUnit && this.targetUnit.IsTargetable())
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnit, this.targetUnit, CommandFlags.ImprovedFirePower2Attack | shiftCommandFlag, false);
			}
			else
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackGround, this.currentTerrainPos, CommandFlags.ImprovedFirePower2Attack | shiftCommandFlag, false);
				MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			}
			break;
		case UnitCommandType.AttackUnitWithGrenade:
			if (this.targetUnit && this.targetUnit.IsTargetable())
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnitWithGrenade, this.targetUnit, shiftCommandFlag, false);
			}
			else
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackGroundWithGrenade, this.currentTerrainPos, shiftCommandFlag, false);
				MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			}
			break;
		case UnitCommandType.AttackUnitWithSatchelCharge:
			if (this.targetUnit && this.targetUnit.IsTargetable())
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnitWithSatchelCharge, this.targetUnit, shiftCommandFlag, false);
			}
			else
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackGroundWithSatchelCharge, this.currentTerrainPos, shiftCommandFlag, false);
				MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			}
			break;
		case UnitCommandType.AttackUnitWithPanzersfaust:
			if (this.targetUnit && this.targetUnit.IsTargetable())
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnitWithPanzersfaust, this.targetUnit, shiftCommandFlag, false);
			}
			else
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackGroundWithPanzerfaust, this.currentTerrainPos, shiftCommandFlag, false);
				MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			}
			break;
		case UnitCommandType.AttackUnitWithGrenadeAT:
			if (this.targetUnit && this.targetUnit.IsTargetable())
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnitWithGrenadeAT, this.targetUnit, shiftCommandFlag, false);
			}
			else
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackGroundWithGrenadeAT, this.currentTerrainPos, shiftCommandFlag, false);
				MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			}
			break;
		// Loading is sent only if the target can store a selected unit; a blocked target sends
		// nothing. The tutorial events differ for buildings and ground vehicles.
		case UnitCommandType.LoadUnit:
			if (this.targetUnit)
			{
				bool isBlocked = false;
				if (InGameUI.CanTargetUnitStoreAnySelectedUnit(InGameUI.StorageOptions.DenyBlock, out isBlocked))
				{
					MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.LoadUnit, this.targetUnit, shiftCommandFlag, false);
					if (this.targetUnit.IsBuilding())
					{
						MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.SendSoldierIntoHouseMidcore, true);
					}
					else if (this.targetUnit.IsGroundVehicle())
					{
						MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.EnterGunsMidcore, true);
					}
				}
			}
			break;
		case UnitCommandType.Heal:
			if (this.targetUnit && this.targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) != Unit.UnitAlignment.Enemy)
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Heal, this.targetUnit, shiftCommandFlag, false);
			}
			break;
		case UnitCommandType.Repair:
			if (this.targetUnit && this.targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) != Unit.UnitAlignment.Enemy)
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Repair, this.targetUnit, shiftCommandFlag, false);
			}
			break;
		case UnitCommandType.DeployBridge:
			if (this.targetUnit && this.targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) != Unit.UnitAlignment.Enemy)
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.DeployBridge, this.targetUnit, shiftCommandFlag, false);
			}
			break;
		case UnitCommandType.FuelResupply:
			if (this.targetUnit && this.targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) != Unit.UnitAlignment.Enemy)
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.FuelResupply, this.targetUnit, shiftCommandFlag, false);
			}
			break;
		case UnitCommandType.AmmoResupply:
			if (this.targetUnit && this.targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) != Unit.UnitAlignment.Enemy)
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AmmoResupply, this.targetUnit, shiftCommandFlag, false);
			}
			break;
		case UnitCommandType.TransferSupply:
			if (this.targetUnit && this.targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) != Unit.UnitAlignment.Enemy)
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.TransferSupply, this.targetUnit, shiftCommandFlag, false);
			}
			break;
		case UnitCommandType.Demolish:
			if (this.targetUnit)
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Demolish, this.targetUnit, shiftCommandFlag, false);
			}
			break;
		case UnitCommandType.DigIn:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.DigIn, this.currentTerrainPos, shiftCommandFlag, false);
			MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			break;
		case UnitCommandType.Scatter:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Scatter, this.currentTerrainPos, shiftCommandFlag, false);
			break;
		case UnitCommandType.DeployHeavyGun:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.DeployHeavyGun, this.currentTerrainPos, this.GetHeavyMGDeployDirection(this.currentTerrainPos), shiftCommandFlag);
			MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			break;
		case UnitCommandType.UndeployHeavyGun:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UndeployHeavyGun, this.currentTerrainPos, shiftCommandFlag, false);
			break;
		case UnitCommandType.LayTNT:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.LayTNT, this.currentTerrainPos, shiftCommandFlag, false);
			MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			break;
		case UnitCommandType.LayMine:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.LayMine, this.currentTerrainPos, shiftCommandFlag, false);
			MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.LayingMineMidcore, true);
			break;
		case UnitCommandType.DisarmMine:
			if (this.targetUnit && this.targetUnit.prototype.type == UnitType.Mine)
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.DisarmMine, this.targetUnit, shiftCommandFlag, false);
			}
			break;
		case UnitCommandType.RequestTow:
			if (this.targetUnit)
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.RequestTow, this.targetUnit, shiftCommandFlag, false);
			}
			break;
		case UnitCommandType.RequestRescueTow:
			if (this.targetUnit)
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.RequestRescueTow, this.targetUnit, shiftCommandFlag, false);
			}
			break;
		// Moving onto a non-enemy unit that is neither a building nor an aircraft follows it;
		// otherwise the units move to the ground point.
		case UnitCommandType.MoveToPoint:
			if (this.targetUnit && this.targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) != Unit.UnitAlignment.Enemy && !this.targetUnit.IsBuilding() && this.targetUnit.GetUnitType() != UnitType.Aircraft)
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.FollowUnit, this.targetUnit, shiftCommandFlag, false);
			}
			else
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.MoveToPoint, this.currentTerrainPos, shiftCommandFlag, false);
				MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			}
			break;
		case UnitCommandType.BackMoveToPoint:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.BackMoveToPoint, this.currentTerrainPos, shiftCommandFlag, false);
			MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			break;
		// Turn uses GetCommandDirection, which in mouse mode is the angle from the drag start to
		// the cursor.
		case UnitCommandType.TurnToDir:
		{
			float commandDirection = this.GetCommandDirection();
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.TurnToDir, this.currentTerrainPos, commandDirection, shiftCommandFlag);
			MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			break;
		}
		case UnitCommandType.UnloadToPoint:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UnloadToPoint, this.currentTerrainPos, CommandFlags.None, false);
			MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.ExitBuildingMidcore, true);
			break;
		case UnitCommandType.AttackGroundWithSmokeGrenade:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackGroundWithSmokeGrenade, this.currentTerrainPos, shiftCommandFlag, false);
			MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			break;
		case UnitCommandType.AttackUnitWithRAM:
			if (this.targetUnit && this.targetUnit.IsGroundVehicle())
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnitWithRAM, this.targetUnit, shiftCommandFlag, false);
			}
			break;
		// A banzai charge on infantry charges that unit and passes true for the last argument.
		// With nothing hovered it charges toward the point. Hovering any other unit sends nothing.
		case UnitCommandType.AttackUnitWithBanzaiCharge:
			if (this.targetUnit && this.targetUnit.prototype.type == UnitType.Infantry)
			{
				pulseTarget = true;
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackUnitWithBanzaiCharge, this.targetUnit, shiftCommandFlag, true);
			}
			else if (!this.targetUnit)
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.AttackMoveWithBanzaiCharge, this.currentTerrainPos, shiftCommandFlag, false);
				MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			}
			break;
		case UnitCommandType.CallArtilleryStrike:
		{
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.CallArtilleryStrike, this.currentTerrainPos, 0f, shiftCommandFlag);
			Vector3[] artilleryTargetPoints = this.GetArtilleryTargetPoints(this.currentTerrainPos);
			for (int i = 0; i < artilleryTargetPoints.Length; i++)
			{
				Vector3 position = artilleryTargetPoints[i];
				MetaGameSingleton<InGameUI>.instance.CreateConfirmation(position);
			}
			break;
		}
		// The cursor point relative to the anchored unit is rotated by the negative of its current
		// yaw, giving the point in that unit's frame. intParam is 1 when the drag set a direction.
		case UnitCommandType.DeployFighter:
			if (this.firstTargetUnit)
			{
				Vector3 targetPoint = Quaternion.AngleAxis(-this.firstTargetUnit.ServerYaw.degrees, Vector3.up) * (this.currentTerrainPos - this.firstTargetUnit.ServerPosition);
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(new CommandQueue.Command
				{
					commandType = UnitCommandType.DeployFighter,
					targetUnitIdx = this.firstTargetUnit.serverUnit.unitIdx,
					targetPoint = targetPoint,
					flags = shiftCommandFlag,
					intParam = ((this.dragMode == GameInput.DragMode.CommandAttackTurnWithDir) ? 1 : 0)
				});
			}
			else
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.DeployFighter, this.currentTerrainPos, shiftCommandFlag, false);
			}
			MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			break;
		// The press offset saved with firstTargetUnit is turned into the unit's own frame using
		// the yaw saved at press time. Targets that are not carriers have their sideways x
		// component zeroed, so the release point lies on their centre line.
		case UnitCommandType.DeployBomber:
			if (this.firstTargetUnit)
			{
				Vector3 inputReleasePoint = Quaternion.AngleAxis(-this.firstTargetUnitServerYaw.degrees, Vector3.up) * this.firstTargetUnitHitPoint;
				if (this.firstTargetUnit.prototype.watercraftType != WatercraftType.AircraftCarrier)
				{
					inputReleasePoint.x = 0f;
				}
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(new CommandQueue.Command
				{
					commandType = UnitCommandType.DeployBomber,
					targetUnitIdx = this.firstTargetUnit.serverUnit.unitIdx,
					targetPoint = this.currentTerrainPos,
					inputReleasePoint = inputReleasePoint,
					flags = shiftCommandFlag,
					intParam = ((this.dragMode == GameInput.DragMode.CommandAttackTurnWithDir) ? 1 : 0)
				});
				MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			}
			else
			{
				this.ClearCommand(false);
			}
			break;
		// Reinforce is sent as a Repair command on a ground vehicle with the Reinforce flag added.
		case UnitCommandType.ReinforceUnit:
			if (this.targetUnit && this.targetUnit.IsGroundVehicle())
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Repair, this.targetUnit, CommandFlags.Reinforce | shiftCommandFlag, false);
			}
			break;
		case UnitCommandType.MedicineHeal:
			if (this.targetUnit && this.targetUnit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer) != Unit.UnitAlignment.Enemy)
			{
				// Medicine healing adds SuppressVoice on top of the queue flag.
				CommandFlags flags = shiftCommandFlag;
				flags |= CommandFlags.SuppressVoice;
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.MedicineHeal, this.targetUnit, flags, false);
			}
			break;
		case UnitCommandType.LaunchTorpedoes:
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.LaunchTorpedoes, this.currentTerrainPos, this.GetTorpedoLaunchDirection(this.currentTerrainPos), shiftCommandFlag);
			MetaGameSingleton<InGameUI>.instance.CreateConfirmation(this.currentTerrainPos);
			break;
		}
		if (pulseTarget)
		{
			this.targetUnit.feedback.PulseOutline();
		}
	}

	/// <summary>
	/// Casts from the camera through a screen point against the terrain, bridge and water layers,
	/// with no distance limit.
	/// </summary>
	private bool RayCast(Vector3 pos, out RaycastHit hit)
	{
		int layerMask = 1 << this.terrainLayer | 1 << this.bridgeLayer | 1 << this.waterLayer;
		Ray ray = CameraControl.main.ScreenPointToRay(pos);
		return Physics.Raycast(ray, out hit, float.PositiveInfinity, layerMask);
	}

	/// <summary>
	/// Box selection between the drag start (projected back to screen) and the cursor, using four
	/// planes through the camera and the box corners. In Select mode units inside are highlighted
	/// as a preview. Otherwise they are selected and pulse. Without Shift, units outside lose their
	/// highlight, and lose their selection too when not previewing.
	/// </summary>
	private void SelectUnits()
	{
		bool shiftPressed = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.Joystick1Button4);
		Vector3 startScreenPos = CameraControl.main.WorldToScreenPoint(this.terrainStartPos);
		Vector3 inputPosition = this.GetInputPosition();
		float minX = startScreenPos.x;
		float maxX = inputPosition.x;
		float minY = startScreenPos.y;
		float maxY = inputPosition.y;
		Utils.Sort<float>(ref minX, ref maxX);
		Utils.Sort<float>(ref minY, ref maxY);
		// Corner rays run in the order (minX,minY), (maxX,minY), (maxX,maxY), (minX,maxY). Each
		// plane is the cross product of two neighbouring rays in that order, so all four normals
		// share one winding and a point inside is on the same side of each plane.
		Ray ray = CameraControl.main.ScreenPointToRay(new Vector3(minX, minY, 0f));
		Ray ray2 = CameraControl.main.ScreenPointToRay(new Vector3(maxX, minY, 0f));
		Ray ray3 = CameraControl.main.ScreenPointToRay(new Vector3(maxX, maxY, 0f));
		Ray ray4 = CameraControl.main.ScreenPointToRay(new Vector3(minX, maxY, 0f));
		Plane plane = new Plane(Vector3.Cross(ray.direction, ray2.direction).normalized, ray.origin);
		Plane plane2 = new Plane(Vector3.Cross(ray2.direction, ray3.direction).normalized, ray2.origin);
		Plane plane3 = new Plane(Vector3.Cross(ray3.direction, ray4.direction).normalized, ray3.origin);
		Plane plane4 = new Plane(Vector3.Cross(ray4.direction, ray.direction).normalized, ray4.origin);
		foreach (Unit current in MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits)
		{
			if (!(current == null))
			{
				if (!current.IsCaptureable() && current.IsSelectable())
				{
					Vector3 vector = current.transform.position;
					// Aircraft are tested at their patrol position instead of their transform
					// position.
					if (current.prototype.type == UnitType.Aircraft)
					{
						vector = current.state.patrolPosition;
					}
					if (plane.GetSide(vector) && plane2.GetSide(vector) && plane3.GetSide(vector) && plane4.GetSide(vector))
					{
						if (this.dragMode == GameInput.DragMode.Select)
						{
							current.isHighlighted = true;
						}
						else
						{
							current.isSelected = true;
							current.feedback.PulseOutline();
						}
						continue;
					}
				}
				if (!shiftPressed)
				{
					current.isHighlighted = false;
					if (this.dragMode != GameInput.DragMode.Select)
					{
						current.isSelected = false;
					}
				}
			}
		}
	}

	/// <summary>
	/// Deselects all selected units, looping over a copy so the loop is unaffected if clearing
	/// isSelected changes selectedClientUnits.
	/// </summary>
	internal void DeselectUnits()
	{
		List<Unit> list = new List<Unit>(MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits);
		foreach (Unit current in list)
		{
			current.isSelected = false;
		}
	}

	/// <summary>
	/// Applies one frame of camera input from the controller or the keyboard and mouse. During the
	/// camera tutorials it first sends the tutorial event once the camera is within 20 units of the
	/// tutorial location (squared distance under 400).
	/// </summary>
	private void UpdateCameraInput()
	{
		if (!MonoBehaviourSingleton<TutorialSystemUI>.instance.eventSent && MonoBehaviourSingleton<TutorialSystemUI>.instance.currentTutorial >= TutorialType.CameraNavigationMidcore && MonoBehaviourSingleton<TutorialSystemUI>.instance.currentTutorial <= TutorialType.ShowStuffMidcore)
		{
			Location location = MonoBehaviourSingleton<GameLogic>.instance.locations[MonoBehaviourSingleton<TutorialSystemUI>.instance.param];
			float sqrMagnitude = (location.position - MonoBehaviourSingleton<CameraControl>.instance.position).sqrMagnitude;
			if (sqrMagnitude < Utils.Sqr(20f))
			{
				MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(MonoBehaviourSingleton<TutorialSystemUI>.instance.currentTutorial, true);
			}
		}
		if (MonoBehaviourSingleton<TutorialSystemUI>.instance.isCameraLocked || MonoBehaviourSingleton<PiePanelUI>.instance.isLeftStickLocked)
		{
			return;
		}
		Kite.Vec2 deltaPosition;
		float targetYaw;
		float deltaZoom;
		bool reset;
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
		{
			this.UpdateControllerCameraInput(out deltaPosition, out targetYaw, out deltaZoom, out reset);
		}
		else
		{
			this.UpdateKeyboardAndMouseCameraInput(out deltaPosition, out targetYaw, out deltaZoom, out reset);
		}
		CameraControl instance = MonoBehaviourSingleton<CameraControl>.instance;
		// Any pan stops following units and counts for the camera tutorial. Yaw is assigned as an
		// absolute value, while zoom is added as a delta.
		if (deltaPosition.x != 0f || deltaPosition.z != 0f)
		{
			instance.position += deltaPosition;
			MonoBehaviourSingleton<CameraControl>.instance.UnfollowUnits();
			MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.CameraNavigationMidcore, true);
		}
		instance.yaw = targetYaw;
		instance.zoomFactor += deltaZoom;
		if (reset)
		{
			instance.Reset();
		}
	}

	/// <summary>
	/// Mouse and keyboard camera input. The mouse mode setting decides which of the right and
	/// middle buttons pans and which rotates. The right button does its camera action only while no
	/// unit is selected, so with a selection it stays free for commands.
	/// </summary>
	private void UpdateKeyboardAndMouseCameraInput(out Kite.Vec2 deltaPosition, out float targetYaw, out float deltaZoom, out bool reset)
	{
		CameraControl instance = MonoBehaviourSingleton<CameraControl>.instance;
		FeedbackPrototype.CameraParams cameraParams = instance.cameraParams;
		bool startPan = false;
		bool holdPan = false;
		bool startRotate = false;
		bool holdRotate = false;
		bool hasSelection = MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits.Count > 0;
		switch (ControlSettings.cameraMouseInputMode)
		{
		case ControlSettings.CameraMouseInputMode.Normal:
			startPan = (Input.GetMouseButtonDown(1) && !hasSelection);
			holdPan = (Input.GetMouseButton(1) && !hasSelection);
			startRotate = Input.GetMouseButtonDown(2);
			holdRotate = Input.GetMouseButton(2);
			break;
		case ControlSettings.CameraMouseInputMode.Alternative:
			startPan = Input.GetMouseButtonDown(2);
			holdPan = Input.GetMouseButton(2);
			startRotate = (Input.GetMouseButtonDown(1) && !hasSelection);
			holdRotate = (Input.GetMouseButton(1) && !hasSelection);
			break;
		}
		deltaPosition = Kite.Vec2.zero;
		// A pan can't start during a rotate drag, and the reverse holds too. The start ground
		// point and both camera positions are captured.
		if (startPan && !this.isDraggingRotation)
		{
			MonoBehaviourSingleton<CameraControl>.instance.UnfollowUnits();
			this.mmbDragStartPosition = this.GetScreenPointOnTerrainOrY0Plane(this.GetInputPosition());
			this.mmbDragStartCameraPosition = instance.position;
			this.mmbDragStartCameraTransformPosition = instance.transform.position;
			this.isDraggingPosition = true;
		}
		// The camera transform is put back at its start position while the cursor's ground point
		// is measured, then restored. The camera is placed at start minus the cursor's ground
		// movement, so the point grabbed stays under the cursor.
		if (holdPan && this.isDraggingPosition)
		{
			Vector3 position = instance.transform.position;
			instance.transform.position = this.mmbDragStartCameraTransformPosition;
			Kite.Vec2 dragPosition = this.GetScreenPointOnTerrainOrY0Plane(this.GetInputPosition());
			instance.transform.position = position;
			instance.position = this.mmbDragStartCameraPosition - (dragPosition - this.mmbDragStartPosition);
		}
		else
		{
			this.isDraggingPosition = false;
			Kite.Vec2 keyboardDirection = Kite.Vec2.zero;
			if (KeyboardLayoutSchemes.GetKey(KeyboardCommand.ScrollLeft))
			{
				keyboardDirection -= instance.right;
			}
			if (KeyboardLayoutSchemes.GetKey(KeyboardCommand.ScrollRight))
			{
				keyboardDirection += instance.right;
			}
			if (KeyboardLayoutSchemes.GetKey(KeyboardCommand.ScrollDown))
			{
				keyboardDirection -= instance.forward;
			}
			if (KeyboardLayoutSchemes.GetKey(KeyboardCommand.ScrollUp))
			{
				keyboardDirection += instance.forward;
			}
			deltaPosition += keyboardDirection * (cameraParams.keyboardPanSpeed * ControlSettings.keyboardPanSensitivity);
			// Edge scrolling triggers within 5 pixels of a screen border and is off in the editor;
			// it adds to any keyboard scroll.
			if (!this.isDraggingPosition && !this.isDraggingRotation && !Application.isEditor)
			{
				float x = Input.mousePosition.x;
				float y = Input.mousePosition.y;
				Kite.Vec2 edgeDirection = Kite.Vec2.zero;
				if (x < 5f)
				{
					edgeDirection -= instance.right;
				}
				if (x >= (float)(Screen.width - 5))
				{
					edgeDirection += instance.right;
				}
				if (y < 5f)
				{
					edgeDirection -= instance.forward;
				}
				if (y >= (float)(Screen.height - 5))
				{
					edgeDirection += instance.forward;
				}
				float mousePanSpeed = cameraParams.mousePanSpeed * ControlSettings.mousePanSensitivity;
				deltaPosition += edgeDirection * mousePanSpeed;
			}
			// Keyboard and edge scrolling are scaled by the zoom level's pan multiplier and the
			// frame time. Pan drags set the camera position directly, so they leave deltaPosition
			// zero.
			deltaPosition *= instance.zoomParams.panSpeedMultiplier * Time.unscaledDeltaTime;
		}
		targetYaw = instance.yaw;
		if (startRotate && !this.isDraggingPosition)
		{
			this.isDraggingRotation = true;
		}
		if (holdRotate && this.isDraggingRotation)
		{
			// A rotate drag turns the camera by the horizontal mouse axis times the rotate speed.
			// Otherwise the rotate keys turn it at a fixed rate per second.
			targetYaw += Input.GetAxis("Mouse X") * cameraParams.mouseRotateSpeed;
		}
		else
		{
			this.isDraggingRotation = false;
			targetYaw = instance.yaw;
			if (KeyboardLayoutSchemes.GetKey(KeyboardCommand.RotateLeft))
			{
				targetYaw += cameraParams.keyboardRotateSpeed * Time.unscaledDeltaTime;
			}
			if (KeyboardLayoutSchemes.GetKey(KeyboardCommand.RotateRight))
			{
				targetYaw -= cameraParams.keyboardRotateSpeed * Time.unscaledDeltaTime;
			}
		}
		// Scrolling up zooms in: one tick up with mouseZoomTicks 4 gives deltaZoom -0.25.
		deltaZoom = -Input.mouseScrollDelta.y / instance.zoomParams.mouseZoomTicks;
		reset = KeyboardLayoutSchemes.GetKeyDown(KeyboardCommand.ResetCamera);
	}

	/// <summary>
	/// Ground point under a screen position. When the terrain raycast misses, the point where the
	/// camera ray crosses the plane y = 0 is used instead.
	/// </summary>
	private Vector3 GetScreenPointOnTerrainOrY0Plane(Vector3 screenPoint)
	{
		RaycastHit raycastHit;
		if (this.RayCast(screenPoint, out raycastHit))
		{
			return raycastHit.point;
		}
		float distance = 0f;
		Ray ray = CameraControl.main.ScreenPointToRay(screenPoint);
		new Plane(Vector3.up, 0f).Raycast(ray, out distance);
		return ray.origin + ray.direction * distance;
	}

	/// <summary>
	/// Gamepad camera input. The left stick pans, faster in minimap mode. The right stick rotates
	/// and zooms only while button 5 is held, and button 9 then resets the camera. Panning stops
	/// while the camera is locked or button 0 or 1 is held, except during a directional naval
	/// deploy drag.
	/// </summary>
	private void UpdateControllerCameraInput(out Kite.Vec2 deltaPosition, out float targetYaw, out float deltaZoom, out bool reset)
	{
		CameraControl instance = MonoBehaviourSingleton<CameraControl>.instance;
		FeedbackPrototype.CameraParams cameraParams = instance.cameraParams;
		deltaPosition = Kite.Vec2.zero;
		targetYaw = instance.yaw;
		deltaZoom = 0f;
		reset = false;
		bool button0Held = Input.GetKey(KeyCode.Joystick1Button0);
		bool button1Held = Input.GetKey(KeyCode.Joystick1Button1);
		bool button5Held = Input.GetKey(KeyCode.Joystick1Button5);
		bool keyDown = Input.GetKeyDown(KeyCode.Joystick1Button9);
		if ((this.isCameraLocked || button0Held || button1Held) && (this.dragMode != GameInput.DragMode.CommandAttackTurnWithDir || !UnitCommand.IsNavalDeployCommand(this.selectedCommand)))
		{
			return;
		}
		float panSpeed = MonoBehaviourSingleton<MiniMap>.instance.isInMinimapMode ? cameraParams.controllerPanSpeedMinimapMode : cameraParams.controllerPanSpeed;
		deltaPosition += instance.right * Input.GetAxis("HorizontalLS") * panSpeed;
		deltaPosition += instance.forward * Input.GetAxis("VerticalLS") * panSpeed;
		deltaPosition *= instance.zoomParams.panSpeedMultiplier * Time.unscaledDeltaTime;
		if (!button5Held)
		{
			return;
		}
		targetYaw += Input.GetAxis("HorizontalRS") * cameraParams.controllerRotateSpeed * Time.unscaledDeltaTime;
		deltaZoom = Input.GetAxis("VerticalRS") * instance.zoomParams.controllerZoomSpeed * Time.unscaledDeltaTime;
		if (keyDown)
		{
			reset = true;
		}
	}

	/// <summary>
	/// Screen position that drives the pointer: the controller cursor's transform in controller
	/// mode, otherwise the mouse.
	/// </summary>
	internal Vector3 GetInputPosition()
	{
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
		{
			return MetaGameSingleton<InGameUI>.instance.controllerCursor.transform.position;
		}
		return Input.mousePosition;
	}

	/// <summary>
	/// In controller mode the facing is the last left stick angle plus the camera yaw; with a mouse
	/// it is the angle from the drag start to the cursor.
	/// </summary>
	internal float GetCommandDirection()
	{
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
		{
			return MonoBehaviourSingleton<Controller>.instance.lastLStickAngle.degrees + MonoBehaviourSingleton<CameraControl>.instance.currentYawAngle.degrees;
		}
		return Kite.Angle.FromDir(this.currentTerrainPos - this.terrainStartPos).degrees;
	}

	/// <summary>
	/// Picks the facing for directional and attack-turn commands by command. Heavy guns, torpedoes
	/// and torpedo bombers use their own helpers; a torpedo bomber drag points from the cursor back
	/// to the start. Otherwise, a directional drag uses the drag direction (recon uses its
	/// default). A plain click takes the default direction for air support and artillery, and 0 for
	/// anything else.
	/// </summary>
	internal float GetCommandDirectionForCommandAttackTurn()
	{
		if (this.selectedCommand == UnitCommandType.DeployHeavyGun)
		{
			return this.GetHeavyMGDeployDirection(this.currentTerrainPos);
		}
		if (this.selectedCommand == UnitCommandType.LaunchTorpedoes)
		{
			return this.GetTorpedoLaunchDirection(this.currentTerrainPos);
		}
		if (this.selectedCommand == UnitCommandType.DeployTorpedoBomber)
		{
			if (this.dragStarted && this.IsActiveDraggingForNavalAirCraft())
			{
				return Kite.Angle.FromDir(this.terrainStartPos - this.currentTerrainPos).degrees;
			}
			return this.GetNavalTorpedoLaunchDirection(this.currentTerrainPos);
		}
		else
		{
			if (this.dragMode == GameInput.DragMode.CommandAttackTurnWithDir)
			{
				if (this.selectedCommand == UnitCommandType.CallRecon)
				{
					return this.GetDefaultAirstrikeDirection(this.terrainStartPos);
				}
				return this.GetCommandDirection();
			}
			else
			{
				if (this.selectedCommand == UnitCommandType.CallFighter || this.selectedCommand == UnitCommandType.CallTacBomber || this.selectedCommand == UnitCommandType.CallRecon || this.selectedCommand == UnitCommandType.CallHeavyBomber || this.selectedCommand == UnitCommandType.CallParatroopers)
				{
					return this.GetDefaultAirstrikeDirection(this.currentTerrainPos);
				}
				if (this.selectedCommand == UnitCommandType.CallArtilleryStrike)
				{
					return this.GetDefaultArtilleryStrikeDirection(this.currentTerrainPos);
				}
				return 0f;
			}
		}
	}

	/// <summary>
	/// Formation rows from the left stick's deflection: 0 when centred, otherwise 2 + 2 × round(3 ×
	/// magnitude). For example, 0.1 gives 2, 0.5 gives 6 and 1.0 gives 8.
	/// </summary>
	internal int GetMaxNumOfFormationRows()
	{
		float magnitude = MonoBehaviourSingleton<Controller>.instance.lStickDir.magnitude;
		if (magnitude == 0f)
		{
			return 0;
		}
		return 2 + 2 * (int)(3f * magnitude + 0.5f);
	}

	/// <summary>
	/// Default air strike heading from the local player; 0 when there is no local player.
	/// </summary>
	internal float GetDefaultAirstrikeDirection(Kite.Vec2 targetPoint)
	{
		float result = 0f;
		Player localPlayer = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();
		if (localPlayer)
		{
			result = localPlayer.GetDefaultAirstrikeDirection(targetPoint);
		}
		return result;
	}

	/// <summary>
	/// Default artillery heading: the angle from the artillery unit chosen by GetArtilleryInfo to
	/// the target point; 0 without a local player or artillery.
	/// </summary>
	internal float GetDefaultArtilleryStrikeDirection(Kite.Vec2 targetPoint)
	{
		float result = 0f;
		Player localPlayer = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();
		float weaponsOffset = 0f;
		int pointCount = 0;
		Unit artilleryInfo = (localPlayer == null) ? null : this.GetArtilleryInfo(ref pointCount, ref weaponsOffset);
		if (artilleryInfo != null)
		{
			Kite.Vec2 artilleryPosition = artilleryInfo.ServerPosition;
			result = Kite.Angle.FromDir(targetPoint - artilleryPosition).degrees;
		}
		return result;
	}

	/// <summary>
	/// Angle from the first selected aircraft carrier to the point; 0 when no carrier is selected.
	/// </summary>
	internal float GetNavalTorpedoLaunchDirection(Kite.Vec2 targetPoint)
	{
		float result = 0f;
		foreach (Unit current in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
		{
			if (current.prototype.watercraftType == WatercraftType.AircraftCarrier)
			{
				result = Kite.Angle.FromDir(targetPoint - current.ServerPosition).degrees;
				break;
			}
		}
		return result;
	}

	/// <summary>
	/// Facing from the centre of the selected units that still carry torpedoes toward the point.
	/// </summary>
	internal float GetTorpedoLaunchDirection(Kite.Vec2 targetPoint)
	{
		return this.GetFacingDirectionOfUnits(targetPoint, from u in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits
		where u.state.resources.ammoTorpedo > 0
		select u);
	}

	/// <summary>
	/// Centre of the selected units that have a heavy gun, taken over their server units.
	/// </summary>
	internal Vec2 GetHeavyMGCenterPos()
	{
		IEnumerable<ServerUnit> units = from ac in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits
		where ac.state.resources.heavyGun != HeavyGunType.None
		select ac.serverUnit;
		return UnitGroup.GetCenterPosOfUnits(units);
	}

	/// <summary>
	/// Heavy gun facing toward targetPoint. If targetPoint lies within 0.1 of the drag start (a
	/// release without dragging), the origin saved last time is used. Otherwise the origin is the
	/// drag start in directional mode, or the centre of the heavy gun units, and it is saved.
	/// Controller mode returns the stick angle plus camera yaw instead.
	/// </summary>
	internal float GetHeavyMGDeployDirection(Kite.Vec2 targetPoint)
	{
		float distance = Vector3.Distance(targetPoint, (Kite.Vec2)this.terrainStartPos);
		bool samePosition = distance < 0.1f;
		Debug.Log(this.dragMode);
		Vector3 startPosition;
		if (samePosition)
		{
			startPosition = this.lastHeavyMGTerrainStartPos;
		}
		else
		{
			startPosition = ((this.dragMode == GameInput.DragMode.CommandAttackTurnWithDir) ? this.terrainStartPos : (Vector3)this.GetHeavyMGCenterPos());
		}
		if (!samePosition)
		{
			this.lastHeavyMGTerrainStartPos = ((this.dragMode == GameInput.DragMode.CommandAttackTurnWithDir) ? this.terrainStartPos : (Vector3)this.GetHeavyMGCenterPos());
		}
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
		{
			return MonoBehaviourSingleton<Controller>.instance.lastLStickAngle.degrees + MonoBehaviourSingleton<CameraControl>.instance.currentYawAngle.degrees;
		}
		return Kite.Angle.FromDir((Kite.Vec2)((Vector3)targetPoint - startPosition)).degrees;
	}

	/// <summary>
	/// Angle from the average server position of the units to the point; 0 for an empty sequence.
	/// For example, units at (0,0) and (10,0) give the centre (5,0).
	/// </summary>
	internal float GetFacingDirectionOfUnits(Kite.Vec2 targetPoint, IEnumerable<Unit> units)
	{
		Kite.Vec2 center = Kite.Vec2.zero;
		int count = 0;
		float result = 0f;
		foreach (Unit current in units)
		{
			center += current.ServerPosition;
			count++;
		}
		if (count <= 0)
		{
			return result;
		}
		center /= (float)count;
		result = Kite.Angle.FromDir(targetPoint - center).degrees;
		return result;
	}

	/// <summary>
	/// Reads the local player's artillery list. pointCount becomes the list length and
	/// weaponsOffset the largest primary weapon scatter. The unit returned is the owner of the last
	/// unit with an owner, else the first unit with a weapon. It returns null when the list is
	/// missing or empty.
	/// </summary>
	private Unit GetArtilleryInfo(ref int pointCount, ref float weaponsOffset)
	{
		List<Unit> list = this.artilleryUnits[(int)MonoBehaviourSingleton<GameLogic>.instance.localPlayer];
		if (list != null && list.Count > 0)
		{
			pointCount = list.Count;
			float maxScatter = 0f;
			Unit result = null;
			for (int i = 0; i < pointCount; i++)
			{
				Unit unit = list[i];
				ClientWeapon primaryWeapon = (unit == null) ? null : unit.GetPrimaryWeapon();
				if (primaryWeapon != null)
				{
					maxScatter = Mathf.Max(maxScatter, primaryWeapon.Scatter);
					weaponsOffset = maxScatter;
					if (unit.ownerUnit != null)
					{
						result = unit.ownerUnit;
					}
					else if (result == null)
					{
						result = unit;
					}
				}
			}
			return result;
		}
		return null;
	}

	/// <summary>
	/// Scatter points for an artillery strike around centre. The strike angle is turned 90 degrees
	/// to whichever side the artillery's right vector points relative to the strike direction, and
	/// the points are spread along that line. Without artillery the result is the centre alone.
	/// </summary>
	private Vector3[] GetArtilleryTargetPoints(Vector3 centre)
	{
		Player localPlayer = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();
		int pointCount = 0;
		float weaponsOffset = 0f;
		Unit artilleryInfo = (localPlayer == null) ? null : this.GetArtilleryInfo(ref pointCount, ref weaponsOffset);
		if (artilleryInfo != null)
		{
			Kite.Angle angle = Kite.Angle.FromDegrees(this.GetCommandDirectionForCommandAttackTurn());
			Vec2 artilleryRight = Vec2.Rotate(Vec2.right, artilleryInfo.ServerYaw.degrees);
			Vec2 strikeForward = Vec2.Rotate(Vec2.forward, angle.degrees);
			if (Vec2.Dot(artilleryRight, strikeForward) < 0f)
			{
				angle += Kite.Angle.FromDegrees(90f);
			}
			else
			{
				angle -= Kite.Angle.FromDegrees(90f);
			}
			return Player.GetArtilleryTargetPoints(centre, angle.degrees, weaponsOffset, pointCount);
		}
		return new Vector3[]
		{
			centre
		};
	}

	/// <summary>
	/// Arms a ping or team request mode; outside multiplayer it does nothing.
	/// </summary>
	internal void SetPingDragMode(GameInput.DragMode dragMode)
	{
		if (!Multiplayer.instance.IsMultiplayerGame)
		{
			return;
		}
		this.ClearCommand(false);
		this.dragMode = dragMode;
	}

	/// <summary>
	/// Reads every hotkey once per frame. Most hotkeys arm a command with SetCommand, which waits
	/// for a target; others send an order to the selection straight away. Later hotkeys in the same
	/// frame override earlier armed ones, except in the air support chain, where the else-if order
	/// lets only one fire.
	/// </summary>
	private void UpdateKeyInput()
	{
		bool ctrlPressed = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
		bool shiftPressed = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
		if (KeyboardLayoutSchemes.GetKeyDown(KeyboardCommand.Signal))
		{
			this.SetPingDragMode(GameInput.DragMode.Ping);
		}
		if (KeyboardLayoutSchemes.GetKeyDown(KeyboardCommand.SignalAttack))
		{
			this.SetPingDragMode(GameInput.DragMode.PingAttack);
		}
		if (KeyboardLayoutSchemes.GetKeyDown(KeyboardCommand.SignalDefense))
		{
			this.SetPingDragMode(GameInput.DragMode.PingDefense);
		}
		if (MonoBehaviourSingleton<MinimapHelpRequestUI>.instance.IsAvailable && KeyboardLayoutSchemes.GetKeyDown(KeyboardCommand.MinorRequest))
		{
			MonoBehaviourSingleton<MinimapHelpRequestUI>.instance.OnMinorAIHelpRequestButtonPressed();
		}
		if (MonoBehaviourSingleton<MinimapHelpRequestUI>.instance.IsAvailable && KeyboardLayoutSchemes.GetKeyDown(KeyboardCommand.MajorRequest))
		{
			MonoBehaviourSingleton<MinimapHelpRequestUI>.instance.OnMajorAIHelpRequestButtonPressed();
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.FighterButton) && MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().CanCallAirSupport(AircraftType.Fighter, false))
		{
			this.SetCommand(UnitCommandType.CallFighter);
		}
		else if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.TacBomberButton) && MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().CanCallAirSupport(AircraftType.TacBomber, false))
		{
			this.SetCommand(UnitCommandType.CallTacBomber);
		}
		else if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.ReconButton) && MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().CanCallAirSupport(AircraftType.Recon, false))
		{
			this.SetCommand(UnitCommandType.CallRecon);
		}
		else if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.HeavyBomberButton) && MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().CanCallAirSupport(AircraftType.HeavyBomber, false))
		{
			this.SetCommand(UnitCommandType.CallHeavyBomber);
		}
		else if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.ParatrooperPlaneButton) && MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().CanCallAirSupport(AircraftType.ParatrooperPlane, false))
		{
			this.SetCommand(UnitCommandType.CallParatroopers);
		}
		else if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.ArtilleryButton) && MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().CanCallArtilleryStrike())
		{
			this.SetCommand(UnitCommandType.CallArtilleryStrike);
		}
		else if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.ArtilleryBarrageButton) && MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().CanCallArtilleryBarrage())
		{
			this.SetCommand(UnitCommandType.CallArtilleryStrike);
		}
		// Quick save and quick load are blocked in challenges and multiplayer; a save key in the
		// same frame takes precedence over load.
		if (KeyboardLayoutSchemes.GetKeyDown(KeyboardCommand.QuickSave))
		{
			if (MetaGameSingleton<MetaGame>.instance.currentChallenge == ChallengeType.None && !Multiplayer.instance.IsMultiplayerGame)
			{
				MonoBehaviourSingleton<GameLogic>.instance.SaveGame(SaveGameSerializer.GetQuickSaveLoadParam(), false);
			}
		}
		else if (KeyboardLayoutSchemes.GetKeyDown(KeyboardCommand.QuickLoad) && MetaGameSingleton<MetaGame>.instance.currentChallenge == ChallengeType.None && !Multiplayer.instance.IsMultiplayerGame)
		{
			// Quick load reads only the save's header to check that its mission is available.
			// Missing files, unreadable headers and unavailable content each show their own error
			// dialog instead of loading.
			string filename = ((SaveGameSerializer.LoadParamFilename)SaveGameSerializer.GetQuickSaveLoadParam()).filename;
			if (File.Exists(filename))
			{
				SaveGameSerializer.SavedGameInfo savedGameInfo = null;
				using (FileStream fileStream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					using (BinaryReader binaryReader = new BinaryReader(fileStream))
					{
						savedGameInfo = SaveGameSerializer.SavedGameInfo.Deserialize(binaryReader);
					}
				}
				if (savedGameInfo != null)
				{
					if (!AssetBundleManager.IsSceneAvailableInAssetBundles(savedGameInfo.mission))
					{
						MetaGameSingleton<InGameUI>.instance.ErrorMessageDialog("ContentUnavailable");
					}
					else
					{
						MetaGameSingleton<InGameUI>.instance.DisableCursorUpdate();
						MetaGameSingleton<MetaGame>.instance.LoadGame(SaveGameSerializer.GetQuickSaveLoadParam());
					}
				}
				else
				{
					MetaGameSingleton<InGameUI>.instance.ErrorMessageDialog("SaveIncompatiblePopup");
				}
			}
			else
			{
				MetaGameSingleton<InGameUI>.instance.ErrorMessageDialog("NoQuickSave");
			}
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.StopButton))
		{
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Stop);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.MoveButton))
		{
			this.SetCommand(UnitCommandType.MoveToPoint);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.RotateButton))
		{
			this.SetCommand(UnitCommandType.TurnToDir);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.AttackGroundButton))
		{
			this.SetCommand(UnitCommandType.AttackGround);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.AttackButton))
		{
			this.SetCommand(UnitCommandType.AttackMoveToPoint);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.FocusTargetButton))
		{
			this.SetCommand(UnitCommandType.AttackUnit);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.LayButton))
		{
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.SetBaseLay);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.StandButton))
		{
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.SetBaseStand);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.BackMoveButton))
		{
			this.SetCommand(UnitCommandType.BackMoveToPoint);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.UnloadPassengersButton))
		{
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UnloadPassengers);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.UnloadAllButton))
		{
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UnloadAllUnit);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.LoadButton))
		{
			this.SetCommand(UnitCommandType.LoadUnit);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.OpenHatchButton))
		{
			MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.TipSkillHardcore, true);
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.OpenHatch);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.CloseHatchButton))
		{
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.CloseHatch);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.UnloadToPointButton))
		{
			this.SetCommand(UnitCommandType.UnloadToPoint);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.DetonateTNTButton))
		{
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.DetonateTNT);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.RAMButton))
		{
			this.SetCommand(UnitCommandType.AttackUnitWithRAM);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.BanzaiChargeButton))
		{
			this.SetCommand(UnitCommandType.AttackUnitWithBanzaiCharge);
		}
		// Fortify toggles per selected unit owned by the local player: fortified units send
		// ClearFortified and units that can fortify send SetFortified. One command is issued per
		// matching unit.
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.FortifiedButton))
		{
			foreach (Unit current in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
			{
				if (current.state.player != MonoBehaviourSingleton<GameLogic>.instance.localPlayer)
				{
					continue;
				}
				Unit.UnitAlignment unitAlignment = current.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
				if (unitAlignment == Unit.UnitAlignment.Enemy)
				{
					continue;
				}
				if (current.state.isFortified || current.state.isFortifiedBunker)
				{
					MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.ClearFortified);
				}
				else if (current.CanHaveFortification())
				{
					MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.SetFortified);
				}
			}
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.DigInButton))
		{
			this.SetCommand(UnitCommandType.DigIn);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.ScatterButton))
		{
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Scatter);
		}
		// buttonsStucked[1] selects which state to send: set means SetDefensive, clear means
		// SetOffensive.
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.OffensiveButton))
		{
			if (MetaGameSingleton<InGameUI>.instance.buttonsStucked[1])
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.SetDefensive);
			}
			else
			{
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.SetOffensive);
			}
			MonoBehaviourSingleton<TutorialSystemUI>.instance.SendEvent(TutorialType.FireAtWillHardcore, true);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.SmokeGrenadeTank))
		{
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UseSmokeGrenade);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.SmokeGrenadeSoldier))
		{
			this.SetCommand(UnitCommandType.AttackGroundWithSmokeGrenade);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.AmmoResupplyButton))
		{
			this.SetCommand(UnitCommandType.AmmoResupply);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.HealingButton))
		{
			this.SetCommand(UnitCommandType.Heal);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.MedicineHealButton))
		{
			this.SetCommand(UnitCommandType.MedicineHeal);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.MedkitButton))
		{
			this.SetCommand(UnitCommandType.MedicineHeal);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.RepairButton))
		{
			this.SetCommand(UnitCommandType.Repair);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.DeployFighterButton) && this.IsNavalDeployerOffCooldown())
		{
			this.SetCommand(UnitCommandType.DeployFighter);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.BridgeDeployButton))
		{
			this.SetCommand(UnitCommandType.DeployBridge);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.TransferSupplyButton))
		{
			this.SetCommand(UnitCommandType.TransferSupply);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.LaunchTorpedoButton) && this.IsModuleOffCooldown(InGameUI.CommandButtonType.LaunchTorpedoButton))
		{
			this.SetCommand(UnitCommandType.LaunchTorpedoes);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.FlakBarrageButton) && this.IsModuleOffCooldown(InGameUI.CommandButtonType.FlakBarrageButton))
		{
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.StartFlakBarrage);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.SatchelChargeButton))
		{
			this.SetCommand(UnitCommandType.AttackUnitWithSatchelCharge);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.PanzerfaustButton))
		{
			this.SetCommand(UnitCommandType.AttackUnitWithPanzersfaust);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.GrenadeATButton))
		{
			this.SetCommand(UnitCommandType.AttackUnitWithGrenadeAT);
		}
		// For each selected own unit, an active DeployHeavyGun order triggers Stop; otherwise the
		// heavy gun command is armed for placement.
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.DeployHeavyGunButton))
		{
			foreach (Unit current2 in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
			{
				if (current2.state.player != MonoBehaviourSingleton<GameLogic>.instance.localPlayer)
				{
					continue;
				}
				Unit.UnitAlignment unitAlignment2 = current2.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
				if (unitAlignment2 == Unit.UnitAlignment.Enemy)
				{
					continue;
				}
				if (current2.serverUnit.currentCommand != null && current2.serverUnit.currentCommand.commandType == UnitCommandType.DeployHeavyGun)
				{
					MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.Stop);
				}
				else
				{
					this.SetCommand(UnitCommandType.DeployHeavyGun);
				}
			}
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.UndeployHeavyGunButton))
		{
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UndeployHeavyGun);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.LayTNTButton))
		{
			this.SetCommand(UnitCommandType.LayTNT);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.DisarmMineButton))
		{
			this.SetCommand(UnitCommandType.DisarmMine);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.LayMineButton))
		{
			this.SetCommand(UnitCommandType.LayMine);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.LayMine2Button))
		{
			this.SetCommand(UnitCommandType.LayMine);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.SeaMineButton))
		{
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.LayMine, this.currentTerrainPos, shiftPressed ? CommandFlags.EnqueueBack : CommandFlags.None, false);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.DemolishButton))
		{
			this.SetCommand(UnitCommandType.Demolish);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.FuelResupplyButton))
		{
			this.SetCommand(UnitCommandType.FuelResupply);
		}
		// A stuck tow button sends Tow straight away, queued when Shift is held; otherwise
		// RequestTow is armed and waits for a target. The rescue tow buttons below follow the same
		// pattern.
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.TowButton) || KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.RequestTowButton))
		{
			InGameUI.CommandButtonType towButtonType = KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.TowButton) ? InGameUI.CommandButtonType.TowButton : InGameUI.CommandButtonType.RequestTowButton;
			bool towStuck = MetaGameSingleton<InGameUI>.instance.buttonsStucked[(int)towButtonType];
			UnitCommandType towCommand = towStuck ? UnitCommandType.Tow : UnitCommandType.RequestTow;
			if (towStuck)
			{
				CommandFlags flags = shiftPressed ? CommandFlags.EnqueueBack : CommandFlags.None;
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(towCommand, flags);
			}
			else
			{
				this.SetCommand(towCommand);
			}
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.RescueTowButton) || KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.RequestRescueTowButton))
		{
			InGameUI.CommandButtonType rescueButtonType = KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.RescueTowButton) ? InGameUI.CommandButtonType.RescueTowButton : InGameUI.CommandButtonType.RequestRescueTowButton;
			bool rescueStuck = MetaGameSingleton<InGameUI>.instance.buttonsStucked[(int)rescueButtonType];
			UnitCommandType rescueCommand = rescueStuck ? UnitCommandType.RescueTow : UnitCommandType.RequestRescueTow;
			if (rescueStuck)
			{
				CommandFlags flags2 = shiftPressed ? CommandFlags.EnqueueBack : CommandFlags.None;
				MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(rescueCommand, flags2);
			}
			else
			{
				this.SetCommand(rescueCommand);
			}
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.DeployBomberButton) && this.IsNavalDeployerOffCooldown())
		{
			this.SetCommand(UnitCommandType.DeployBomber);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.AttackWithFirepower2Button))
		{
			this.SetCommand(UnitCommandType.AttackUnitWithFirepower2);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.AttackWithAPCRButton))
		{
			this.SetCommand(UnitCommandType.AttackUnitWithAPCR);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.AttackWithImprovedHEButton))
		{
			this.SetCommand(UnitCommandType.AttackUnitWithImprovedHE);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.GrenadeButton))
		{
			this.SetCommand(UnitCommandType.AttackUnitWithGrenade);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.DeployTorpedoBomberButton) && this.IsNavalDeployerOffCooldown())
		{
			this.SetCommand(UnitCommandType.DeployTorpedoBomber);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.FragGrenadesButton))
		{
			this.SetCommand(UnitCommandType.AttackUnitWithGrenade);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.ReinforceButton))
		{
			this.SetCommand(UnitCommandType.ReinforceUnit);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.EmergencySuppliesButton))
		{
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UseEmergencySupplies);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.MedkitButton))
		{
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UseMedkit);
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.RepairkitButton))
		{
			MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.UseRepairkit);
		}
		// Factory hotkeys buy the unit in the matching slot: the slot is the offset from
		// FactoryButton01, so the third factory button buys slot 2. Buttons on cooldown are
		// ignored.
		for (InGameUI.CommandButtonType commandButtonType = InGameUI.CommandButtonType.FactoryButton01; commandButtonType < InGameUI.CommandButtonType.FactoryCancelButton; commandButtonType++)
		{
			if (KeyboardLayoutSchemes.GetHotkeyDown(commandButtonType))
			{
				InGameUI.CommandButton button = MetaGameSingleton<InGameUI>.instance.GetButton(commandButtonType);
				if (button != null && !button.cooldown.enabled)
				{
					int param = (int)(commandButtonType - InGameUI.CommandButtonType.FactoryButton01);
					MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.BuyUnit, (int)MonoBehaviourSingleton<GameLogic>.instance.localPlayer, param);
				}
			}
		}
		if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.FactoryCancelButton))
		{
			this.SetCommand(UnitCommandType.CancelBuying);
		}
		else if (KeyboardLayoutSchemes.GetHotkeyDown(InGameUI.CommandButtonType.FactoryConfirmButton))
		{
			this.SetCommand(UnitCommandType.ConfirmBuying);
		}
		this.UpdatePauseInput();
		// Number keys select control groups: 1 to 9 map to groups 0 to 8 and 0 maps to group 9. At
		// most one key is handled per frame.
		for (KeyCode keyCode = KeyCode.Alpha0; keyCode <= KeyCode.Alpha9; keyCode++)
		{
			if (Input.GetKeyDown(keyCode))
			{
				int groupIndex = (int)(keyCode - KeyCode.Alpha0) - 1;
				if (groupIndex < 0)
				{
					groupIndex = 9;
				}
				MonoBehaviourSingleton<ControlGroupUI>.instance.SelectUnitGroup((ControlGroupID)groupIndex);
				break;
			}
		}
		// A downward D-pad push selects the next subgroup once; the latch holds until the axis
		// returns to 0.
		float axis = Input.GetAxis("DPadY");
		if (this.lockDPad)
		{
			if (axis == 0f)
			{
				this.lockDPad = false;
			}
		}
		else if (axis < 0f)
		{
			this.lockDPad = true;
			MonoBehaviourSingleton<InfoPanelUI>.instance.SelectNextSubGroup();
		}
		if (KeyboardLayoutSchemes.GetKeyDown(KeyboardCommand.SubselectGeneral))
		{
			if (shiftPressed)
			{
				MonoBehaviourSingleton<InfoPanelUI>.instance.SelectPrevSubGroup();
			}
			else
			{
				MonoBehaviourSingleton<InfoPanelUI>.instance.SelectNextSubGroup();
			}
		}
		// Enter or gamepad button 6 opens chat when chat is enabled, the UI canvas is shown and
		// another player is connected. Shift (or Alt on a controller) chooses all-chat over team
		// chat.
		if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Joystick1Button6))
		{
			if (MetaGameSingleton<MetaGame>.instance.chatEnabled && MetaGameSingleton<InGameUI>.instance.canvas.enabled && Multiplayer.instance.IsAnotherPlayerConnected)
			{
				bool chatToAll = MonoBehaviourSingleton<Controller>.instance.isControllerMode ? this.altKeyPressed : shiftPressed;
				MonoBehaviourChatUISingleton<InGameChatUI>.instance.SetChatMode(chatToAll ? ChatType.All : ChatType.Team);
			}
		}
		if (ctrlPressed && Input.GetKeyDown(KeyCode.W))
		{
			MetaGameSingleton<InGameUI>.instance.SelectNextHideState();
		}
		this.UpdateDebugInput();
	}

	private void UpdateDebugInput()
	{
	}

	/// <summary>
	/// True as soon as any selected unit has a naval deployer with both shot and reload progress at
	/// 0.
	/// </summary>
	private bool IsNavalDeployerOffCooldown()
	{
		ClientWeapon clientWeapon = null;
		using (HashSet<Unit>.Enumerator enumerator = MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				Unit current = enumerator.Current;
				clientWeapon = current.GetWeapon(GunnerType.NavalDeployer);
				if (clientWeapon != null && clientWeapon.state.shotProgress == 0f && clientWeapon.state.reloadProgress == 0f)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// False when any module of a selected ship has the relevant weapon (manual flak or the primary
	/// weapon) mid-shot or reloading; true otherwise, including when no module is found.
	/// </summary>
	private bool IsModuleOffCooldown(InGameUI.CommandButtonType cmdBtnType)
	{
		ClientWeapon clientWeapon = null;
		bool result = true;
		foreach (Unit current in MonoBehaviourSingleton<GameLogic>.instance.controllableClientUnits)
		{
			if (current.IsModule() && !(current.ownerUnit == null))
			{
				if (current.ownerUnit.isSelected)
				{
					if (cmdBtnType == InGameUI.CommandButtonType.FlakBarrageButton)
					{
						clientWeapon = current.GetWeapon(WeaponType.ManualFlak);
					}
					else if (cmdBtnType == InGameUI.CommandButtonType.LaunchTorpedoButton)
					{
						clientWeapon = current.GetPrimaryWeapon();
					}
					if (clientWeapon != null)
					{
						if (clientWeapon.state.shotProgress != 0f || clientWeapon.state.reloadProgress != 0f)
						{
							result = false;
						}
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Escape resumes from the menu, or cancels an armed command or drag, or otherwise opens the
	/// menu. A cancel with the right button held locks that button so its release issues nothing.
	/// </summary>
	private void UpdatePauseInput()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			MetaGameSingleton<InGameUI>.instance.ShowUI(true);
			if (MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.InGameMenu)
			{
				MonoBehaviourSingleton<InGameMenuUI>.instance.ResumeButtonEvent();
			}
			else if (this.dragMode != GameInput.DragMode.None || this.selectedCommand != UnitCommandType.Stop)
			{
				this.selectedCommand = UnitCommandType.Stop;
				this.ClearCommand(false);
				if (Input.GetMouseButton(1))
				{
					this.isRightButtonLocked = true;
				}
			}
			else
			{
				MetaGameSingleton<InGameUI>.instance.OpenIngameMenu();
			}
		}
		if (MonoBehaviourSingleton<TutorialSystemUI>.instance.isPopupActive)
		{
			return;
		}
		// Pause toggles only with no other player connected, during gameplay, and while no
		// tutorial popup is shown.
		bool pausePressed = !Multiplayer.instance.IsAnotherPlayerConnected && (KeyboardLayoutSchemes.GetKeyDown(KeyboardCommand.PauseMode) || Input.GetKeyDown(KeyCode.Joystick1Button6));
		if (!pausePressed)
		{
			return;
		}
		if (MetaGameSingleton<MetaGame>.instance.gameState != MetaGame.GameState.GamePlay)
		{
			return;
		}
		if (MetaGameSingleton<MetaGame>.instance.isPaused)
		{
			MetaGameSingleton<MetaGame>.instance.ResumeGame();
		}
		else
		{
			MetaGameSingleton<MetaGame>.instance.PauseGame(false);
			// The next ClientUpdate is skipped so that the pausing input isn't also handled as
			// game input.
			this.skipNextUpdateBecauseOfUIEvent = true;
		}
	}

	/// <summary>
	/// Sends a map ping at the minimap camera, the minimap hover point or the terrain point. Pings
	/// closer than 0.5 seconds apart just cancel the mode. Five pings are allowed per 2 second
	/// window; the sixth attempt moves the window start 10 seconds ahead, blocking pings for about
	/// 12 seconds.
	/// </summary>
	internal void SendMinimapWarning(MinimapWarningType type)
	{
		bool minimapHit = MetaGameSingleton<InGameUI>.instance.CheckMinimapHit();
		bool pingedTooRecently = Time.unscaledTime - this.lastPingTime < 0.5f;
		if (pingedTooRecently)
		{
			this.ClearCommand(false);
			return;
		}
		this.lastPingTime = Time.unscaledTime;
		bool pingWindowExpired = Time.unscaledTime - this.minimapPingTime > 2f;
		if (pingWindowExpired)
		{
			this.minimapPingTime = Time.unscaledTime;
			this.minimapPingCounter = 0;
		}
		if (this.minimapPingCounter < 5)
		{
			Vector3 position = new Vector3();
			if (MonoBehaviourSingleton<MiniMap>.instance.isInMinimapMode)
			{
				position = MonoBehaviourSingleton<CameraControl>.instance.position;
			}
			else if (minimapHit)
			{
				position = MonoBehaviourSingleton<MiniMap>.instance.GetWorldPositionFromMousePosition();
			}
			else
			{
				position = this.currentTerrainPos;
			}
			Multiplayer.instance.SendMinimapWarningMessage(type, position, MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
			// After a ping the left button is locked until released, so the same click doesn't
			// also select or command.
			this.isLeftButtonLocked = true;
			this.ClearCommand(false);
		}
		else if (this.minimapPingCounter == 5)
		{
			this.minimapPingTime = Time.unscaledTime + 10f;
		}
		this.minimapPingCounter++;
	}

	/// <summary>
	/// Empties a player's artillery list, allocating it first if needed.
	/// </summary>
	internal void ResetArtilleryUnits(PlayerId player)
	{
		if (this.artilleryUnits[(int)player] == null)
		{
			this.artilleryUnits[(int)player] = new List<Unit>();
		}
		this.artilleryUnits[(int)player].Clear();
	}

	/// <summary>
	/// Registers an artillery unit for a player, allocating the list on first use; adding the same
	/// unit twice stores it twice.
	/// </summary>
	internal void OnAddArtilleryUnitEvent(PlayerId player, Unit unit)
	{
		if (this.artilleryUnits[(int)player] == null)
		{
			this.artilleryUnits[(int)player] = new List<Unit>();
		}
		this.artilleryUnits[(int)player].Add(unit);
	}

	/// <summary>
	/// The star count is swapped for the current victory star number while the results screen is
	/// shown, and the saved value is written back afterwards.
	/// </summary>
	internal void Victory()
	{
		int star = MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission].star;
		MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission].star = MonoBehaviourSingleton<MissionHelper>.instance.GetCurrentVictoryStarNumber();
		bool easyModeSelected = MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission].easyModeSelected;
		MonoBehaviourSingleton<ResultsMenuUI>.instance.Show(MetaGame.GameState.Victory, easyModeSelected);
		MetaGameSingleton<PlayerProfile>.instance.missionProgress[(int)MetaGameSingleton<MetaGame>.instance.currentMission].star = star;
	}
}
