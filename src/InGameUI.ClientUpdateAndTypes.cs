/*
 * Runs the in-game UI's per-frame client update and declares the nested helper types and enums it
 * relies on. ClientUpdate runs ClientStart once, only after the meta game exists and is unpaused
 * and game logic has initialized successfully. It then updates the info panel, minimap,
 * multiplayer, pause state, countdown, fades and intro. A chain of early returns narrows what runs
 * after that. When updates are disabled only game input is ticked, and a tutorial popup or an open
 * common panel stops the later steps. The remaining steps update input, control groups, selection,
 * buttons, decals, ghosts, command queue feedback, prestige and mission chatter, with static
 * profiler sections wrapping selected calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.UI;


using UnityEngine.AI;

public partial class InGameUI : MetaGameSingleton<InGameUI>
{
    /// <summary>
    /// These static profiler sections are shared by every instance and tagged to the client frame.
    /// Each Begin is paired with an End around the call it measures.
    /// </summary>
    private static Profiler.Section profileGhost = new Profiler.Section("InGameUI.UpdateGhost", Profiler.Frame.Client);
    private static Profiler.Section profileGroupCommandQueue = new Profiler.Section("InGameUI.UpdateGroupCommandQueueFeedback", Profiler.Frame.Client);
    private static Profiler.Section profileInGameUIUpdate = new Profiler.Section("InGameUI.Update", Profiler.Frame.Client);
    private static Profiler.Section profileGameInputUpdate = new Profiler.Section("GameInput.ClientUpdate", Profiler.Frame.Client);
    private static Profiler.Section profileUpdateCursor = new Profiler.Section("InGameUI.UpdateCursor", Profiler.Frame.Client);
    private static Profiler.Section profileControlGroupUIUpdate = new Profiler.Section("ControlGroupUI.ClientUpdate", Profiler.Frame.Client);
    private static Profiler.Section profileUnitRangeFeedbackManagerUpdate = new Profiler.Section("UnitRangeFeedbackManager.ClientUpdate", Profiler.Frame.Client);
    private static Profiler.Section profileUpdateUnitButtons = new Profiler.Section("InGameUI.UpdateUnitButtons", Profiler.Frame.Client);
    /// <summary>
    /// The order of steps matters because each early return below skips everything after it for the
    /// rest of the frame.
    /// </summary>
    private void ClientUpdate()
    {
        // Start-up is deferred. Until MetaGame exists and is unpaused and GameLogic reports
        // successful initialization, the whole update returns and tries again next frame.
        if (!initialized)
        {
            if
            (
                !MetaGameSingleton<MetaGame>.instance ||
                MetaGameSingleton<MetaGame>.instance.isPaused ||
                !MonoBehaviourSingleton<GameLogic>.instance ||
                !MonoBehaviourSingleton<GameLogic>.instance.initializedSucceeded
            ) return;
            
            ClientStart();
            // The flag is set only after ClientStart returns, so ClientStart runs once.
            initialized = true;
        }

        // Nothing further updates while a loading screen instance exists or game logic is gone.
        if (!MonoBehaviourSingleton<GameLogic>.instance || MonoBehaviourSingleton<LoadingUI>.instance)
            return;

        // This countdown uses unscaled time, so a changed time scale does not affect it. Example:
        // with 0.01 left and a 0.016 frame, the timer reaches -0.006, is clamped to 0 and the
        // panel hides.
        if (messagePanelTimer > 0f)
        {
            messagePanelTimer -= Time.unscaledDeltaTime;

            if (messagePanelTimer < 0.0f)
            {
                messagePanelTimer = 0f;
                messagePanel.SetActive(false);
            }
        }

        InfoPanelUI.instance.ClientUpdate();
        MiniMap.instance.ClientUpdate();

        UpdateMultiplayer();
        UpdatePaused();

        // The countdown starts once another player is connected and it is allowed and not yet
        // started. With no other player connected, it is marked ended and terminated on every
        // frame.
        if (MonoBehaviourSingleton<GameLogic>.instance.canStartCountDownProcess && !MonoBehaviourSingleton<GameLogic>.instance.countDownProcessStarted && Multiplayer.instance.IsAnotherPlayerConnected)
        {
            StartCountDownProcess();
        }
        else if (!Multiplayer.instance.IsAnotherPlayerConnected)
        {
            MonoBehaviourSingleton<GameLogic>.instance.countDownProecessEnded = true;
            MonoBehaviourSingleton<GameLogic>.instance.ImmediatelyTerminateCountDown();
        }

        UpdateUIFade();
        UpdateCutsceneTeleportFade();

        if (MonoBehaviourSingleton<IngameIntroUI>.instance)
            MonoBehaviourSingleton<IngameIntroUI>.instance.ClientUpdate();

        // While updates are disabled, only game input keeps ticking. The cursor, selection,
        // buttons, feedback and chatter timers stop until the flag clears.
        if (isUpdateDisabled)
        {
            profileGameInputUpdate.Begin();
            MonoBehaviourSingleton<GameInput>.instance.ClientUpdate();
            profileGameInputUpdate.End();
            return;
        }

        profileUpdateCursor.Begin();
        UpdateCursor();
        profileUpdateCursor.End();

        UpdatePlayerNameLabel();

        // An active tutorial popup halts everything below, including objectives, chat and game
        // input.
        if (MonoBehaviourSingleton<TutorialSystemUI>.instance.isPopupActive)
            return;

        MonoBehaviourSingleton<ObjectiveUI>.instance.ClientUpdate();

        // Any open common panel also halts chat, input, control groups, buttons and feedback,
        // though objectives have already updated above.
        if (MetaGameSingleton<CommonUI>.instance.currentPanel != null)
            return;

        MonoBehaviourChatUISingleton<InGameChatUI>.instance.ClientUpdate();

        profileGameInputUpdate.Begin();
        MonoBehaviourSingleton<GameInput>.instance.ClientUpdate();
        profileGameInputUpdate.End();

        profileControlGroupUIUpdate.Begin();
        MonoBehaviourSingleton<ControlGroupUI>.instance.ClientUpdate();
        profileControlGroupUIUpdate.End();

        MonoBehaviourSingleton<CommandPanelPS4UI>.instance.ClientUpdate();
        MonoBehaviourSingleton<ResultsMenuUI>.instance.ClientUpdate();
        MonoBehaviourSingleton<TutorialSystemUI>.instance.ClientUpdate();

        profileUnitRangeFeedbackManagerUpdate.Begin();
        MonoBehaviourSingleton<UnitRangeFeedbackManager>.instance.ClientUpdate();
        profileUnitRangeFeedbackManagerUpdate.End();

        UpdateUnitSelection();
        // This profiler section spans both the controller branch and the mouse branch.
        profileUpdateUnitButtons.Begin();

        // In controller mode, a selected factory switches the pie panel to its factory type.
        // Otherwise the panel shows the aircraft type when no units are selected and the unit type
        // when at least one is.
        if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
        {
            Unit factory = GetSelectedFactory();
            if (factory != null)
            {
                MonoBehaviourSingleton<PiePanelUI>.instance.SetType(PiePanelUI.PieType.Factory);
                UpdateFactoryButtons(factory);
            }
            else
            {
                if (MetaGameSingleton<InGameUI>.instance.selectedUnitCount == 0)
                    MonoBehaviourSingleton<PiePanelUI>.instance.SetType(PiePanelUI.PieType.AirCraft);
                else
                    MonoBehaviourSingleton<PiePanelUI>.instance.SetType(PiePanelUI.PieType.Unit);

                UpdatePiePanelButtons();
            }
        }
        else
        {
            // Outside controller mode, the regular command buttons are updated instead of the pie
            // panel.
            UpdateUnitButtons();
        }


        profileUpdateUnitButtons.End();

        UpdateDecals();
        UpdateGhost();
        UpdateCommandQueueFeedback();
        UpdateGroupCommandQueueFeedback();

        UpdatePrestige();

        // Both timers here run on scaled deltaTime, unlike the message panel. Chatter starts when
        // preDelay reaches zero, and the chatter timer only counts down on later frames. When it
        // expires it is reset to 0, so ChatterEnded is issued once. The panel is hidden only when
        // lastChatter is set.
        if (preDelay > 0)
        {
            preDelay -= Time.deltaTime;
            if (preDelay <= 0)
                StartMissionChatter();
        }
        else if (missionChatterTimer > 0f)
        {
            missionChatterTimer -= Time.deltaTime;
            if (missionChatterTimer <= 0f)
            {
                if (lastChatter)
                    missionChatterPanel.SetActive(false);
                missionChatterTimer = 0;
                MonoBehaviourSingleton<CommandQueue>.instance.IssueCommand(UnitCommandType.ChatterEnded);
            }
        }

        // The pie and D-pad panels are not updated while the minimap is in minimap mode.
        if (!MonoBehaviourSingleton<MiniMap>.instance.isInMinimapMode)
        {
            MonoBehaviourSingleton<PiePanelUI>.instance.ClientUpdate();

            MonoBehaviourSingleton<DPadPanelPS4UI>.instance.ClientUpdate();
        }
    }

    /// <summary>
    /// This switches layouts: the command panel is shown for mouse play and the controller cursor
    /// for controller play. It then refreshes the left-panel buttons and the minimap help UI.
    /// </summary>
    internal void UpdateControllerState(bool isControllerMode)
    {
        commandPanel.SetActive(!isControllerMode);
        controllerCursor.gameObject.SetActive(isControllerMode);
        UpdateLeftPanelButtonsVisibility();

        MonoBehaviourSingleton<MinimapHelpRequestUI>.instance.UpdateControllerMode(isControllerMode);
    }

    /// <summary>
    /// The ping buttons and color mode root are visible only in a multiplayer game outside
    /// controller mode. The reset camera button depends only on controller mode.
    /// </summary>
    private void UpdateLeftPanelButtonsVisibility()
    {
        pingButton.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode && Multiplayer.instance.IsMultiplayerGame);
        colorModeRoot.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode && Multiplayer.instance.IsMultiplayerGame);
        pingAttackButton.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode && Multiplayer.instance.IsMultiplayerGame);
        pingDefenseButton.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode && Multiplayer.instance.IsMultiplayerGame);

        resetCameraButton.SetActive(!MonoBehaviourSingleton<Controller>.instance.isControllerMode);
    }

    /// <summary>
    /// This class is serializable, so its marker material and per-stage marker materials can be
    /// assigned as a serialized field.
    /// </summary>
    [System.Serializable]
    public class AircraftMarker
    {
        public Material marker;
        public Material[] stageMarkers;
    }

    /// <summary>
    /// It pairs a direction decal with an owner unit. The one-argument constructor leaves the owner
    /// null.
    /// </summary>
    public class DirectionArrow
    {
        public Decal2 marker;
        public Unit owner;

        public DirectionArrow(Decal2 marker)
        {
            this.marker = marker;
        }

        public DirectionArrow(Decal2 marker, Unit owner)
        {
            this.marker = marker;
            this.owner = owner;
        }
    }

    /// <summary>
    /// Each record is one queued command target: its position, the units sent there, and the decal
    /// marking it.
    /// </summary>
    private class CommandQueueRecord
    {
        internal Vector3 targetPosition;
        internal List<Unit> unitList;
        internal Decal2 positionDecal;
    }

    /// <summary>
    /// Only the record list is allocated up front. The mesh and the first position decal start null
    /// until assigned.
    /// </summary>
    private class GroupCommandQueueFeedback
    {
        internal List<CommandQueueRecord> commandQueue = new List<CommandQueueRecord>();
        internal Mesh commandQueueMesh;
        internal Decal2 firstPositionDecal;

        internal GroupCommandQueueFeedback()
        {
        }
    }

    private class GhostInfo
    {
        internal MovementGroup group;
        internal float lifeTime;

        /// <summary>
        /// Every ghost starts with a lifetime of 0.5 for its movement group.
        /// </summary>
        internal GhostInfo(MovementGroup movementGroup)
        {
            group = movementGroup;
            lifeTime = 0.5f;
        }
    }

    /// <summary>
    /// This is per-button state for the command panel. It holds type and prototype alongside
    /// currentType and currentPrototype, plus count, price, cap and cooldown visuals.
    /// </summary>
    internal class CommandButton
    {
        internal CommandButtonType type;
        internal Toggle button;
        internal bool visible;
        internal bool stuck;
        internal int num;
        internal GameObject numBack;
        internal Text numText;
        internal bool flash;
        internal Image imageDefault;
        internal Image image;
        internal Image imagePressed;
        internal UnitPrototype prototype;
        internal int price;
        internal int cap;
        internal GameObject priceBack;
        internal GameObject capBack;
        internal Text priceText;
        internal Text capText;
        internal Image cooldown;
        internal bool initialized;
        internal CommandButtonType currentType;
        internal UnitPrototype currentPrototype;
    }

    /// <summary>
    /// NONE is 0, so a default value means no button. All later members are numbered implicitly, so
    /// inserting one changes the number of every member after it.
    /// </summary>
    public enum CommandButtonType
    {
        NONE = 0,
        OffensiveButton,
        DefensiveButton,
        StopButton,
        AttackButton,
        AttackWithDirButton,
        AttackGroundButton,
        MoveButton,
        BackMoveButton,
        RotateButton,
        LoadButton,
        UnloadAllButton,
        UnloadPassengersButton,
        UnloadToPointButton,
        TowButton,
        RequestTowButton,
        RequestRescueTowButton,
        RescueTowButton,
        DeployHeavyGunButton,
        UndeployHeavyGunButton,
        OpenHatchButton,
        CloseHatchButton,
        LayButton,
        StandButton,
        HealingButton,
        RepairButton,
        DeployFighterButton,
        DemolishButton,
        LayTNTButton,
        DetonateTNTButton,
        LayMineButton,
        DisarmMineButton,
        GrenadeButton,
        DeployTorpedoBomberButton,
        SatchelChargeButton,
        PanzerfaustButton,
        GrenadeATButton,
        AttackWithAPCRButton,
        AttackWithImprovedHEButton,
        FortifiedButton,
        DigInButton,
        ScatterButton,
        MedkitButton,
        EmergencySuppliesButton,
        AttackWithFirepower2Button,
        RepairkitButton,
        FighterButton,
        TacBomberButton,
        ReconButton,
        HeavyBomberButton,
        ParatrooperPlaneButton,
        ArtilleryButton,
        ArtilleryBarrageButton,
        AmmoResupplyButton,
        FuelResupplyButton,
        TransferSupplyButton,
        BridgeDeployButton,
        DeployBomberButton,
        SmokeGrenadeTank,
        SmokeGrenadeSoldier,
        RAMButton,
        SeaMineButton,
        BanzaiChargeButton,
        LaunchTorpedoButton,
        FlakBarrageButton,
        FragGrenadesButton,
        ReinforceButton,
        LayMine2Button,
        /// <summary>
        /// FactoryButton01 through FactoryButton13 are consecutive values, followed by cancel and
        /// confirm.
        /// </summary>
        FactoryButton01,
        FactoryButton02,
        FactoryButton03,
        FactoryButton04,
        FactoryButton05,
        FactoryButton06,
        FactoryButton07,
        FactoryButton08,
        FactoryButton09,
        FactoryButton10,
        FactoryButton11,
        FactoryButton12,
        FactoryButton13,
        FactoryCancelButton,
        FactoryConfirmButton,
        MedicineHealButton,
        FocusTargetButton,
    }

    /// <summary>
    /// The eight ScreenSide states are consecutive and run clockwise from Up to UpLeft.
    /// </summary>
    internal enum CursorState
    {
        Default = 0,
        Own,
        Enemy,
        Attack,
        Move,
        Unavaliable,
        Heal,
        Repair,
        Resupply,
        FuelResupply,
        Load,
        Block,
        Tow,
        Unload,
        Allied,
        BlockVehicle,
        ScreenSideUp,
        ScreenSideUpRight,
        ScreenSideRight,
        ScreenSideDownRight,
        ScreenSideDown,
        ScreenSideDownLeft,
        ScreenSideLeft,
        ScreenSideUpLeft,
        UnloadToPoint,
        SetFormation,
        DeployBridge,
        CameraPan,
        CameraRotate,
        ReinforceUnit,
        DefendCoopAction,
        AttackCoopAction,
        CaptureCoopAction,
        FocusTarget,
        AircraftFlight,
        Hide,
    }

    /// <summary>
    /// Button00 to Button14 are followed by five S-suffixed buttons. Finish comes last with value
    /// 20, the count of buttons before it.
    /// </summary>
    public enum DefaultCommandButtonType
    {
        Button00 = 0,
        Button01,
        Button02,
        Button03,
        Button04,
        Button05,
        Button06,
        Button07,
        Button08,
        Button09,
        Button10,
        Button11,
        Button12,
        Button13,
        Button14,
        Button15S,
        Button16S,
        Button17S,
        Button18S,
        Button19S,
        Finish,
    }

    /// <summary>
    /// Because this is a Flags enum, the options combine bitwise. For example, DenyEmpty |
    /// DenyBlock equals 3.
    /// </summary>
    [Flags]
    internal enum StorageOptions
    {
        None = 0,
        DenyEmpty = 1,
        DenyBlock = 2,
    }

    /// <summary>
    /// NoTarget is 0, so an unset result means no towing target.
    /// </summary>
    private enum TowingCursorResult
    {
        NoTarget = 0,
        Default,
        Towing,
    }
}
