/*
 * Scripts one mission: OnStart sets the period, star thresholds, player sides and hidden groups,
 * and OnServerUpdate turns server ticks into a coarse timer that plays the opening chatter and,
 * once the objective 5, 6 and 7 flags are all set, the closing chatter. Chatter endings advance
 * small state counters, so objective 1 (AL01_Obj1) appears after the opening line and ratings and
 * victory follow the closing one. StartLanding parks Player1's units under Player3 and sends a
 * first wave of boats. Each boat's callback hands its group to Player1 and may launch a second
 * boat; the fourth callback returns control and creates objectives 5 to 7. Tutorial popups are
 * chained through timers, server events and popup-ended events.
 */
using System;
using UnityEngine;

public class AL01 : Mission
{
    #region All Fields
    /// <summary>
    /// Boat prototypes passed to CallLandingCraft: the heavy one carries every G_H_ group and the
    /// light one every G_L_ group.
    /// </summary>
    public UnitPrototype heavyLandingCraft;
    public UnitPrototype lightLandingCraft;
    public UnitPrototype bridge1Proto;
    public UnitPrototype bridge2Proto;
    public UnitPrototype tntProto;
    /// <summary>
    /// Counts server ticks, but OnServerUpdate resets it to 0 every 20, so it never passes 20;
    /// AL01_Obj1 reads it to act once per cycle.
    /// </summary>
    internal ulong serverFrameCount = 0;
    /// <summary>
    /// Goes up by one every 20 server ticks and is compared with startDelaySec.
    /// </summary>
    internal ulong missionTimerSec = 0;
    internal ServerUnit officerP1;
    internal ServerUnit arti1;
    internal ServerUnit arti2;
    /// <summary>
    /// Read only by OnServerUpdate here; the closing chatter waits until other code has set all
    /// three.
    /// </summary>
    internal bool obj5Completed;
    internal bool obj6Completed;
    internal bool obj7Completed;
    /// <summary>
    /// Holds the last value from OnSetControllerMode; OnTutorialEvent reads it when picking a
    /// resources tutorial.
    /// </summary>
    internal bool controlMethod;
    /// <summary>
    /// OnChatterEnded moves it from 1 to 2 and starts the TNT popup timer; nothing in this file
    /// sets it to 1.
    /// </summary>
    internal int firstWipeProgress; // Stuff for tutorial

    /// <summary>
    /// Cached groups carried by each boat; the letter matches the Kipakolt callback that hands the
    /// group over.
    /// </summary>
    private UnitGroup landingGroupA;
    private UnitGroup landingGroupB;
    private UnitGroup landingGroupC;
    private UnitGroup landingGroupD;
    private UnitGroup landingGroupE;
    private UnitGroup landingGroupF;
    private UnitGroup landingGroupSouth;
    private UnitGroup landingGroupG;
    private UnitGroup landingGroupH;
    private UnitGroup landingGroupI;
    private UnitGroup landingGroupJ;
    private UnitGroup landingGroupK;
    private UnitGroup landingGroupL;
    private UnitGroup landingGroupM;

    /// <summary>
    /// tntPlacedEver and tntDetonatedEver stop the timed popups once the player has done the
    /// action; formationUsedEver suppresses the formation popup.
    /// </summary>
    bool tntPlacedEver; // Local stuff for tutorials
    bool tntDetonatedEver;
    bool formationUsedEver;
    /// <summary>
    /// Set when a popup opens, so that the next TutorialPopupEnded event starts the matching
    /// tutorial.
    /// </summary>
    bool placeTntPopupStarted;
    bool detonatePopupStarted;
    bool ammoPopupStarted;
    bool fuelPopupStarted;

    /// <summary>
    /// Tick-counter value at which the opening chatter plays.
    /// </summary>
    ulong startDelaySec;
    /// <summary>
    /// 0 waiting, 1 opening chatter playing, 2 objective 1 created.
    /// </summary>
    int startState;
    /// <summary>
    /// 0 waiting, 1 closing chatter playing, 2 victory called.
    /// </summary>
    int endState;

    /// <summary>
    /// Index 0 stays null; slots 1 to 6 hold G_f1 to G_f6, so AL01_Obj1 can index by the same
    /// number used in "L_f" and "G_f" names.
    /// </summary>
    internal readonly UnitGroup[] paraGr = new UnitGroup[7];

    /// <summary>
    /// True between StartLanding and KipakoltD; ParaLanded uses it to park landing troops under
    /// Player3.
    /// </summary>
    bool p1ControlRemoved;

    /// <summary>
    /// Makes the first-tick setup in OnServerUpdate run only once.
    /// </summary>
    bool wasServerUpdate;

    #endregion

    #region Event Methods
    internal override void OnStart()
    {
        year = 1944; // ------- TIME PERIOD
        month = 6;
        secondStarThreshold = 6500; // ------- SCORING THRESHOLDS
        thirdStarThreshold = 8000;

        // Example: a titleDelaySec of 5 gives 8, so the opening chatter plays when missionTimerSec
        // reaches 8.
        startDelaySec = MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 3;

        SetPlayerTeam(PlayerId.Player1, TeamId.Team1); // ------- TEAM FOR EACH PLAYER
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player4, TeamId.Team1);

        SetPlayerNation(PlayerId.Player1, Nation.Allied); // ------- NATION FOR EACH PLAYER
        SetPlayerNation(PlayerId.Player2, Nation.German);
        SetPlayerNation(PlayerId.Player3, Nation.Allied);
        SetPlayerNation(PlayerId.Player4, Nation.Allied);

        SetPlayerCountry(PlayerId.Player1, Country.UnitedStates); // ------- COUNTRY FOR EACH PLAYER
        SetPlayerCountry(PlayerId.Player2, Country.Germany);
        SetPlayerCountry(PlayerId.Player3, Country.UnitedStates);
        SetPlayerCountry(PlayerId.Player4, Country.UnitedStates);

        // Each of these groups must hold at least one unit; only the first is kept.
        arti1 = GetUnitGroup("G_arti1").units[0];
        arti2 = GetUnitGroup("G_arti2").units[0];
        officerP1 = GetUnitGroup("G_officer").units[0];
        // Starts at 1 so slot numbers match the group suffixes.
        for (int i = 1; i <= 6; i++)
        {
            paraGr[i] = GetUnitGroup("G_f" + i);
        }
        landingGroupA = GetUnitGroup("G_L_jeep1");
        landingGroupB = GetUnitGroup("G_H_antiAir1");
        landingGroupC = GetUnitGroup("G_H_halftrack1");
        landingGroupD = GetUnitGroup("G_H_20inf1");
        landingGroupE = GetUnitGroup("G_H_sherman1");
        landingGroupF = GetUnitGroup("G_L_12inf1");
        landingGroupSouth = GetUnitGroup("G_L_12inf_south");
        landingGroupG = GetUnitGroup("G_L_jeep2");
        landingGroupH = GetUnitGroup("G_L_12inf2");
        landingGroupI = GetUnitGroup("G_H_sherman2");
        landingGroupJ = GetUnitGroup("G_H_20inf2");
        landingGroupK = GetUnitGroup("G_H_Hellcat2");
        landingGroupL = GetUnitGroup("G_H_antiAir2");
        landingGroupM = GetUnitGroup("G_H_halftrack2");
        // ------- INITIAL UNIT GROUPS VISIBILITY
        ShowUnitGroup("G_comeIn1", false);
        ShowUnitGroup("G_comeIn2", false);
        ShowUnitGroup("G_f1", false);
        ShowUnitGroup("G_f2", false);
        ShowUnitGroup("G_f3", false);
        ShowUnitGroup("G_f4", false);
        ShowUnitGroup("G_f5", false);
        ShowUnitGroup("G_f6", false);
        ShowUnitGroup("G_f7", false);
        ShowUnitGroup("G_f8", false);
        ShowUnitGroup("G_northParaSquad", false);
        ShowUnitGroup("G_southParaSquad", false);
        ShowUnitGroup("G_southGeAttack", false);
        ShowUnitGroup("G_depoDefenders", false);
        ShowUnitGroup("G_hqDefenders", false);
        ShowUnitGroup("G_radarDefenders", false);
        ShowUnitGroup("G_artiSupport", false);
        ShowUnitGroup("G_arti1", false);
        ShowUnitGroup("G_arti2", false);

        // Formation, ammo and fuel events are watched from the start; TNTPlaced handling,
        // SkillUsed and SufferingStarted come later in the tutorial chain.
        MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.FormationUsed);
        MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.AmmoLow);
        MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.FuelLow);

    }

    /// <summary>
    /// Only stores the mode for later tutorial choices.
    /// </summary>
    internal override void OnSetControllerMode(bool state)
    {
        controlMethod = state;
    }

    protected override void OnServerUpdate()
    {
        serverFrameCount++;

        // One-time setup on the first tick: the elite Sherman joins G_H_sherman1 before every
        // landing group is given to Player4 and hidden until StartLanding shows it.
        if (!wasServerUpdate)
        {
            wasServerUpdate = true;
            // Done before the group is hidden, so the tank is hidden and shipped with the rest of
            // G_H_sherman1.
            SetUnitGroup(GetUnitByName("US_sherman_elite"), "G_H_sherman1");

            SetPlayerForUnitGroup("G_L_jeep1", PlayerId.Player4);
            SetPlayerForUnitGroup("G_H_antiAir1", PlayerId.Player4);
            SetPlayerForUnitGroup("G_H_halftrack1", PlayerId.Player4);
            SetPlayerForUnitGroup("G_H_20inf1", PlayerId.Player4);
            SetPlayerForUnitGroup("G_H_sherman1", PlayerId.Player4);
            SetPlayerForUnitGroup("G_L_12inf1", PlayerId.Player4);
            SetPlayerForUnitGroup("G_L_12inf_south", PlayerId.Player4);
            SetPlayerForUnitGroup("G_L_jeep2", PlayerId.Player4);
            SetPlayerForUnitGroup("G_L_12inf2", PlayerId.Player4);
            SetPlayerForUnitGroup("G_H_sherman2", PlayerId.Player4);
            SetPlayerForUnitGroup("G_H_20inf2", PlayerId.Player4);
            SetPlayerForUnitGroup("G_H_Hellcat2", PlayerId.Player4);
            SetPlayerForUnitGroup("G_H_antiAir2", PlayerId.Player4);
            SetPlayerForUnitGroup("G_H_halftrack2", PlayerId.Player4);

            ShowUnitGroup("G_L_jeep1", false); // ------- HIDING LANDING GROUPS UNTIL THE LANDING
            ShowUnitGroup("G_H_antiAir1", false);
            ShowUnitGroup("G_H_halftrack1", false);
            ShowUnitGroup("G_H_20inf1", false);
            ShowUnitGroup("G_H_sherman1", false);
            ShowUnitGroup("G_L_12inf1", false);
            ShowUnitGroup("G_L_12inf_south", false);
            ShowUnitGroup("G_L_jeep2", false);
            ShowUnitGroup("G_L_12inf2", false);
            ShowUnitGroup("G_H_sherman2", false);
            ShowUnitGroup("G_H_20inf2", false);
            ShowUnitGroup("G_H_Hellcat2", false);
            ShowUnitGroup("G_H_antiAir2", false);
            ShowUnitGroup("G_H_halftrack2", false);
        
        }

        // Runs once per 20 ticks; resetting the counter keeps AL01_Obj1's modulo check firing once
        // per cycle.
        if (serverFrameCount % 20 == 0)
        {
            serverFrameCount = 0;
            missionTimerSec++;

            // Equality on the counter plus the startState check makes the opening chatter play
            // exactly once; OnChatterEnded then creates objective 1.
            if (missionTimerSec == startDelaySec && startState == 0)
            {
                MissionChatter(Portrait.US_AirbSgt, "al01_sgt09");
                startState = 1;
            }

            // endState 1 marks the closing chatter as playing, so the next chatter end in
            // OnChatterEnded calls victory.
            if (endState == 0 && obj5Completed && obj6Completed && obj7Completed)
            {
                endState = 1;
                MissionChatter(Portrait.US_Commander, "al01_cmdr06");
            }
        }

    }

    /// <summary>
    /// Only Player1 units can trigger these squad pickups.
    /// </summary>
    internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (unit.state.player == PlayerId.Player1)
        {
            if (locationName == "L_northSquadFound")
            {
                // Disabled first so the squad is handed over only once.
                DisableLocation("L_northSquadFound");
                foreach (ServerUnit su in GetUnitGroup("G_northParaSquad").units)
                {
                    // Sets both stances so the squad stands now and stays standing as its default.
                    su.state.baseStance = UnitState.Stance.Standing;
                    su.state.stance = UnitState.Stance.Standing;
                    su.state.behaviour = UnitState.Behaviour.Offensive;
                    su.state.controlGroupID = ControlGroupID.Group2;
                }
                SetPlayerForUnitGroup("G_northParaSquad", PlayerId.Player1);
                MissionChatter(Portrait.US_AirbSld, "al01_squadfound2");
            }

            else if (locationName == "L_southSquadFound")
            {
                // The south squad stays invulnerable until found; changing the group type to Dumb
                // comes before giving the squad to Player1.
                DisableLocation("L_southSquadFound");
                foreach (ServerUnit su in GetUnitGroup("G_southParaSquad").units)
                {
                    su.state.isInvulnerable = false;
                    su.state.controlGroupID = ControlGroupID.Group2;
                }
                ChangeUnitGroupType("G_southParaSquad", UnitGroup.UnitGroupType.Dumb);
                SetPlayerForUnitGroup("G_southParaSquad", PlayerId.Player1);
                MissionChatter(Portrait.US_AirbSld, "al01_squadfound1");
            }
        }
    }

    /// <summary>
    /// Every chatter end runs all four checks, so a single end can advance several stages at once.
    /// </summary>
    internal override void OnChatterEnded()
    {
        if (startState == 1)
        {
            CreateObjective<AL01_Obj1>("al01_obj1");
            startState = 2;
        }

        // Because endState becomes 1 when the closing chatter starts, the next chatter end
        // triggers ratings and victory.
        if (endState == 1)
        {
            endState = 2;
            MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
        }

        // al01_cmdr05 is started in KipakoltD; the popup shows after it only if no formation has
        // been used yet.
        if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "al01_cmdr05" && !formationUsedEver) // ------- Formation tutorial lock
        {
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("FormationMidcore", "al01_formation");
        }

        if (firstWipeProgress == 1) // ------- Stuff for tutorials
        {
            firstWipeProgress = 2;
            // Thirty units later OnTimerEnded shows the TNT placement popup unless TNT has already
            // been placed.
            StartTimer("placeTNTpopupTimer", 30);
        }


    }


    #endregion

    #region Additional Methods (Custom Methods)

    /// <summary>
    /// Moves every living Player1 unit to Player3 and launches seven boats, each delivering its
    /// group as Player4 and calling a Kipakolt method when done.
    /// </summary>
    internal void StartLanding()
    {
        // Defeat checks are switched off while Player1's units sit under Player3, and KipakoltD
        // switches them back on after returning them.
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
        p1ControlRemoved = true;
        // The count is read once; units added during the loop are not visited, and later
        // paratroopers are parked by ParaLanded.
        for (int i = 0, count = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count; i < count; i++)
        {
            ServerUnit unit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];
            if (unit.state.player == PlayerId.Player1 && !unit.isDead && !unit.isDestroyed)
            {
                // Units are stopped before the owner changes, so they do not keep carrying out
                // Player1 orders under Player3.
                StopUnit(unit);
                unit.state.player = PlayerId.Player3;
            }
        }

        // Each group is shown just before its boat is called, undoing the hide from the first
        // server tick.
        ShowUnitGroup("G_L_jeep1", true);
        CallLandingCraft(lightLandingCraft, "P_inLC1", "P_trnLC1", "P_outLC1", PlayerId.Player4, landingGroupA.units, Player.DeliveryFlags.DestroyOnDone, null, KipakoltA);

        ShowUnitGroup("G_H_antiAir1", true);
        CallLandingCraft(heavyLandingCraft, "P_inLC2", "P_trnLC2", "P_outLC2", PlayerId.Player4, landingGroupB.units, Player.DeliveryFlags.DestroyOnDone, null, KipakoltB);

        ShowUnitGroup("G_H_halftrack1", true);
        CallLandingCraft(heavyLandingCraft, "P_inLC3", "P_trnLC3", "P_outLC3", PlayerId.Player4, landingGroupC.units, Player.DeliveryFlags.DestroyOnDone, null, KipakoltC);

        ShowUnitGroup("G_H_20inf1", true);
        CallLandingCraft(heavyLandingCraft, "P_inLC4", "P_trnLC4", "P_outLC4", PlayerId.Player4, landingGroupD.units, Player.DeliveryFlags.DestroyOnDone, null, KipakoltD);

        ShowUnitGroup("G_H_sherman1", true);
        CallLandingCraft(heavyLandingCraft, "P_inLC5", "P_trnLC5", "P_outLC5", PlayerId.Player4, landingGroupE.units, Player.DeliveryFlags.DestroyOnDone, null, KipakoltE);

        ShowUnitGroup("G_L_12inf1", true);
        CallLandingCraft(lightLandingCraft, "P_inLC6", "P_trnLC6", "P_outLC6", PlayerId.Player4, landingGroupF.units, Player.DeliveryFlags.DestroyOnDone, null, KipakoltF);

        ShowUnitGroup("G_L_12inf_south", true);
        landingGroupSouth = GetUnitGroup("G_L_12inf_south");
        CallLandingCraft(lightLandingCraft, "P_inLC7", "P_trnLC7", "P_outLC7", PlayerId.Player4, landingGroupSouth.units, Player.DeliveryFlags.DestroyOnDone, null, Kipakolt_south);
    }

    /// <summary>
    /// The first jeep boat hands over its group, then launches G and H; H reuses lane 1 while G
    /// takes lane 0.
    /// </summary>
    private void KipakoltA(ServerUnit su, UnitCommand uc)
    {
        SetPlayerForUnitGroup(landingGroupA, PlayerId.Player1);
        // Only this callback sends a Reinforcement warning; every other landing callback sends
        // POI.
        SendMinimapWarning(MinimapWarningType.Reinforcement, "L_landing1");

        ShowUnitGroup("G_L_jeep2", true);
        CallLandingCraft(lightLandingCraft, "P_inLC0", "P_trnLC0", "P_outLC0", PlayerId.Player4, landingGroupG.units, Player.DeliveryFlags.DestroyOnDone, null, KipakoltG);

        ShowUnitGroup("G_L_12inf2", true);
        CallLandingCraft(lightLandingCraft, "P_inLC1", "P_trnLC1", "P_outLC1", PlayerId.Player4, landingGroupH.units, Player.DeliveryFlags.DestroyOnDone, null, KipakoltH);
    }

    /// <summary>
    /// Hands over the first anti-air group and sends the second Sherman boat along the same lane 2.
    /// </summary>
    private void KipakoltB(ServerUnit su, UnitCommand uc)
    {
        SetPlayerForUnitGroup(landingGroupB, PlayerId.Player1);
        SendMinimapWarning(MinimapWarningType.POI, "L_landing2");

        ShowUnitGroup("G_H_sherman2", true);
        CallLandingCraft(heavyLandingCraft, "P_inLC2", "P_trnLC2", "P_outLC2", PlayerId.Player4, landingGroupI.units, Player.DeliveryFlags.DestroyOnDone, null, KipakoltI);
    }

    /// <summary>
    /// Hands over the first halftrack group and sends G_H_20inf2 along lane 3.
    /// </summary>
    private void KipakoltC(ServerUnit su, UnitCommand uc)
    {
        SetPlayerForUnitGroup(landingGroupC, PlayerId.Player1);
        SendMinimapWarning(MinimapWarningType.POI, "L_landing3");

        ShowUnitGroup("G_H_20inf2", true);
        CallLandingCraft(heavyLandingCraft, "P_inLC3", "P_trnLC3", "P_outLC3", PlayerId.Player4, landingGroupJ.units, Player.DeliveryFlags.DestroyOnDone, null, KipakoltJ);
    }

    /// <summary>
    /// When the fourth boat lands, control returns: every living Player3 unit, including parked
    /// paratroopers and the officer that AL01_Obj1 parks under Player3, goes back to Player1.
    /// </summary>
    private void KipakoltD(ServerUnit su, UnitCommand uc)
    {
        SetPlayerForUnitGroup(landingGroupD, PlayerId.Player1);
        SendMinimapWarning(MinimapWarningType.POI, "L_landing4");

        p1ControlRemoved = false;
        for (int i = 0, count = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count; i < count; i++)
        {
            ServerUnit unit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i];
            if (unit.state.player == PlayerId.Player3 && !unit.isDead && !unit.isDestroyed)
            {
                unit.state.player = PlayerId.Player1;
            }
        }
        // Defeat checks come back only after Player1 owns units again.
        MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = true;

        ResetAircraftActionListener();
        // The end of this chatter is what OnChatterEnded checks for the formation popup.
        MissionChatter(Portrait.US_Commander, "al01_cmdr05");
        // Created in order 7, 6, 5; OnServerUpdate waits for their three flags to end the mission.
        CreateObjective<AL01_Obj7>("al01_obj7");
        CreateObjective<AL01_Obj6>("al01_obj6");
        CreateObjective<AL01_Obj5>("al01_obj5");

        ShowUnitGroup("G_H_Hellcat2", true);
        CallLandingCraft(heavyLandingCraft, "P_inLC4", "P_trnLC4", "P_outLC4", PlayerId.Player4, landingGroupK.units, Player.DeliveryFlags.DestroyOnDone, null, KipakoltK);
    }

    /// <summary>
    /// Hands over the first Sherman group and sends the second anti-air boat along lane 5.
    /// </summary>
    private void KipakoltE(ServerUnit su, UnitCommand uc)
    {
        SetPlayerForUnitGroup(landingGroupE, PlayerId.Player1);
        SendMinimapWarning(MinimapWarningType.POI, "L_landing5");

        ShowUnitGroup("G_H_antiAir2", true);
        CallLandingCraft(heavyLandingCraft, "P_inLC5", "P_trnLC5", "P_outLC5", PlayerId.Player4, landingGroupL.units, Player.DeliveryFlags.DestroyOnDone, null, KipakoltL);
    }

    /// <summary>
    /// Hands over the first 12-man group and sends the second halftrack boat along lane 6.
    /// </summary>
    private void KipakoltF(ServerUnit su, UnitCommand uc)
    {
        SetPlayerForUnitGroup(landingGroupF, PlayerId.Player1);
        SendMinimapWarning(MinimapWarningType.POI, "L_landing6");

        ShowUnitGroup("G_H_halftrack2", true);
        CallLandingCraft(heavyLandingCraft, "P_inLC6", "P_trnLC6", "P_outLC6", PlayerId.Player4, landingGroupM.units, Player.DeliveryFlags.DestroyOnDone, null, KipakoltM);
    }

    /// <summary>
    /// The group is fetched again by name before being handed over.
    /// </summary>
    private void Kipakolt_south(ServerUnit su, UnitCommand uc)
    {
        landingGroupSouth = GetUnitGroup("G_L_12inf_south");
        SetPlayerForUnitGroup(landingGroupSouth, PlayerId.Player1);
        SendMinimapWarning(MinimapWarningType.POI, "L_landing7");
    }

    /// <summary>
    /// Second-wave callbacks G to M only hand over their group and mark the landing spot; none
    /// launches another boat.
    /// </summary>
    private void KipakoltG(ServerUnit su, UnitCommand uc)
    {
        SetPlayerForUnitGroup(landingGroupG, PlayerId.Player1);
        SendMinimapWarning(MinimapWarningType.POI, "L_landing0");
    }

    private void KipakoltH(ServerUnit su, UnitCommand uc)
    {
        SetPlayerForUnitGroup(landingGroupH, PlayerId.Player1);
        SendMinimapWarning(MinimapWarningType.POI, "L_landing1");
    }

    private void KipakoltI(ServerUnit su, UnitCommand uc)
    {
        SetPlayerForUnitGroup(landingGroupI, PlayerId.Player1);
        SendMinimapWarning(MinimapWarningType.POI, "L_landing2");
    }

    private void KipakoltJ(ServerUnit su, UnitCommand uc)
    {
        SetPlayerForUnitGroup(landingGroupJ, PlayerId.Player1);
        SendMinimapWarning(MinimapWarningType.POI, "L_landing3");
    }

    private void KipakoltK(ServerUnit su, UnitCommand uc)
    {
        SetPlayerForUnitGroup(landingGroupK, PlayerId.Player1);
        SendMinimapWarning(MinimapWarningType.POI, "L_landing4");
    }

    private void KipakoltL(ServerUnit su, UnitCommand uc)
    {
        SetPlayerForUnitGroup(landingGroupL, PlayerId.Player1);
        SendMinimapWarning(MinimapWarningType.POI, "L_landing5");
    }

    private void KipakoltM(ServerUnit su, UnitCommand uc)
    {
        SetPlayerForUnitGroup(landingGroupM, PlayerId.Player1);
        SendMinimapWarning(MinimapWarningType.POI, "L_landing6");
    }

    /// <summary>
    /// While control is removed, landing troops are parked under Player3 so KipakoltD returns them
    /// with the rest.
    /// </summary>
    internal void ParaLanded(ServerUnit troop, Vector3 v3Pos)
    {
        if (p1ControlRemoved)
        {
            troop.state.player = PlayerId.Player3;
        }
    }

    /// <summary>
    /// Each started-popup flag is cleared as the popup ends and its follow-up tutorial starts.
    /// </summary>
    internal override void OnTutorialEvent(TutorialType type)
    {
        if (type == TutorialType.TutorialPopupEnded && placeTntPopupStarted)
        {
            placeTntPopupStarted = false;
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TNTHardcore, true, 7);
        }

        if (type == TutorialType.TutorialPopupEnded && ammoPopupStarted)
        {
            ammoPopupStarted = false;
            // Both branches of the controlMethod test give ResourcesMouse, so the ammo popup
            // always leads to that tutorial.
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(controlMethod ? TutorialType.ResourcesMouse : TutorialType.ResourcesMouse);
        }

        if (type == TutorialType.TutorialPopupEnded && fuelPopupStarted)
        {
            fuelPopupStarted = false;
            // Likewise the fuel popup always leads to ResourcesClassic.
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(controlMethod ? TutorialType.ResourcesClassic : TutorialType.ResourcesClassic);
        }

        if (type == TutorialType.TutorialPopupEnded && detonatePopupStarted)
        {
            detonatePopupStarted = false;
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TNTDetonateMidcore, true, 7);
        }
    }

    /// <summary>
    /// Each handled event is disabled on first use, so its tutorial starts once per mission.
    /// </summary>
    internal override void OnTutorialServerEvent(TutorialServerEventType type, ServerUnit unit)
    {
        // Placing TNT stops the running tutorial and enables SkillUsed, which
        // OnTutorialServerEventExecuteCommand watches for the detonation.
        if (type == TutorialServerEventType.TNTPlaced)
        {
            MonoBehaviourSingleton<MissionHelper>.instance.DisableServerEvent(TutorialServerEventType.TNTPlaced);
            MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();
            MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.SkillUsed);
            tntPlacedEver = true;

            // If no detonation comes within 30, OnTimerEnded shows the detonate popup.
            StartTimer("detonatePopuptimer", 30);
        }

        // Only a Player1 unit's suffering, ammo or fuel event starts a tutorial; events from other
        // players leave the event enabled.
        if (type == TutorialServerEventType.SufferingStarted && unit.state.player == PlayerId.Player1)
        {
            MonoBehaviourSingleton<MissionHelper>.instance.DisableServerEvent(TutorialServerEventType.SufferingStarted);
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.SufferingHardcore);
        }

        if (type == TutorialServerEventType.AmmoLow && unit.state.player == PlayerId.Player1)
        {
            MonoBehaviourSingleton<MissionHelper>.instance.DisableServerEvent(TutorialServerEventType.AmmoLow);
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("AmmoLowHardcore", "gen_al_resource");
            ammoPopupStarted = true;
        }

        if (type == TutorialServerEventType.FuelLow && unit.state.player == PlayerId.Player1)
        {
            MonoBehaviourSingleton<MissionHelper>.instance.DisableServerEvent(TutorialServerEventType.FuelLow);
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("FuelLowHardcore", "gen_al_resource");
            fuelPopupStarted = true;

        }

        // Recording this keeps the al01_cmdr05 formation popup in OnChatterEnded from appearing.
        if (type == TutorialServerEventType.FormationUsed)
        {
            formationUsedEver = true;
            MonoBehaviourSingleton<MissionHelper>.instance.DisableServerEvent(TutorialServerEventType.FormationUsed);
        }
    }

    /// <summary>
    /// The first DetonateTNT skill use ends the TNT tutorial and enables the suffering event, the
    /// next step in the chain.
    /// </summary>
    internal override void OnTutorialServerEventExecuteCommand(TutorialServerEventType type, ServerUnit unit, UnitCommandType commandType)
    {
        if (!tntDetonatedEver && type == TutorialServerEventType.SkillUsed && commandType == UnitCommandType.DetonateTNT)
        {
            tntDetonatedEver = true;
            MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();
            MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.SufferingStarted);
        }
    }


    /// <summary>
    /// Both popups are skipped if the player did the action before the timer ran out.
    /// </summary>
    internal override void OnTimerEnded(string timerName)
    {
        if (!tntPlacedEver && timerName == "placeTNTpopupTimer") // Tutorial stuff
        {
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TNTHardcore", "al01_tntplace");
            placeTntPopupStarted = true;
        }

        if (!tntDetonatedEver && timerName == "detonatePopuptimer")
        {
            MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TNTDetonateMidcore", "al01_tntexplosion");
            detonatePopupStarted = true;
        }
    }
    #endregion
}


//-------------------------------------
//-------------OBJECTIVE1--------------
//-------------------------------------
[Serializable]
public class AL01_Obj1 : ObjectiveLogic
{
    /// <summary>
    /// 1 searching, 2 all six groups found, 3 success with al01_sgt10 playing, 4 al01_cmdr01
    /// playing, 5 finished.
    /// </summary>
    int stateObj1;
    int groupFound;
    const int MaxGroup = 6;
    /// <summary>
    /// 0 means the chatter channel is free, 1 means a group line is playing; only one group line is
    /// queued at a time.
    /// </summary>
    int channelState;
    /// <summary>
    /// Per-group chatter state: 0 idle, 1 queued, 2 playing; groups 4 and 6 add 3 (second line
    /// queued) and 4 (second line playing).
    /// </summary>
    int chatF1, chatF2, chatF3, chatF4, chatF5, chatF6;

    AL01 m;

    public override void OnStart()
    {
        // The mission singleton must be an AL01 for this cast to succeed.
        m = (AL01)MonoBehaviourSingleton<Mission>.instance;
        stateObj1 = 1;

        SetPlayerForUnitGroup("G_officer", PlayerId.Player1);
        m.officerP1.state.controlGroupID = ControlGroupID.Group1;
    }

    /// <summary>
    /// Only the officer finds groups; each location adds one to groupFound and shows progress, for
    /// example 3 of 6.
    /// </summary>
    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (unit == m.officerP1)
        {
            if (locationName == "L_f1")
            {
                StandUpAndFollow(1);
                chatF1 = 1;
                groupFound++;
                UpdateObjectiveText("al01_obj1b", groupFound, MaxGroup);
            }

            else if (locationName == "L_f2")
            {
                StandUpAndFollow(2);
                chatF2 = 1;
                groupFound++;
                UpdateObjectiveText("al01_obj1b", groupFound, MaxGroup);
            }

            else if (locationName == "L_f3")
            {
                StandUpAndFollow(3);
                chatF3 = 1;
                groupFound++;
                UpdateObjectiveText("al01_obj1b", groupFound, MaxGroup);
            }

            else if (locationName == "L_f4")
            {
                StandUpAndFollow(4);
                chatF4 = 1;
                groupFound++;
                UpdateObjectiveText("al01_obj1b", groupFound, MaxGroup);
            }

            else if (locationName == "L_f5")
            {
                StandUpAndFollow(5);
                chatF5 = 1;
                groupFound++;
                UpdateObjectiveText("al01_obj1b", groupFound, MaxGroup);
            }

            else if (locationName == "L_f6")
            {
                StandUpAndFollow(6);
                chatF6 = 1;
                groupFound++;
                UpdateObjectiveText("al01_obj1b", groupFound, MaxGroup);
            }
        }

        // Success waits until all six locations have been reached; the final step then runs in
        // OnServerUpdate.
        if (stateObj1 == 1 && groupFound == MaxGroup)
        {
            stateObj1 = 2;
        }
    }

    /// <summary>
    /// Example: grNum 5 disables L_f5, shows G_f5, stands its units and sends them to L_standby5.
    /// </summary>
    void StandUpAndFollow(int grNum)
    {
        DisableLocation("L_f" + grNum);
        ShowUnitGroup("G_f" + grNum, true);
        
        foreach (ServerUnit su in m.paraGr[grNum].units)
        {
            su.state.baseStance = UnitState.Stance.Standing;
            su.state.stance = UnitState.Stance.Standing;
            // Groups 1 to 3 follow the officer; groups 4 to 6 move to their standby locations
            // instead.
            if(grNum <= 3)
            {
                FollowUnit(su, m.officerP1);
            }
        }
        if (3 < grNum)
        {
            MoveToLocation("G_f" + grNum, "L_standby" + grNum, MoveMode.Directional, null, -1);
        }
    }

    /// <summary>
    /// Once per 20-tick cycle, with the channel free, the first pending line in this fixed order
    /// plays; success is checked last so it waits for queued lines.
    /// </summary>
    public override void OnServerUpdate()
    {
        if (channelState == 0 && m.serverFrameCount % 20 == 0)
        {
            if (chatF1 == 1)
            {
                chatF1 = 2;
                MissionChatter(Portrait.US_AirbSgt, "al01_sgt02");
                channelState = 1;
            }

            else if (chatF2 == 1)
            {
                chatF2 = 2;
                MissionChatter(Portrait.US_AirbSgt, "al01_sgt01");
                channelState = 1;
            }

            else if (chatF3 == 1)
            {
                chatF3 = 2;
                MissionChatter(Portrait.US_AirbSgt, "al01_sgt03");
                channelState = 1;
            }

            else if (chatF4 == 1)
            {
                chatF4 = 2;
                MissionChatter(Portrait.US_AirbSld, "al01_soldier02");
                channelState = 1;
            }

            else if (chatF4 == 3)
            {
                // Example for group 4: 1 plays al01_soldier02 and becomes 2, OnChatterEnded sets
                // 3, this plays al01_sgt07 and sets 4, and the next chatter end sets 0.
                chatF4 = 4;
                MissionChatter(Portrait.US_AirbSgt, "al01_sgt07");
                channelState = 1;
            }

            else if (chatF5 == 1)
            {
                chatF5 = 2;
                MissionChatter(Portrait.US_AirbSgt, "al01_sgt05");
                channelState = 1;
            }

            else if (chatF6 == 1)
            {
                chatF6 = 2;
                MissionChatter(Portrait.US_AirbSld, "al01_soldier01", duration: 0);
                channelState = 1;
            }

            else if (chatF6 == 3)
            {
                chatF6 = 4;
                MissionChatter(Portrait.US_AirbSgt, "al01_sgt06");
                channelState = 1;
            }

            else if (stateObj1 == 2)
            {
                // Moving to 3 keeps this branch from repeating even though channelState stays 0.
                stateObj1 = 3;
                SetObjectiveSuccess();

                // The officer is stopped and parked under Player3 without a control group;
                // KipakoltD later returns it to Player1.
                StopUnit(m.officerP1);
                SetPlayerForUnitGroup("G_officer", PlayerId.Player3);
                m.officerP1.state.controlGroupID = ControlGroupID.None;

                MissionChatter(Portrait.US_AirbSgt, "al01_sgt10", delay: 3);
            }
        }
    }

    /// <summary>
    /// Clears the first playing group flag in the same order OnServerUpdate used and frees the
    /// channel; two-line groups go on to state 3.
    /// </summary>
    public override void OnChatterEnded()
    {
        if (chatF1 == 2)
        {
            chatF1 = 0;
            channelState = 0;
        }

        else if (chatF2 == 2)
        {
            chatF2 = 0;
            channelState = 0;
        }

        else if (chatF3 == 2)
        {
            chatF3 = 0;
            channelState = 0;
        }

        else if (chatF4 == 2)
        {
            chatF4 = 3;
            channelState = 0;
        }

        else if (chatF4 == 4)
        {
            chatF4 = 0;
            channelState = 0;
        }

        else if (chatF5 == 2)
        {
            chatF5 = 0;
            channelState = 0;
        }

        else if (chatF6 == 2)
        {
            chatF6 = 3;
            channelState = 0;
        }

        else if (chatF6 == 4)
        {
            chatF6 = 0;
            channelState = 0;
        }

        // Runs outside the group chain, so the end of al01_sgt10 starts al01_cmdr01.
        if (stateObj1 == 3)
        {
            stateObj1 = 4;
            MissionChatter(Portrait.US_Commander, "al01_cmdr01");
        }

        else if (stateObj1 == 4)
        {
            // When al01_cmdr01 ends, al01_sgt11 plays, objective 2 is created and this objective
            // removes itself.
            stateObj1 = 5;
            MissionChatter(Portrait.US_AirbSgt, "al01_sgt11");
            CreateObjective<AL01_Obj2>("al01_obj2");
            DestroyObjective();
        }
    }
}
