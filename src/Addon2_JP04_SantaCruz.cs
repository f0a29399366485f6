/*
 * Runs a carrier battle mission. OnStart puts Player1 and Player3 on Team1 as Japan and Player2 on
 * Team2 as the United States, sets up and initializes twelve enemy WarshipLink ships using shared
 * property assets, and closes the map with four half-space walls. OnServerUpdate counts ticks of
 * 20 frames and queues three opening chatter lines. When the third line ends, two objectives are
 * created and a chain of tutorial popups starts. Obj1 then drives the enemy ships in turn, sends
 * the Enterprise away once it is hurt or the Hornet dies, and ends in victory. Obj2 ends in defeat
 * if Zuikaku dies.
 */
using Kite;
using Kite.Physics2D;
using System;
using UnityEngine;
using Random = UnityEngine.Random;

public class Addon2_JP04_SantaCruz : Mission
{
    [Header("Enemy: US Navy Offense")]
    public WarshipLink OffenseOakland;
    public WarshipLink OffenseMahan1;
    public WarshipLink OffenseMahan2;

    [Header("Enemy: US Navy Support")]
    public WarshipLink SupportOakland;
    public WarshipLink SupportMahan;

    [Header("Enemy: US Navy Carrier Support")]
    public WarshipLink SupportHornet;

    [Header("Enemy: US Navy Scout")]
    public WarshipLink ReinforceOakland;
    public WarshipLink ReinforceMahan1;
    public WarshipLink ReinforceMahan2;

    [Header("Enemy: US Navy Defense")]
    public WarshipLink DefenseEnterprise;
    public WarshipLink DefenseMahan1;
    public WarshipLink DefenseMahan2;

    [Header("Offense parameters")]
    public AttackerProperties attackerProperties;
    public AttackerProperties carrierBackupAttacker;
    public AttackerProperties destroyerBackupAttacker;

    [Header("Cruiser AI")]
    public FLAKHandlerProperties flakProperties;

    [Header("Destroyer AI")]
    public TorpedoHandlerProperties torpedoLauncherProperties;

    /// <summary>
    /// serverFrameCount counts up to 20 and then resets to zero, and missionTimerSec goes up by one
    /// at each reset. The tutorial timing below compares in units of missionTimerSec.
    /// </summary>
    internal ulong serverFrameCount;
    internal ulong missionTimerSec;

    private const float escortHalfRange = 75;

    /// <summary>
    /// These fields hold tutorial progress. The destroyer count goes from 0 to 2 and the carrier
    /// count from 0 to 3, and the cruiser flag is set once. lastTutorialMessage stores the
    /// missionTimerSec of the last popup, which spaces popups more than three ticks apart.
    /// </summary>
    internal int carrierTutorialCount = 0;
    internal bool cruiserTutorialHappened = false;
    internal bool moveTutorialHappened = false;
    internal int destroyerTutorialCount = 0;
    internal ulong lastTutorialMessage = 0;

    internal override void OnStart()
    {
        // Scores
        secondStarThreshold = 60000;
        thirdStarThreshold = 80000;

        // Diplomacy Changes
        SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
        SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
        SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
        SetPlayerNation(PlayerId.Player1, Nation.German);
        SetPlayerNation(PlayerId.Player2, Nation.Allied);
        SetPlayerNation(PlayerId.Player3, Nation.German);
        SetPlayerCountry(PlayerId.Player1, Country.Japan);
        SetPlayerCountry(PlayerId.Player2, Country.UnitedStates);
        SetPlayerCountry(PlayerId.Player3, Country.Japan);

        // Offense
        OffenseOakland.attackerProperties = attackerProperties;
        OffenseOakland.flakHandlerProperties = flakProperties;
        OffenseOakland.Initialize();

        OffenseMahan1.attackerProperties = destroyerBackupAttacker;
        OffenseMahan1.torpedoHandlerProperties = torpedoLauncherProperties;
        OffenseMahan1.Initialize();

        OffenseMahan2.attackerProperties = destroyerBackupAttacker;
        OffenseMahan2.torpedoHandlerProperties = torpedoLauncherProperties;
        OffenseMahan2.Initialize();

        // Support
        SupportOakland.attackerProperties = attackerProperties;
        SupportOakland.flakHandlerProperties = flakProperties;
        SupportOakland.Initialize();

        SupportMahan.attackerProperties = destroyerBackupAttacker;
        SupportMahan.torpedoHandlerProperties = torpedoLauncherProperties;
        SupportMahan.Initialize();

        // The Hornet gets no properties and is only initialized.
        SupportHornet.Initialize();

        // Scout
        ReinforceOakland.attackerProperties = attackerProperties;
        ReinforceOakland.flakHandlerProperties = flakProperties;
        ReinforceOakland.Initialize();

        ReinforceMahan1.attackerProperties = destroyerBackupAttacker;
        ReinforceMahan1.torpedoHandlerProperties = torpedoLauncherProperties;
        ReinforceMahan1.Initialize();

        ReinforceMahan2.attackerProperties = destroyerBackupAttacker;
        ReinforceMahan2.torpedoHandlerProperties = torpedoLauncherProperties;
        ReinforceMahan2.Initialize();

        // Defense
        DefenseEnterprise.Initialize();

        DefenseMahan1.torpedoHandlerProperties = torpedoLauncherProperties;
        DefenseMahan1.Initialize();

        DefenseMahan2.torpedoHandlerProperties = torpedoLauncherProperties;
        DefenseMahan2.Initialize();

        Body body;

        // Four fixed half-space bodies, each 1700 units from the origin on one axis, enclose the
        // play area. Each has its own angle (180, 0, -90 and 90 degrees) and restitution 0.9, and
        // each is marked as World class after it is added.
        body = GameLogic.instance.physicsWorld.AddBody(
            new BodyPrototype {
                shape = Shape.ShapeType.HalfSpace,
                density = 0,
                restitution = 0.9f,
                dragCoefficient = Vec2.zero,
                size = UnityEngine.Vector3.zero
            },
            null,
            new Vec2(0, 1700),
            Angle.FromDegrees(180),
            false
        );
        body.SetBodyClass(Body.BodyClass.World);

        body = GameLogic.instance.physicsWorld.AddBody(
            new BodyPrototype {
                shape = Shape.ShapeType.HalfSpace,
                density = 0,
                restitution = 0.9f,
                dragCoefficient = Vec2.zero,
                size = UnityEngine.Vector3.zero
            },
            null,
            new Vec2(0, -1700),
            Angle.FromDegrees(0),
            false
        );
        body.SetBodyClass(Body.BodyClass.World);

        body = GameLogic.instance.physicsWorld.AddBody(
            new BodyPrototype {
                shape = Shape.ShapeType.HalfSpace,
                density = 0,
                restitution = 0.9f,
                dragCoefficient = Vec2.zero,
                size = UnityEngine.Vector3.zero
            },
            null,
            new Vec2(1700, 0),
            Angle.FromDegrees(-90),
            false
        );
        body.SetBodyClass(Body.BodyClass.World);

        body = GameLogic.instance.physicsWorld.AddBody(
            new BodyPrototype {
                shape = Shape.ShapeType.HalfSpace,
                density = 0,
                restitution = 0.9f,
                dragCoefficient = Vec2.zero,
                size = UnityEngine.Vector3.zero
            },
            null,
            new Vec2(-1700, 0),
            Angle.FromDegrees(90),
            false
        );
        body.SetBodyClass(Body.BodyClass.World);

        StartCutscene();

		// DLC3
		if (GetCurrentChallenge() == ChallengeType.First)
		{
			GetUnitByName("IJN_Zuikaku").state.resources.navalBomber = 6;
			GetUnitByName("IJN_Zuikaku").state.resources.navalFighter = 6;
			GetUnitByName("IJN_Zuikaku").state.resources.navalTorpedoBomber = 6;
			GetUnitByName("IJN_Shokaku").state.resources.navalBomber = 6;
			GetUnitByName("IJN_Shokaku").state.resources.navalFighter = 6;
			GetUnitByName("IJN_Shokaku").state.resources.navalTorpedoBomber = 6;
		}
	}

	private void StartCutscene()
    {

    }

    private void SkipCutscene()
    {

    }

    protected override void OnServerUpdate()
    {
        // Resetting the counter every 20th frame keeps it small. For example, with titleDelaySec
        // at 3, the three commander lines are queued once, in order, on tick 8, because the check
        // is for equality.
        serverFrameCount++;
        if (serverFrameCount % 20 == 0)
        {
            serverFrameCount = 0;
            missionTimerSec++;

            if (missionTimerSec == (ulong)MissionHelper.instance.titleDelaySec + 5)
            {
                MissionChatter(Portrait.JP_NavyCommander, "a2_jp04_cmdr01", 0, 2);
                MissionChatter(Portrait.JP_NavyCommander, "a2_jp04_cmdr02", 0, 2);
                MissionChatter(Portrait.JP_NavyCommander, "a2_jp04_cmdr03", 0, 2);
            }
        }
    }

    internal override void OnChatterEnded()
    {
        // Only the end of the third opening line starts the mission. That event creates both
        // objectives, shows the navigation popup, stores the tick in lastTutorialMessage and waits
        // for the player's first move command.
        if (MissionHelper.instance.lastChatter.chatterCode == "a2_jp04_cmdr03")
        {
            CreateObjective<Addon2_JP04_SantaCruz_Obj1>("a2_jp04_obj1");
            CreateObjective<Addon2_JP04_SantaCruz_Obj2>("a2_jp04_obj2");

            MissionHelper.instance.StartTutorialPopup("A2_Tutorial_Navigation", "a2_tutorial_navigation");
            lastTutorialMessage = missionTimerSec;
            MissionHelper.instance.EnableServerEvent(TutorialServerEventType.MoveCommand);
        }
    }

    internal override void OnTutorialServerEvent(TutorialServerEventType type, ServerUnit unit)
    {
        // The first move command ends the navigation tutorial. The event is disabled again so this
        // runs once, and moveTutorialHappened opens the selection tutorials handled in
        // OnTutorialEvent.
        if (type == TutorialServerEventType.MoveCommand)
        {
            MissionHelper.instance.StopTutorial();

            MissionHelper.instance.DisableServerEvent(TutorialServerEventType.MoveCommand);
            moveTutorialHappened = true;
            MissionHelper.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7);
            Debug.Log("started select tutorial");
        }
    }

    internal override void OnTutorialEvent(TutorialType type)
    {
        // A closed popup brings back the selection tip. Other events do nothing until the move
        // tutorial is done.
        if (type == TutorialType.TutorialPopupEnded)
		{
			MissionHelper.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7);
		}
        else
        {
            Debug.Log("LastTutorial: " + lastTutorialMessage);
            Debug.Log("missiontimer: " + missionTimerSec);
            if (moveTutorialHappened == true)
            {
                // A selection only shows a popup if more than three ticks have passed since the
                // last one. For example, with the last popup at 10, an event at 13 fails because
                // 13 < 13 is false, and it only restarts the tip. An event at 14 passes.
                if ((lastTutorialMessage + 3) < missionTimerSec)
                {
                    switch (type)
                    {
                        case TutorialType.TipSelectDestroyer:
                            // The first destroyer selection shows the torpedo popup, and the
                            // second shows the sea mine popup. Later selections do nothing.
                            if (destroyerTutorialCount == 0)
                            /* 1. If destroyer selected (once) */
                            {
                                MissionHelper.instance.StartTutorialPopup("A2_Tutorial_TorpedoLaunch", "a2_tutorial_torpedoLaunch");
                                lastTutorialMessage = missionTimerSec;
                                destroyerTutorialCount++;
                                MissionHelper.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7);
                            }
                            else if (destroyerTutorialCount == 1)
                            /* 2. (select 2nd time) */
                            {
                                MissionHelper.instance.StartTutorialPopup("A2_Tutorial_SeaMine", "a2_tutorial_seamine");
                                lastTutorialMessage = missionTimerSec;
                                destroyerTutorialCount++;
                                MissionHelper.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7);
                            }
                            break;

                        case TutorialType.TipSelectCrusier:
                            // The flak popup is shown only on the first cruiser selection.
                            if (cruiserTutorialHappened == false)
                            {
                                Debug.Log("cruiser tutorial happened"); /*if cruiser selected (once)*/
                                MissionHelper.instance.StartTutorialPopup("A2_Tutorial_FlakBarrage", "a2_tutorial_flakbarrage");
                                lastTutorialMessage = missionTimerSec;
                                cruiserTutorialHappened = true;
                                MissionHelper.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7);
                            }
                            break;

                        case TutorialType.TipSelectCarrier:
                            //if carrier selected (3 times)
                            if (carrierTutorialCount == 0)
                            // High level bomber
                            {
                                MissionHelper.instance.StartTutorialPopup("A2_Tutorial_TacBomber", "a2_tutorial_tacbomber");
                                lastTutorialMessage = missionTimerSec;
                                carrierTutorialCount++;
                                MissionHelper.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7);
                            }
                            else if (carrierTutorialCount == 1)
                            // Fighter
                            {
                                MissionHelper.instance.StartTutorialPopup("A2_Tutorial_Fighter", "a2_tutorial_fighter");
                                lastTutorialMessage = missionTimerSec;
                                carrierTutorialCount++;
                                MissionHelper.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7);
                            }
                            else if (carrierTutorialCount == 2)
                            // Torpedo Bomber
                            {
                                MissionHelper.instance.StartTutorialPopup("A2_Tutorial_TorpedoBomber", "a2_tutorial_torpedobomber");
                                lastTutorialMessage = missionTimerSec;
                                carrierTutorialCount++;
                                MissionHelper.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7);
                            }
                            break;
                    }
                    // This runs after the switch, so when the sixth popup makes every count
                    // complete, the selection tip that branch just started is stopped at once.
                    if (destroyerTutorialCount == 2 && cruiserTutorialHappened == true && carrierTutorialCount == 3)
                    { MissionHelper.instance.StopTutorial(); }
                }
                else
                { MissionHelper.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7); }
            }
        }
    }

    /// <summary>
    /// Runs the enemy AI each update and decides when the Enterprise withdraws and when the mission
    /// is won.
    /// </summary>
    public class Addon2_JP04_SantaCruz_Obj1 : ObjectiveLogic
    {
        /// <summary>
        /// m is the running mission, cast in OnStart. OnServerUpdate and the callbacks use it, so
        /// they rely on OnStart having run first.
        /// </summary>
        private Addon2_JP04_SantaCruz m;
        private int aiCount = 0;

        private bool EnterpriseEscaped = false;
        private bool EnterpriseArrived = false;

        private const string enterpriseEscapeLocation = "L_EnterpriseEscape";
        /// <summary>
        /// The distance is stored squared so it can be compared with sqrMagnitude directly. That
        /// means a radius of 150 units.
        /// </summary>
        private const float enterpriseArriveDistanceSqr = 150 * 150;

        public override void OnStart()
        {
            m = (Addon2_JP04_SantaCruz)Mission.instance;

            // aiCount is the sum of CountSequences over all twelve links, including the Enterprise
            // after it stops being updated, and it is the divisor for each turn.
            aiCount += m.OffenseOakland.CountSequences();
            aiCount += m.OffenseMahan1.CountSequences();
            aiCount += m.OffenseMahan2.CountSequences();

            aiCount += m.SupportOakland.CountSequences();
            aiCount += m.SupportHornet.CountSequences();
            aiCount += m.SupportMahan.CountSequences();

            aiCount += m.ReinforceOakland.CountSequences();
            aiCount += m.ReinforceMahan1.CountSequences();
            aiCount += m.ReinforceMahan2.CountSequences();

            aiCount += m.DefenseEnterprise.CountSequences();
            aiCount += m.DefenseMahan1.CountSequences();
            aiCount += m.DefenseMahan2.CountSequences();
        }

        public override void OnServerUpdate()
        {
            // turn moves through 0 to aiCount − 1 as frames pass. Each link gets that turn and a
            // running index passed by reference, in the fixed order below.
            int turn = GameLogic.instance.frameCount % aiCount;
            int index = 0;

            m.OffenseOakland.ServerUpdate(turn, ref index);
            m.OffenseMahan1.ServerUpdate(turn, ref index);
            m.OffenseMahan2.ServerUpdate(turn, ref index);

            m.SupportOakland.ServerUpdate(turn, ref index);
            m.SupportMahan.ServerUpdate(turn, ref index);
            m.SupportHornet.ServerUpdate(turn, ref index);

            m.ReinforceOakland.ServerUpdate(turn, ref index);
            m.ReinforceMahan1.ServerUpdate(turn, ref index);
            m.ReinforceMahan2.ServerUpdate(turn, ref index);

            // After the escape starts, the Enterprise link no longer gets updates, which leaves
            // the unit to the move issued by UpdateEnterpriseEscape.
            if (!EnterpriseEscaped)
            {
                m.DefenseEnterprise.ServerUpdate(turn, ref index);
            }

            m.DefenseMahan1.ServerUpdate(turn, ref index);
            m.DefenseMahan2.ServerUpdate(turn, ref index);

            // The first time the Enterprise's hp drops below 0.5, two chatter lines play, it
            // becomes invulnerable and the escape starts. The flag stops this from repeating.
            if (!EnterpriseEscaped && m.DefenseEnterprise.server.state.hp < 0.5f)
            {
                MissionChatter(Portrait.JP_NavySergeant, "a2_jp04_officer02");
                MissionChatter(Portrait.JP_NavyCommander, "a2_jp04_cmdr05");
                m.DefenseEnterprise.server.state.isInvulnerable = true;
                EnterpriseEscaped = true;
            }

            UpdateEnterpriseEscape();
        }

        public override void OnUnitDied(ServerUnit unit)
        {
            // Losing the Hornet plays two lines and also starts the Enterprise escape if it has
            // not started yet. Victory waits until cmdr04 finishes.
            if (unit.name == "USS_HornetCV-8")
            {
                MissionChatter(Portrait.JP_NavySergeant, "a2_jp04_officer01");
                MissionChatter(Portrait.JP_NavyCommander, "a2_jp04_cmdr04");

                if (!EnterpriseEscaped)
                {
                    m.DefenseEnterprise.server.state.isInvulnerable = true;
                    EnterpriseEscaped = true;
                }
            }
        }

        public override void OnChatterEnded()
        {
            if (MissionHelper.instance.lastChatter.chatterCode == "a2_jp04_cmdr04")
            {
                MissionHelper.instance.RatingsAndVictory();
            }
        }

        void UpdateEnterpriseEscape()
        {
            // This does nothing before the escape starts or after arrival.
            if (!EnterpriseEscaped || EnterpriseArrived)
            {
                return;
            }

            Location escapeLoc = GetLocation(enterpriseEscapeLocation);
            ServerUnit enterprise = m.DefenseEnterprise.server;

            // The move is issued again whenever the Enterprise has no command, has a command that
            // is not movement, or is moving somewhere other than the escape point. So an
            // interrupted or finished move is restored on the next update.
            if (enterprise.currentCommand == null || !enterprise.currentCommand.IsMovementType() || !Vec2.Approximately(enterprise.currentCommand.targetPoint, escapeLoc.position))
            {
                MoveToLocation(m.DefenseEnterprise.server, enterpriseEscapeLocation, MoveMode.EdgeWalk, EnterpriseArrivedDelegate);
            }
        }

        void EnterpriseArrivedDelegate(ServerUnit executor, UnitCommand command)
        {
            Location escapeLoc = GetLocation(enterpriseEscapeLocation);
            ServerUnit enterprise = m.DefenseEnterprise.server;
            // The callback accepts arrival only within 150 units of the escape point. Otherwise
            // EnterpriseArrived stays false and UpdateEnterpriseEscape keeps sending the ship
            // back.
            if ((escapeLoc.position - enterprise.ServerPosition).sqrMagnitude < enterpriseArriveDistanceSqr)
            {
                EnterpriseArrived = true;
            }
        }
    }

    /// <summary>
    /// Ends the mission in defeat when Zuikaku is destroyed, after its chatter line finishes.
    /// </summary>
    public class Addon2_JP04_SantaCruz_Obj2 : ObjectiveLogic
    {
        public override void OnUnitDied(ServerUnit unit)
        {
            if (unit.name == "IJN_Zuikaku")
            {
                MissionChatter(Portrait.JP_NavyCommander, "a2_jp04_cmdr06");
            }
        }

        public override void OnChatterEnded()
        {
            if (MissionHelper.instance.lastChatter.chatterCode == "a2_jp04_cmdr06")
            {
                this.Defeat();
            }
        }
    }
}
