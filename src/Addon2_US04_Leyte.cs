/*
 * A scripted naval mission. OnStart assigns players to teams, nations and countries. It caches
 * server units for the player ships, configures the enemy WarshipLink AIs with shared flak,
 * torpedo and attacker properties, and adds four static half-space bodies around the origin.
 * OnServerUpdate advances missionTimerSec once every 20 server updates, and at titleDelaySec + 5
 * it queues four briefing lines. When the last briefing line ends, OnChatterEnded creates both
 * objectives and starts the navigation tutorial. Tutorial events then unlock a chain of ship-type
 * popups, spaced by comparing missionTimerSec against lastTutorialMessage.
 */
using Kite.Physics2D;
using UnityEngine;

public class Addon2_US04_Leyte : Mission
{
	/// <summary>
	/// Counts server updates within the current step and is reset to 0 whenever it reaches a
	/// multiple of 20, so it stays between 0 and 19.
	/// </summary>
	internal ulong serverFrameCount;

	/// <summary>
	/// Goes up by one every 20 server updates. It times the briefing and spaces tutorial popups.
	/// </summary>
	internal ulong missionTimerSec;

	/// <summary>
	/// Steps from 0 to 3 through the tactical bomber, fighter and torpedo bomber popups. At 3, no
	/// further carrier popup is shown.
	/// </summary>
	internal int carrierTutorialCount;

	internal bool cruiserTutorialHappened;

	internal bool moveTutorialHappened;

	/// <summary>
	/// Steps from 0 to 2 through the torpedo launch and sea mine popups.
	/// </summary>
	internal int destroyerTutorialCount;

	/// <summary>
	/// Value of missionTimerSec when the last popup started. A new popup needs the timer to be more
	/// than 3 past it.
	/// </summary>
	internal ulong lastTutorialMessage;

	[Header("Player: US Navy")]
	[KiteSerializer.Transient]
	public GameObject enterprise;

	/// <summary>
	/// Filled in OnStart only when the GameObject and its Unit component both exist; otherwise it
	/// stays null.
	/// </summary>
	internal ServerUnit serverentErprise;

	[KiteSerializer.Transient]
	public GameObject oakland1;

	internal ServerUnit serverentOakland1;

	[KiteSerializer.Transient]
	public GameObject oakland2;

	internal ServerUnit serverentOakland2;

	[KiteSerializer.Transient]
	public GameObject mahan1;

	internal ServerUnit serverMahan1;

	[KiteSerializer.Transient]
	public GameObject mahan2;

	internal ServerUnit serverMahan2;

	[KiteSerializer.Transient]
	public GameObject mahan3;

	internal ServerUnit serverMahan3;

	[KiteSerializer.Transient]
	public GameObject mahan4;

	internal ServerUnit serverMahan4;

	[Header("Enemy: Japanese Navy")]
	public WarshipLink zuikaku;

	public WarshipLink takao;

	public WarshipLink takao2;

	public WarshipLink shigure1;

	public WarshipLink shigure2;

	public WarshipLink shigure3;

	public WarshipLink shigure4;

	[Header("Cruiser AI")]
	public FLAKHandlerProperties flakProperties;

	[Header("Destroyer AI")]
	public TorpedoHandlerProperties torpedoLauncherProperties;

	public AttackerProperties destroyerBackupAttacker;

	/// <summary>
	/// Loss condition: the player's carrier dying.
	/// </summary>
	public class Addon2_US04_Leyte_Obj2 : ObjectiveLogic
	{
		public override void OnUnitDied(ServerUnit unit)
		{
			// Matches the unit by exact name. Any other unit's death is ignored.
			if (unit.name == "USS_EnterpriseCV-6-Late")
			{
				MissionChatter(Portrait.US_NavyCommander, "a2_us04_cmdr05", 0f, 2f, MissionVoiceMode.Normal);
			}
		}

		public override void OnChatterEnded()
		{
			// Defeat is deferred until the cmdr05 line finishes, so the line plays before the
			// loss.
			if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a2_us04_cmdr05")
			{
				Defeat();
			}
		}
	}

	public class Addon2_US04_Leyte_Obj1 : ObjectiveLogic
	{
		/// <summary>
		/// The cast throws if the mission singleton is not this mission type.
		/// </summary>
		private Addon2_US04_Leyte m;

		/// <summary>
		/// Total number of AI sequences across all seven enemy links. OnServerUpdate uses it as the
		/// modulus.
		/// </summary>
		private int aiCount;

		public override void OnStart()
		{
			m = (Addon2_US04_Leyte)MonoBehaviourSingleton<Mission>.instance;
			// aiCount starts at 0 and sums in a fixed link order. If the total stays 0, the modulo
			// in OnServerUpdate divides by zero.
			aiCount += m.zuikaku.CountSequences();
			aiCount += m.takao.CountSequences();
			aiCount += m.takao2.CountSequences();
			aiCount += m.shigure1.CountSequences();
			aiCount += m.shigure2.CountSequences();
			aiCount += m.shigure3.CountSequences();
			aiCount += m.shigure4.CountSequences();
		}

		public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
		{
			// Both conditions must hold: the L_Escape location and the Zuikaku unit.
			if (locationName == "L_Escape" && unit.name == "IJN_Zuikaku")
			{
				MissionChatter(Portrait.US_NavyCommander, "a2_us04_cmdr06", 0f, 2f, MissionVoiceMode.Normal);
			}
		}

		public override void OnChatterEnded()
		{
			if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a2_us04_cmdr06")
			{
				Defeat();
			}
			// The two checks are independent. cmdr06 ends in defeat, while cmdr04, queued on
			// Zuikaku's death, ends in ratings and victory.
			if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a2_us04_cmdr04")
			{
				MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
			}
		}

		public override void OnUnitDied(ServerUnit unit)
		{
			if (unit.name == "IJN_Zuikaku")
			{
				MissionChatter(Portrait.US_NavyCommander, "a2_us04_cmdr04", 0f, 2f, MissionVoiceMode.Normal);
			}
		}

		public override void OnServerUpdate()
		{
			// One index per frame is picked from the combined range. For example, aiCount 10 at
			// frame 23 gives i = 3. offset starts at 0 and passes by ref through the links in the
			// same order OnStart counted them.
			int i = MonoBehaviourSingleton<GameLogic>.instance.frameCount % aiCount;
			int offset = 0;
			m.zuikaku.ServerUpdate(i, ref offset);
			m.takao.ServerUpdate(i, ref offset);
			m.takao2.ServerUpdate(i, ref offset);
			m.shigure1.ServerUpdate(i, ref offset);
			m.shigure2.ServerUpdate(i, ref offset);
			m.shigure3.ServerUpdate(i, ref offset);
			m.shigure4.ServerUpdate(i, ref offset);
		}
	}

	internal override void OnStart()
	{
		// Score thresholds for the second and third star.
		secondStarThreshold = 40000;
		thirdStarThreshold = 65000;
		// Players 1 and 3 share Team1 as Allied/United States. Player2 is on Team2 with the German
		// nation but the Japan country.
		SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		SetPlayerNation(PlayerId.Player1, Nation.Allied);
		SetPlayerNation(PlayerId.Player2, Nation.German);
		SetPlayerNation(PlayerId.Player3, Nation.Allied);
		SetPlayerCountry(PlayerId.Player1, Country.UnitedStates);
		SetPlayerCountry(PlayerId.Player2, Country.Japan);
		SetPlayerCountry(PlayerId.Player3, Country.UnitedStates);
		// Each player ship goes through the same two null checks. A missing object or Unit
		// component leaves its server field null, and startup continues.
		if (enterprise != null)
		{
			Unit enterpriseUnit = enterprise.GetComponent<Unit>();
			if (enterpriseUnit != null)
			{
				serverentErprise = enterpriseUnit.serverUnit;
			}
		}
		if (oakland1 != null)
		{
			Unit oakland1Unit = oakland1.GetComponent<Unit>();
			if (oakland1Unit != null)
			{
				serverentOakland1 = oakland1Unit.serverUnit;
			}
		}
		if (oakland2 != null)
		{
			Unit oakland2Unit = oakland2.GetComponent<Unit>();
			if (oakland2Unit != null)
			{
				serverentOakland2 = oakland2Unit.serverUnit;
			}
		}
		if (mahan1 != null)
		{
			Unit mahan1Unit = mahan1.GetComponent<Unit>();
			if (mahan1Unit != null)
			{
				serverMahan1 = mahan1Unit.serverUnit;
			}
		}
		if (mahan2 != null)
		{
			Unit mahan2Unit = mahan2.GetComponent<Unit>();
			if (mahan2Unit != null)
			{
				serverMahan2 = mahan2Unit.serverUnit;
			}
		}
		if (mahan3 != null)
		{
			Unit mahan3Unit = mahan3.GetComponent<Unit>();
			if (mahan3Unit != null)
			{
				serverMahan3 = mahan3Unit.serverUnit;
			}
		}
		if (mahan4 != null)
		{
			Unit mahan4Unit = mahan4.GetComponent<Unit>();
			if (mahan4Unit != null)
			{
				serverMahan4 = mahan4Unit.serverUnit;
			}
		}
		// Each link's handler and attacker properties are assigned before Initialize is called on
		// it. Both cruisers share one flak setup, and all four destroyers share the torpedo and
		// backup attacker setups.
		zuikaku.Initialize();
		takao.flakHandlerProperties = flakProperties;
		takao.Initialize();
		takao2.flakHandlerProperties = flakProperties;
		takao2.Initialize();
		shigure1.torpedoHandlerProperties = torpedoLauncherProperties;
		shigure1.attackerProperties = destroyerBackupAttacker;
		shigure1.Initialize();
		shigure2.torpedoHandlerProperties = torpedoLauncherProperties;
		shigure2.attackerProperties = destroyerBackupAttacker;
		shigure2.Initialize();
		shigure3.torpedoHandlerProperties = torpedoLauncherProperties;
		shigure3.attackerProperties = destroyerBackupAttacker;
		shigure3.Initialize();
		shigure4.torpedoHandlerProperties = torpedoLauncherProperties;
		shigure4.attackerProperties = destroyerBackupAttacker;
		shigure4.Initialize();
		// First of four half-space bodies, placed 1700 units from the origin on each axis, with
		// angles 90 degrees apart. All four have zero density, no drag and restitution 0.9.
		global::Kite.Physics2D.Body body = MonoBehaviourSingleton<GameLogic>.instance.physicsWorld.AddBody(new BodyPrototype
		{
			shape = Shape.ShapeType.HalfSpace,
			density = 0f,
			restitution = 0.9f,
			dragCoefficient = global::Kite.Vec2.zero,
			size = Vector3.zero
		}, null, new global::Kite.Vec2(0f, 1700f), global::Kite.Angle.FromDegrees(180f), false);
		// Every wall is marked as a World body right after it is added.
		body.SetBodyClass(global::Kite.Physics2D.Body.BodyClass.World);
		body = MonoBehaviourSingleton<GameLogic>.instance.physicsWorld.AddBody(new BodyPrototype
		{
			shape = Shape.ShapeType.HalfSpace,
			density = 0f,
			restitution = 0.9f,
			dragCoefficient = global::Kite.Vec2.zero,
			size = Vector3.zero
		}, null, new global::Kite.Vec2(0f, -1700f), global::Kite.Angle.FromDegrees(0f), false);
		body.SetBodyClass(global::Kite.Physics2D.Body.BodyClass.World);
		body = MonoBehaviourSingleton<GameLogic>.instance.physicsWorld.AddBody(new BodyPrototype
		{
			shape = Shape.ShapeType.HalfSpace,
			density = 0f,
			restitution = 0.9f,
			dragCoefficient = global::Kite.Vec2.zero,
			size = Vector3.zero
		}, null, new global::Kite.Vec2(1700f, 0f), global::Kite.Angle.FromDegrees(-90f), false);
		body.SetBodyClass(global::Kite.Physics2D.Body.BodyClass.World);
		body = MonoBehaviourSingleton<GameLogic>.instance.physicsWorld.AddBody(new BodyPrototype
		{
			shape = Shape.ShapeType.HalfSpace,
			density = 0f,
			restitution = 0.9f,
			dragCoefficient = global::Kite.Vec2.zero,
			size = Vector3.zero
		}, null, new global::Kite.Vec2(-1700f, 0f), global::Kite.Angle.FromDegrees(90f), false);
		body.SetBodyClass(global::Kite.Physics2D.Body.BodyClass.World);
		StartCutscene();
		// Only the first challenge clears Zuikaku's engine damage flag; other challenges leave it
		// as is.
		if (GetCurrentChallenge() == ChallengeType.First)
		{
			zuikaku.server.state.engineDamaged = false;
		}
	}

	private void StartCutscene()
	{
	}

	private void SkipCutscene()
	{
	}

	/// <summary>
	/// Runs every server update. The counter reaches 20, resets, and the timer goes up by 1, so the
	/// timer reads 3 after 60 updates.
	/// </summary>
	protected override void OnServerUpdate()
	{
		serverFrameCount++;
		if (serverFrameCount % 20 == 0L)
		{
			serverFrameCount = 0uL;
			missionTimerSec++;
			// An equality test, so the briefing is queued once, when the timer reaches
			// titleDelaySec + 5. The four lines are queued in order, ending with cmdr03.
			if (missionTimerSec == MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 5)
			{
				MissionChatter(Portrait.US_NavyCommander, "a2_us04_cmdr01", 0f, 2f, MissionVoiceMode.Normal);
				MissionChatter(Portrait.US_NavyCommander, "a2_us04_cmdr02", 0f, 2f, MissionVoiceMode.Normal);
				MissionChatter(Portrait.US_NavySergeant, "a2_us04_sailor01", 0f, 2f, MissionVoiceMode.Normal);
				MissionChatter(Portrait.US_NavyCommander, "a2_us04_cmdr03", 0f, 2f, MissionVoiceMode.Normal);
			}
		}
	}

	internal override void OnChatterEnded()
	{
		// cmdr03 is the last briefing line, so objectives and the tutorial start only after the
		// whole briefing has played.
		if (MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "a2_us04_cmdr03")
		{
			CreateObjective<Addon2_US04_Leyte_Obj1>("a2_us04_obj1");
			CreateObjective<Addon2_US04_Leyte_Obj2>("a2_us04_obj2");
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("A2_Tutorial_Navigation", "a2_tutorial_navigation");
			// Stamps the time so the three-step popup spacing counts from the navigation popup.
			lastTutorialMessage = missionTimerSec;
			MonoBehaviourSingleton<MissionHelper>.instance.EnableServerEvent(TutorialServerEventType.MoveCommand);
		}
	}

	internal override void OnTutorialServerEvent(TutorialServerEventType type, ServerUnit unit)
	{
		// The first move command closes the navigation tutorial and turns off the event, so it
		// fires only once. It also sets moveTutorialHappened, which unlocks the ship-type popups.
		if (type == TutorialServerEventType.MoveCommand)
		{
			MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();
			MonoBehaviourSingleton<MissionHelper>.instance.DisableServerEvent(TutorialServerEventType.MoveCommand);
			moveTutorialHappened = true;
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7f);
			Debug.Log("started select tutorial");
		}
	}

	internal override void OnTutorialEvent(TutorialType type)
	{
		// When any popup ends, the selection tip is shown again to prompt the next ship selection.
		if (type == TutorialType.TutorialPopupEnded)
		{
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7f);
		}
		else
		{
			Debug.Log("LastTutorial: " + lastTutorialMessage);
			Debug.Log("missiontimer: " + missionTimerSec);
			// Selection events are ignored until the player has issued a move command.
			if (!moveTutorialHappened)
			{
				return;
			}
			// Spacing check: if the last popup was at 10, nothing new shows until the timer
			// reaches 14.
			if (lastTutorialMessage + 3 < missionTimerSec)
			{
				switch (type)
				{
				// Each destroyer selection shows the next popup, while destroyerTutorialCount is 0
				// or 1, then re-arms the selection tip.
				case TutorialType.TipSelectDestroyer:
					if (destroyerTutorialCount == 0)
					{
						MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("A2_Tutorial_TorpedoLaunch", "a2_tutorial_torpedoLaunch");
						lastTutorialMessage = missionTimerSec;
						destroyerTutorialCount++;
						MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7f);
					}
					else if (destroyerTutorialCount == 1)
					{
						MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("A2_Tutorial_SeaMine", "a2_tutorial_seamine");
						lastTutorialMessage = missionTimerSec;
						destroyerTutorialCount++;
						MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7f);
					}
					break;
				// The flak popup shows once, guarded by cruiserTutorialHappened.
				case TutorialType.TipSelectCrusier:
					if (!cruiserTutorialHappened)
					{
						Debug.Log("cruiser tutorial happened");
						MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("A2_Tutorial_FlakBarrage", "a2_tutorial_flakbarrage");
						lastTutorialMessage = missionTimerSec;
						cruiserTutorialHappened = true;
						MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7f);
					}
					break;
				// Carrier selections walk through three popups in turn, one per qualifying event.
				case TutorialType.TipSelectCarrier:
					if (carrierTutorialCount == 0)
					{
						MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("A2_Tutorial_TacBomber", "a2_tutorial_tacbomber");
						lastTutorialMessage = missionTimerSec;
						carrierTutorialCount++;
						MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7f);
					}
					else if (carrierTutorialCount == 1)
					{
						MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("A2_Tutorial_Fighter", "a2_tutorial_fighter");
						lastTutorialMessage = missionTimerSec;
						carrierTutorialCount++;
						MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7f);
					}
					else if (carrierTutorialCount == 2)
					{
						MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("A2_Tutorial_TorpedoBomber", "a2_tutorial_torpedobomber");
						lastTutorialMessage = missionTimerSec;
						carrierTutorialCount++;
						MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7f);
					}
					break;
				}
				// Once all six ship-type popups have shown (two destroyer, one cruiser, three
				// carrier), the tutorial is stopped.
				if (destroyerTutorialCount == 2 && cruiserTutorialHappened && carrierTutorialCount == 3)
				{
					MonoBehaviourSingleton<MissionHelper>.instance.StopTutorial();
				}
			}
			else
			{
				// When an event comes too soon, no popup is shown and no counter advances. The
				// selection tip is restarted so the player can trigger it again later.
				MonoBehaviourSingleton<MissionHelper>.instance.StartTutorial(TutorialType.TipNavalSelect, false, 7f);
			}
		}
	}
}
