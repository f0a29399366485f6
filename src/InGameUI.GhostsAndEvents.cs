/*
 * Draws the in-game previews and feedback for a level, and handles the panel and button events of
 * the in-game UI. UpdateGhost rebuilds movement ghosts every frame from GameInput's selected
 * command, drag mode and cursor terrain position, and shows them through MovementGroup on the
 * terrain's ghost block map. Queued group commands are kept in groupCommandQueueFeedbacks.
 * InsertQueuedGroupCommand pushes records at the front and the two removal methods trim them,
 * disposing of the mesh and decals once a group empties. UpdateGroupCommandQueueFeedback turns
 * each selected group into a polyline drawn by DrawGroupCommandQueueLines. The rest reacts to
 * support events, pause state, prestige, multiplayer status and menu buttons, mostly by reading
 * shared singletons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Kite;


// -- InGameUI --
//  Initializes and updates all the UI panels when playing a level

public partial class InGameUI : MetaGameSingleton<InGameUI> {

#region glow UI
	/// <summary>
	/// Builds an UnloadToPoint command aimed at the cursor's terrain position and collects the
	/// server-side unit behind each selected client unit. It has LandingGroup create ghosts for
	/// them on the ghost block map, then shows them at full strength (1f).
	/// </summary>
	void DrawWatercraftLandingGhosts()
	{
		UnitCommand command = new UnitCommand(UnitCommandType.UnloadToPoint){
			targetPoint = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos
		};

		List<ServerUnit> serverUnits = new List<ServerUnit>();
		foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits) {
			serverUnits.Add(unit.serverUnit);
		}

		MovementGroup movementGroup = LandingGroup.CreateLandingGhosts(serverUnits, command, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.blockMapForGhost);
		movementGroup.ShowGhostMembers(1f);
	}

	void UpdateGhost () {
		// The flag is cleared right after drawing, so each request draws the landing ghosts for a
		// single frame.
		if (needWatercraftLandingGhosts)
		{
			DrawWatercraftLandingGhosts();
			needWatercraftLandingGhosts = false;
		}
		
		commandGhostHandler.ProcessStaticGhostByCommand();
		
		// The foxhole ghost is drawn before the block-map check below, so it still appears when no
		// ghost block map exists.
		if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DigIn && CanDig())
		{
			Ghost.DrawGhost(DamageSystemPrototype.instance.deployableFoxholePrototype, MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos, 0f, ghostMaterial, null);
		}

		// Everything after this point needs the ghost block map, including the fading of earlier
		// ghosts.
		if (MonoBehaviourSingletonEditMode<TerrainManager>.Instance.blockMapForGhost == null) {
			return;
		}

		// command like landing, anti navy...
		if (UnitCommand.IsExternalSupportCommand(MonoBehaviourSingleton<GameInput>.instance.selectedCommand) ||
			UnitCommand.IsNavalDeployCommand(MonoBehaviourSingleton<GameInput>.instance.selectedCommand)){
			return;
		}

		// Iterates backwards so RemoveAt does not skip entries. Lifetime drops by unscaled delta
		// time, so ghosts keep fading while time scale is zero. Strength is lifeTime / 0.5; for
		// example, 0.25 s left shows at 0.5. Entries only age on frames that get past the returns
		// above.
		for (int i = ghostInfos.Count - 1; i >= 0; i--) {
			GhostInfo ghostInfo = ghostInfos[i];
			ghostInfo.lifeTime -= Time.unscaledDeltaTime;
			if (ghostInfo.lifeTime < 0.0f) {
				ghostInfos.RemoveAt(i);
			}
			else {
				ghostInfo.group.ShowGhostMembers(ghostInfo.lifeTime / 0.5f);
			}
		}

		// These drag modes mean the player is dragging out a facing direction, not just a
		// destination.
		bool isLocating = MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.CommandMoveTurn ||
			MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.CommandTurn ||
			MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.CommandAttackTurnWithDir;

		bool isTurning = MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.Command && MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.TurnToDir;
		bool isSpearheadNavalMove = MonoBehaviourSingleton<GameInput>.instance.altKeyPressed && MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel;

		// Heavy gun placement previews only while CheckUIHit returns false.
		bool isHeavyGunDeploy = !CheckUIHit() && MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.DeployHeavyGun;

		// Ghosts are drawn only with the move cursor or in one of the modes above; any other
		// cursor shows none.
		if (cursorState != CursorState.Move && !isLocating && !isTurning && !isSpearheadNavalMove && !isHeavyGunDeploy) {
			return;
		}

		// don't show ghost when hovering over an enemy unit
		if (cursorState == CursorState.Move && MonoBehaviourSingleton<GameInput>.instance.targetUnit != null && !isHeavyGunDeploy) {
			return;
		}

		profileGhost.Begin();
		UnitCommandType commandType;
		// Only BackMoveToPoint is kept; every other selected command previews as a plain
		// MoveToPoint, unless the locating branch below overrides it.
		if (MonoBehaviourSingleton<GameInput>.instance.selectedCommand == UnitCommandType.BackMoveToPoint) {
			commandType = UnitCommandType.BackMoveToPoint;
		}
		else {
			commandType = UnitCommandType.MoveToPoint;
		}
		List<ServerUnit> serverUnits = new List<ServerUnit>();
		foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits) {
			serverUnits.Add(unit.serverUnit);
		}

		// By default the ghost sits under the cursor. Outside controller mode, a locating drag
		// anchors the ghost at the drag start, and the cursor then only sets the facing.
		Vector3 targetPoint = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;
		float direction = 0;
		if (isLocating) {
			if (!MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
				// uses mouse position to set facing direction
				targetPoint = MonoBehaviourSingleton<GameInput>.instance.terrainStartPos;
			}
			if (isHeavyGunDeploy) {
				// determine the direction of facing
				direction = MonoBehaviourSingleton<GameInput>.instance.GetHeavyMGDeployDirection(MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos);
			}
			// if not heavy gun, get the angle from the target position to the mouse position and set it as facing direction
			else {
				direction = MonoBehaviourSingleton<GameInput>.instance.GetCommandDirection();
			}
			// Any locating drag previews as MoveToPointWithDir, so the direction computed above is
			// used.
			commandType = UnitCommandType.MoveToPointWithDir;    // moved by initial touch
		}
		else if (isHeavyGunDeploy) {
			// while moving toward the target point, keep adjusting the ghost facing direction
			direction = MonoBehaviourSingleton<GameInput>.instance.GetHeavyMGDeployDirection(MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos);
		}

		// ghost for spearhead command
		UnitCommand command;
		// Applies only while dragging in Command mode. Each naval-driven unit with a current
		// command gets its own ghost, built from the command it already runs rather than a new
		// one. Units without a driver or command are skipped. With Alt held in another drag mode,
		// control falls through to the turning or default branches.
		if (isSpearheadNavalMove && MonoBehaviourSingleton<GameInput>.instance.dragMode == GameInput.DragMode.Command) {
			foreach (ServerUnit unit in serverUnits) {
				if (unit.currentDriver == null || unit.currentDriver.currentCommand == null) continue;
				if (unit.currentDriver.prototype.type != DriverType.NavalDriver) continue;
				command = unit.currentDriver.currentCommand.command;

				MovementGroup unitGhostGroup = MovementGroup.CreateGhosts(new List<ServerUnit> { unit }
						, command
						, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.blockMapForGhost);
				unitGhostGroup.ShowGhostMembers(1.0f);
			}
		}

		// ghost for turn command to point
		else if (isTurning) {
			// Each unit is ghosted separately with its own position as target and a direction
			// pointing at the cursor, so the preview shows units turning in place instead of
			// moving as a formation.
			foreach (ServerUnit unit in serverUnits) {
				List<ServerUnit> turningUnits = new List<ServerUnit>();
				turningUnits.Add(unit);

				command = new UnitCommand(UnitCommandType.MoveToPointWithDir);
				command.targetPoint = unit.ServerPosition;
				command.direction = Angle.FromDir(MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos - unit.ServerPosition).degrees;

				MovementGroup unitGhostGroup = MovementGroup.CreateGhosts(turningUnits
						, command
						, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.blockMapForGhost);
				unitGhostGroup.ShowGhostMembers(1.0f);
			}
		}

		// other ghosts
		else {
			// The default branch builds one command for the whole selection. It uses the anchor
			// point, the release point under the cursor and the computed direction.
			command = new UnitCommand(commandType);
			command.targetPoint = targetPoint;
			command.inputReleasePoint = MonoBehaviourSingleton<GameInput>.instance.currentTerrainPos;
			command.direction = direction;

			// intParam carries the maximum number of formation rows from GameInput.
			command.intParam = MonoBehaviourSingleton<GameInput>.instance.GetMaxNumOfFormationRows();

			if (commandType == UnitCommandType.BackMoveToPoint) {
				command.reverseMode = ReverseMode.ForceReverse;
			}

			MovementGroup ghostGroup = MovementGroup.CreateGhosts(serverUnits
					, command
					, MonoBehaviourSingletonEditMode<TerrainManager>.Instance.blockMapForGhost);
			ghostGroup.ShowGhostMembers(1.0f);

			// The arrow material is swapped only when the formation mode changes, not every frame.
			// The mode's integer value indexes formationArrowMaterials. A negative or out-of-range
			// index falls back to directionArrowMaterial, and a null material or arrow leaves it
			// untouched.
			MovementGroup.FormationMode newGhostFormationMode = command.useLineFormation ? ghostGroup.GetFormationMode() : MovementGroup.FormationMode.None;
			if (ghostFormationMode != newGhostFormationMode) {
				ghostFormationMode = newGhostFormationMode;
				int formationModeIndex = (int)newGhostFormationMode;
				Material arrowMaterial = formationModeIndex >= 0 && formationArrowMaterials.Length > formationModeIndex ?  formationArrowMaterials[formationModeIndex] : directionArrowMaterial;
				if (arrowMaterial != null && primaryDirectionArrow != null) {
					primaryDirectionArrow.material = arrowMaterial;
				}
			}
		}
		profileGhost.End();
	}
#endregion

#region glow UI gizmo

	/// <summary>
	/// Asks each selected unit's feedback component to draw its own command queue lines; group
	/// queues are drawn separately by UpdateGroupCommandQueueFeedback.
	/// </summary>
	internal void UpdateCommandQueueFeedback()
	{
		foreach (Unit unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
		{
			unit.feedback.DrawCommandQueueLines();
		}
	}

	/// <summary>
	/// Finds the first group with a record that lists the unit, then drops that group's last record
	/// and its decal. InsertQueuedGroupCommand inserts at the front, so the last record is the
	/// earliest queued. When the group empties, its mesh and first-target decal are released and
	/// the group is removed.
	/// </summary>
	internal void RemoveQueuedGroupCommand(Unit memberUnit)
	{
		GroupCommandQueueFeedback info = null;
		foreach (GroupCommandQueueFeedback group in groupCommandQueueFeedbacks)
		{
			foreach (CommandQueueRecord queue in group.commandQueue)
			{
				if (queue.unitList.Contains(memberUnit))
				{
					info = group;
					// This break leaves only the record loop; the check below ends the group loop.
					break;
				}
			}
			if (info != null)
				break;
		}

		if (info != null && info.commandQueue != null)
		{
			int last = info.commandQueue.Count - 1;
			MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(info.commandQueue[last].positionDecal);
			info.commandQueue.RemoveAt(last);
			if (info.commandQueue.Count == 0)
			{
				UnityEngine.Object.Destroy(info.commandQueueMesh);
				MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(info.firstPositionDecal);
				groupCommandQueueFeedbacks.Remove(info);
			}
		}
	}

	/// <summary>
	/// Removes the unit from every record of every group. Both loops run backwards because records
	/// and groups are removed by index. A record is dropped, with its decal, only when its unit
	/// list becomes empty. A group is dropped once it has no records.
	/// </summary>
	internal void RemoveUnitFromGroupCommands(Unit unitToRemove)
	{
		for (int i = groupCommandQueueFeedbacks.Count - 1; i >= 0; i--) 
		{
			GroupCommandQueueFeedback info = groupCommandQueueFeedbacks[i];
			for (int j = info.commandQueue.Count - 1; j >= 0; j--)
			{
				CommandQueueRecord queue = info.commandQueue[j];
				if (queue.unitList.Contains(unitToRemove))
				{
					queue.unitList.Remove(unitToRemove);
					if (queue.unitList.Count == 0)
					{
						info.commandQueue.RemoveAt(j);
						MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(queue.positionDecal);
					}

				}
			}

			if (info.commandQueue.Count == 0)
			{
				UnityEngine.Object.Destroy(info.commandQueueMesh);
				MonoBehaviourSingletonEditMode<DecalManager>.Instance.RemoveDecal(info.firstPositionDecal);
				groupCommandQueueFeedbacks.RemoveAt(i);
			}
		}
	}

	/// <summary>
	/// Joins the new record to the first group in which any existing record shares a unit with
	/// unitList; otherwise it starts a new group. If unitList overlaps several groups, only the
	/// first one found receives the record.
	/// </summary>
	internal void InsertQueuedGroupCommand(List<Unit> unitList, Vector3 targetPosition)
	{
		GroupCommandQueueFeedback group = null;
		foreach (GroupCommandQueueFeedback info in groupCommandQueueFeedbacks)
		{
			foreach (CommandQueueRecord queue in info.commandQueue)
			{
				foreach (Unit unit in queue.unitList)
				{
					if (unitList.Contains(unit))
					{
						group = info;
						break;
					}
				}
				if (group != null)
					break;
			}
			if (group != null)
				break;
		}

		CommandQueueRecord record = new CommandQueueRecord();
		// The list reference itself is stored, so RemoveUnitFromGroupCommands later edits the
		// caller's list.
		record.unitList = unitList;
		record.targetPosition = targetPosition;
		
		if (group == null)
		{
			group = new GroupCommandQueueFeedback();
			groupCommandQueueFeedbacks.Add(group);
		}
		// Insert(0, …) keeps the newest record first and the earliest last, which the backward
		// loops elsewhere rely on.
		group.commandQueue.Insert(0, record);
	}

	/// <summary>
	/// Runs per group. It walks records from last (earliest) to first (newest), showing decals for
	/// records from the first one with a selected, non-neutral unit onward. It hides the rest.
	/// </summary>
	void UpdateGroupCommandQueueFeedback()
	{
		profileGroupCommandQueue.Begin();
		CommandQueueRecord firstQueue = null;
		foreach (GroupCommandQueueFeedback group in groupCommandQueueFeedbacks)
		{
			List<Vector3> queuePositions = new List<Vector3>(); 
			firstQueue = null;
			// isSelected is not reset per record: once one record qualifies, every newer record in
			// the group is shown too.
			bool isSelected = false;
			for (int i = group.commandQueue.Count - 1; i >= 0; i--)
			{
				CommandQueueRecord queue = group.commandQueue[i];
				foreach (Unit unit in queue.unitList)
				{
					if (unit.isSelected && !unit.IsNeutral())
					{
						isSelected = true;
						break;
					}
				}
				if (!isSelected)
				{
					if (queue.positionDecal != null)
					{
						queue.positionDecal.enabled = false;
					}
					continue;
				}

				if (firstQueue == null)
				{
					firstQueue = queue;
				}
				queuePositions.Add(queue.targetPosition);
				if (queue.positionDecal == null)
				{
					queue.positionDecal = CreateCommandQueueFeedbackDecal(queue.targetPosition);
				}
				else
				{
					queue.positionDecal.position = queue.targetPosition;
				}
				queue.positionDecal.enabled = true;
			}

			// With no selected unit in the group, the mesh is destroyed and the first-target decal
			// hidden and dropped. Unity's null check on destroyed objects lets the mesh be
			// recreated below when the group is selected again.
			if (!isSelected)
			{
				if (group.commandQueueMesh != null)
				{
					UnityEngine.Object.Destroy(group.commandQueueMesh);
				}
				if (group.firstPositionDecal != null)
				{
					group.firstPositionDecal.enabled = false;
				}
				group.firstPositionDecal = null;
				continue;
			}

			if (firstQueue == null)
				continue;

			// Vector3.zero doubles as "no current target found".
			Vector3 firstPoint = Vector3.zero;
			Vector3 firstTarget = Vector3.zero;
			// The line starts at the average position of the earliest shown record's units. If one
			// of them is moving under a group-queue-originated command, its current group target
			// comes next. The resulting list is centroid, current target, then queued targets from
			// earliest to newest.
			foreach (Unit unit in firstQueue.unitList)
			{
				firstPoint += unit.ServerPosition;
				if (firstTarget == Vector3.zero && unit.state.movementGroupTargetPoint != Vector3.zero &&
				    Utils.HasFlag(unit.state.movementGroupCommandFlags, CommandFlags.GroupQueueOriginated))
				{
					firstTarget = unit.state.movementGroupTargetPoint;
					queuePositions.Insert(0, firstTarget);
				}
			}
			firstPoint /= firstQueue.unitList.Count;
			queuePositions.Insert(0, firstPoint);

			if (group.commandQueueMesh == null)
			{
				group.commandQueueMesh = new Mesh();
				group.commandQueueMesh.name = "CommandQueueMesh";
			}

			if (firstTarget != Vector3.zero)
			{
				if (group.firstPositionDecal == null)
				{
					group.firstPositionDecal = CreateCommandQueueFeedbackDecal(firstTarget);
				}
				else
				{
					group.firstPositionDecal.position = firstTarget;
				}

				group.firstPositionDecal.enabled = true;

			}

			DrawGroupCommandQueueLines(queuePositions, group.commandQueueMesh);
		}
		profileGroupCommandQueue.End();
	}

	/// <summary>
	/// The decal appears at a tenth of full size and grows to full size over 0.5 in ScaleTo's time
	/// units, so new queue markers visibly pop in.
	/// </summary>
	internal Decal2 CreateCommandQueueFeedbackDecal(Kite.Vec2 position)
	{
		Decal2 decal = MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(commandQueueDecalMaterial, position, Angle.Zero, 5, true, 120, false, true, true);
		decal.scale = 0.1f * Vector2.one;
		decal.ScaleTo(1f * Vector2.one, 0.5f);
		return decal;
	}

    /// <summary>
    /// Walks positions from the end of the list back to the start, so each leg runs from a later
    /// point to an earlier one. Each leg is sampled at every whole unit of length plus its end
    /// point, and each sample is snapped to ground or water with a 0.1 offset so the line follows
    /// terrain. Example: a 2.5-long leg gives samples at 0, 1, 2 and 2.5, which is four vertices
    /// and three line pairs.
    /// </summary>
    internal void DrawGroupCommandQueueLines(List<Vector3> commandQueuePositions, Mesh commandQueueMesh)
    {
        if (commandQueuePositions.Count == 0)
        {
            return;
        }

		List<Vector3> verts = new List<Vector3>();
		List<Color> colors = new List<Color>();
		List<Vector2> uvs = new List<Vector2>();
		List<int> indices = new List<int>();

		// Vector3.zero marks that no previous point exists yet; the first position visited only
		// seeds lastPos.
		Vector3 lastPos = Vector3.zero;
		int vertIndex = 0;
		for (int i = commandQueuePositions.Count - 1; i >= 0; i--)
		{
			Vector3 pos = commandQueuePositions[i];
			if (lastPos == Vector3.zero)
			{
				lastPos = pos;
				continue;
			}

			Vector3 diff = pos-lastPos;
			Vector3 dir = diff.normalized;
			float len = diff.magnitude;
			int step = 0;
			while (true)
			{
				float dist = step * 1f;
				bool toEnd = false;
				if (dist > len)
				{
					toEnd = true;
					dist = len;
				}
				Vector3 groundPoint = TerrainManager.AlignToGroundOrWater(lastPos + dir * dist, 0.1f);
				
				verts.Add(groundPoint);
				colors.Add(new Color(1, 1, 1, 1));
				// The UV's y is the distance along the current leg and restarts at zero for each
				// leg.
				uvs.Add(new Vector2(0.5f, dist));

				// Vertices are chained in pairs for MeshTopology.Lines; each segment's first vertex
				// sits on the previous segment's end point and is not linked back to it, so the
				// segments join without a gap.
				if (step > 0)
				{
					indices.Add(vertIndex - 1);
					indices.Add(vertIndex);
				}
				vertIndex++;

				if (toEnd)
				{
					break;
				}
				step++;
			}
			lastPos = pos;
		}
		// Clearing first drops last frame's indices, so a shorter vertex list never meets stale
		// indices pointing past its end.
		commandQueueMesh.Clear();
		commandQueueMesh.SetVertices(verts);
		commandQueueMesh.SetColors(colors);
		commandQueueMesh.SetUVs(0, uvs);
		commandQueueMesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0 /* submesh ID */);

		// Passing false keeps the CPU-side data, so the same mesh can be cleared and refilled next
		// frame.
		commandQueueMesh.UploadMeshData(false);
		// Graphics.DrawMesh renders for one frame only, so this has to run every frame for the
		// lines to stay visible.
		Graphics.DrawMesh(commandQueueMesh, Matrix4x4.identity, commandQueueFeedbackMaterial, 0, null, 0, commandQueueFeedbackMaterialProperties);
    }
#endregion

#region new light commands
	/// <summary>
	/// Ignored before initialization and for other players. In controller mode the event goes to
	/// the console command panel. Otherwise the unit buttons are refreshed and the animator at the
	/// aircraft type's integer index flashes its tab.
	/// </summary>
	internal void OnAddAirSupportEvent(AircraftType type, PlayerId player) {
		if (!initialized) { return; }
		if (player != MonoBehaviourSingleton<GameLogic>.instance.localPlayer) {
			return;
		}
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
			MonoBehaviourSingleton<CommandPanelPS4UI>.instance.OnAddAirSupportEvent(type, player);
		}
		else {
			UpdateUnitButtons();	// for air support

			aicraftReceivedAnimators[(int)type].Play("TabFlash");
		}
	}

	/// <summary>
	/// Same flow as OnAddAirSupportEvent, but the caller's integer type indexes
	/// aicraftReceivedAnimators directly.
	/// </summary>
	internal void OnAddExternalSupportEvent(int type, PlayerId player)
	{
		if (!initialized) {
			return;
		}
		if (player != MonoBehaviourSingleton<GameLogic>.instance.localPlayer) {
			return;
		}
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode) {
			MonoBehaviourSingleton<CommandPanelPS4UI>.instance.OnAddExternalSupportEvent(type, player);
		}
		else {
			UpdateUnitButtons();	// for air support
			aicraftReceivedAnimators[type].Play("TabFlash");
		}	
	}
#endregion

#region new UI
	/// <summary>
	/// Skipped in Classic games. A currentPrestige of -1 means the panel has not been shown yet, so
	/// the first change activates it. The text is rewritten only when the value changes.
	/// </summary>
	void UpdatePrestige()
	{
		if (Multiplayer.instance.lobbySettings.gameType == GameType.Classic)
			return;
		
		Player player = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();
		if (!player)
			return;
		int prestige = player.prestige;
		if (currentPrestige != prestige)
		{
			if (currentPrestige == -1)
			{
				prestigePanel.SetActive(true);
			}
			currentPrestige = prestige;
			this.prestigeText.text = prestige.ToString();
		}
	}

	void UpdatePaused()
	{
		bool isPaused = MetaGameSingleton<MetaGame>.instance.isPaused &&
						(MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.GamePlay || MetaGameSingleton<MetaGame>.instance.gameState == MetaGame.GameState.InGameMenu);
		// The paused panel shows only when paused during GamePlay or InGameMenu, and not while a
		// countdown timer is active. Play and pause buttons are always in opposite states.
		bool showPausedPanel = isPaused && (!countdownTimer || !countdownTimer.isActive);
		pausedFeedbackPanel.SetActive(showPausedPanel);
		playButton.SetActive(showPausedPanel);
		pauseButton.SetActive(!showPausedPanel);
	}

	public void OnPauseButtonPressed()
	{
		// Any pending command is cleared before pausing.
		MonoBehaviourSingleton<GameInput>.instance.ClearCommand();
		MetaGameSingleton<MetaGame>.instance.PauseGame();
	}

	public void OnPlayButtonPressed()
	{
		MetaGameSingleton<MetaGame>.instance.ResumeGame();
	}

	public void OpenIngameMenu() {
		// The menu will not open over the results screen, a tutorial popup or an additive load.
		if (MonoBehaviourSingleton<ResultsMenuUI>.instance.isActive ||
			MonoBehaviourSingleton<TutorialSystemUI>.instance.isPopupActive ||
            MetaGameSingleton<MetaGame>.instance.IsLoadingAdditive)
        {
			return;
		}

		MonoBehaviourSingleton<GameInput>.instance.ClearCommand();
		gameMenuPanel.SetActive(true);
		MonoBehaviourSingleton<InGameMenuUI>.instance.SetActive(true);
	}

	// called by restart button on briefing
    public void ReplayButtonEvent()
    {
		// Leaves the current level, reports a game start to CommonUI and disables cursor updates
		// before MetaGame starts loading again.
		LevelExit();
		MetaGameSingleton<CommonUI>.instance.ReportStartGame();
		DisableCursorUpdate();

		MetaGameSingleton<MetaGame>.instance.StartLoading();
    }

	// called by start button on briefing
	public void FinishBriefing()
	{
		MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.GamePlay);
	}

	public void ReturnToMainMenuButtonEvent() {
		// Multiplayer games go through a coroutine so the leave message can be sent before
		// disconnecting; single-player returns at once.
		if (Multiplayer.instance.IsMultiplayerGame) {
			StartCoroutine(MultiplayerDisconnect());
		}
		else {
			ReturnToMainMenu();
		}
	}

	IEnumerator MultiplayerDisconnect() {
		// Only a connected client, not the server, sends a leave message. It first disables UI
		// updates and marks the game finished, then waits two frames. After sending, it waits one
		// second of real time, which is unaffected by pause. The server and unconnected cases skip
		// straight to exiting.
		if (Multiplayer.instance.IsConnected && !Multiplayer.instance.IsServer) {
			isUpdateDisabled = true;
			MonoBehaviourSingleton<GameLogic>.instance.isGameFinished = true;	// disable multiple receives of packets and trying to process

			yield return null;
			yield return null;

			Multiplayer.instance.SendLeaveGameMessage();	// let server know

			yield return new WaitForSecondsRealtime(1f);	// give some time to the server to receive the message
		}

		MonoBehaviourSingleton<GameLogic>.instance.LevelExit();

		Multiplayer.instance.Disconnect();

		ReturnToMainMenu();
	}

	// called by game end timer
	internal void MultiplayerGameFinished() {
		// Disconnection is delayed by a coroutine instead of happening in this call.
		StartCoroutine(DisconnectWithDelay());
	}

	IEnumerator DisconnectWithDelay() {
		// Real-time wait, so it runs even if time scale is zero.
		yield return new WaitForSecondsRealtime(1f);	// give some time to the server to send all leave game messages
		Multiplayer.instance.Disconnect();
	}

	void ReturnToMainMenu()
	{
		// Resets the cursor and stops UI updates before switching state; the debug flag picks the
		// debug main menu state.
		SetCursor(CursorState.Default, false);

		isUpdateDisabled = true;
		if (MetaGameSingleton<MetaGame>.instance.debugMainMenuEnabled) {
			MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.MainMenuDebug);
		}
		else {
			MetaGameSingleton<MetaGame>.instance.SetState(MetaGame.GameState.BackToMainMenu);
		}
	}

	//-- Ping buttons --
	public void OnPingButtonPressed() {
		MonoBehaviourSingleton<GameInput>.instance.SetPingDragMode(GameInput.DragMode.Ping);
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		// Every button handler in this region sets this CommonUI flag after playing the click
		// sound.
		MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
	}

	public void OnPingAttackButtonPressed() {
		MonoBehaviourSingleton<GameInput>.instance.SetPingDragMode(GameInput.DragMode.PingAttack);
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
	}

	public void OnPingDefenseButtonPressed() {
		MonoBehaviourSingleton<GameInput>.instance.SetPingDragMode(GameInput.DragMode.PingDefense);
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
	}

	//-- Color mode buttons --
	public void OnColorModeButtonPressed() {
		ToogleColorMode();
		UpdateColorModeButtons();
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
	}

	public void OnResetCameraButtonPressed() {
		MonoBehaviourSingleton<CameraControl>.instance.Reset();
		MetaGameSingleton<CommonUI>.instance.PlayClickSound();
		MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
	}

	public void ToogleColorMode() {
		// Icons next to names are refreshed after the palette changes so they pick up the new
		// colors.
		MonoBehaviourSingleton<UIColorPalettes>.instance.ToogleColorMode();
		UpdateIconsNextToNames();
	}

	void UpdateColorModeButtons() {
		// Exactly the button whose index equals the color mode's integer value is active; all
		// others are hidden.
		for (int i = 0; i < colorModeButtons.Length; i++) {
			colorModeButtons[i].SetActive((int)MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode == i);
		}
	}

	void InitColorModeButtons() {
		MonoBehaviourSingleton<UIColorPalettes>.instance.SetToDefault();
	}

	void UpdateMultiplayer() {
		if (!Multiplayer.instance.IsMultiplayerGame) {
			return;
		}

		// The waiting box appears only after packets have been incomplete for more than 3 seconds
		// in a row, because the timer is reset every frame the data is complete. Example: last
		// complete at t=10, the box shows after t=13.
		if (!MonoBehaviourSingleton<CommandQueue>.instance.IsEveryPacketReceived()) {
			if (!waitingForDataMessageBox.activeSelf && Time.time - waitingForDataMessageBoxTimer > 3f) {
				waitingForDataMessageBox.SetActive(true);
			}
		}
		else {
			waitingForDataMessageBoxTimer = Time.time;
			if (waitingForDataMessageBox.activeSelf) {
				waitingForDataMessageBox.SetActive(false);
			}
		}

		// Runs only when a unit limit is set, and rebuilds the label only when the local count
		// changes. Remaining units of 0 or fewer show red, 1 to 5 yellow, otherwise white.
		// Example: limit 50 with 46 units leaves 4, so the count is yellow.
		if (MonoBehaviourSingleton<GameLogic>.instance.unitCountLimit > 0) {
			Player localPlayer = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer();
			if (localPlayer != null) {
				int playerUnitCount = localPlayer.ClientGetUnitCount();
				if (playerUnitCount != playerUnitCounterCache) {
					playerUnitCounterCache = playerUnitCount;

					int playerId = (int) MonoBehaviourSingleton<GameLogic>.instance.localPlayer;

					string playerText = Multiplayer.instance.GetPlayerName(playerId);

					string countColor = "<color=white>";
					if (MonoBehaviourSingleton<GameLogic>.instance.unitCountLimit - playerUnitCount <= 0) {
						countColor = "<color=red>";
					}
					else
						if (MonoBehaviourSingleton<GameLogic>.instance.unitCountLimit - playerUnitCount <= 5) {
						countColor = "<color=yellow>";
					}
					playerText +=
						"   " +
						countColor + playerUnitCount +
						"/" + MonoBehaviourSingleton<GameLogic>.instance.unitCountLimit + "</color>";

					// Panel children are named "Player" plus the zero-based player id plus one.
					Text playerTeamText = multiPanel.transform.Find("Player" + (playerId + 1)).Find("Text").gameObject.GetComponent<Text>();
					playerTeamText.text = playerText;
				} 
			}
		}

		// multiplayerTimer holds the frame count at timer start, or -1 when stopped. Elapsed
		// seconds are frames / 20. Example: a 5-minute setting is 300 s; after 400 frames (20 s)
		// the label shows 280.
		if (multiplayerTimer >= 0) {
			float timeUntilDefeat = GameParams.multiplayerTimeUntilDefeat[Multiplayer.instance.lobbySettings.timeUntilDefeat] * 60f;
			float passedTime = (MonoBehaviourSingleton<GameLogic>.instance.frameCount - multiplayerTimer) / 20f;
			float timeUntilNextState = timeUntilDefeat - passedTime;
			string indicatorText = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(multiplayerVictory ? "TimeToVictory" : "TimeToDefeat");
			indicatorText = string.Format(indicatorText, (int)timeUntilNextState);
			multiplayerGameState.text = indicatorText;
		}

		// Disconnect checks wait until data is flowing again.
		if (waitingForDataMessageBox.activeSelf) {
			return;
		}

		if (Multiplayer.instance.networkHumanPlayers != null) {
			for (int i = 0, len = Multiplayer.instance.networkHumanPlayers.Count; i < len; i++) {
				NetworkHumanPlayer player = Multiplayer.instance.networkHumanPlayers[i];
				if (player.playerId == MonoBehaviourSingleton<GameLogic>.instance.localPlayer) {
					continue;
				}

				int playerId = (int) player.playerId;

				// disconnectCache is indexed by the player's position in networkHumanPlayers, so
				// each disconnect recolors the panel and posts one chat line only once.
				if (player.connectionState == NetworkHumanPlayer.ConnectionState.Disconnected && !disconnectCache[i]) {
					disconnectCache[i] = true;

					multiPanel.transform.Find("Player" + (playerId + 1)).GetComponent<Image>().color = disconnectColor;
					multiPanel.transform.Find("Player" + (playerId + 1)).Find("Image").gameObject.GetComponent<Image>().color = disconnectColor;
					multiPanel.transform.Find("Player" + (playerId + 1)).Find("Text").gameObject.GetComponent<Text>().color = disconnectColor;

					string text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText("PlayerDisconnected");
					string playerName = Multiplayer.instance.lobbySettings.slots[playerId].playerName;
					// Axis players' names are wrapped in green, every other team in blue.
					if (Multiplayer.instance.lobbySettings.slots[playerId].team == TeamId.Axis) {
						text = string.Format(text, "<color=green>" + playerName + "</color>");
					}
					else {
						text = string.Format(text, "<color=blue>" + playerName + "</color>");
					}
					MonoBehaviourChatUISingleton<InGameChatUI>.instance.AddSystemText(text, Color.white);
				}
			}
		}
	}

	internal void GameEndTimerEvent(OnGameEndTimerEvent.TimerState state, TeamId team) {
		TeamId localTeam = MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().team;
		// In Classic games only the local team's timer is shown; in other game types every team's
		// timer is.
		if (localTeam != team && Multiplayer.instance.lobbySettings.gameType == GameType.Classic) {
			return;
		}

		if (state == OnGameEndTimerEvent.TimerState.Start) {
			multiplayerGameState.transform.parent.gameObject.SetActive(true);
			multiplayerTimer = MonoBehaviourSingleton<GameLogic>.instance.frameCount;
			// Victory means the timer belongs to another team; the label uses the victory color in
			// that case and the defeat color otherwise.
			multiplayerVictory = localTeam != team;

			if (multiplayerVictory) {
				multiplayerGameState.color = new Color32(172, 225, 45, 255);
			}
			else {
				multiplayerGameState.color = new Color32(184, 15, 10, 255);
			}
		}
		else {
			multiplayerGameState.transform.parent.gameObject.SetActive(false);
			// -1 stops the countdown in UpdateMultiplayer.
			multiplayerTimer = -1;
			multiplayerGameState.text = string.Empty;
		}
	}

	internal void ErrorMessageDialog(string text) {
		// Shows an OK message box and sets CommonUI's skipNextUpdateBecauseOfUIEvent flag.
		MonoBehaviourSingleton<MessageBoxUI>.instance.SetActive(true, MessageBoxUI.MessageBoxType.Ok, text, true);
		MetaGameSingleton<CommonUI>.instance.skipNextUpdateBecauseOfUIEvent = true;
	}

	internal void ShowMessage(string text)
	{
		messagePanel.SetActive(true);
		// The text is treated as a localization key; each call resets messagePanelTimer to 5.
		messagePanel.transform.Find("Text").GetComponent<Text>().text = MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(text);
		messagePanelTimer = 5;
	}


#endregion

	void Update()
	{
		// Profiler samples wrap the whole per-frame ClientUpdate.
		profileInGameUIUpdate.Begin();
		ClientUpdate();
		profileInGameUIUpdate.End();
	}
}
