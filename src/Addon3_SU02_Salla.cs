/*
 * Drives the Salla mission's setup, opening cutscene and mission-wide scripted behaviour. OnStart
 * assigns teams and nations, caches reinforcement groups, hides groups not yet in play, builds the
 * cutscene train from named units and enters camera cutscene mode. OnServerUpdate runs the sniper
 * fallback logic every frame, and on every 20th frame a one-second tick that hands reserve groups
 * to Player3, counts down passing trains, hands over a refuelled KV-2 and times the camera intro.
 * Intro chatter endings then advance startState until the core group returns to Player1 and the
 * first objective is created.
 */
using UnityEngine;

public class Addon3_SU02_Salla : Mission 
{
  /// <summary>
  /// Counts frames within the current second and is reset to 0 on each 20th; objectives test it
  /// with % 20 to act on the same tick.
  /// </summary>
  public ulong serverFrameCount = 0;
  public TrainSetup trainSetup = null;
  internal UnitGroup reinfGroup1 = null;
  internal UnitGroup reinfGroup2 = null;
  internal UnitGroup reinfGroup3 = null;
  internal UnitGroup reinfGroup4 = null;
  ulong missionTimerSec = 0;

  /// <summary>
  /// Intro step: 1 camera pan pending, 2 to 4 intro chatters playing, 5 intro over.
  /// </summary>
  int startState = 1;
  /// <summary>
  /// Sniper fallback step: even values 0, 2, 4 and 6 wait for the next wound, odd values mean a
  /// retreat is under way, and 7 is final.
  /// </summary>
  int kuolemaState = 0;
  /// <summary>
  /// True until the KV-2 has fuel; then the KV2 group passes to Player1 once.
  /// </summary>
  bool kv2Oofuel = true;
  ServerUnit unitKv2 = null;

  /// <summary>
  /// Second ticks left before the next passing train; 0 means no train is pending, and
  /// CreatePassingTrain sets it to StandardTrainCoolDown.
  /// </summary>
  internal int trainCoolDown = 0;
  internal const int StandardTrainCoolDown = 160;

  /// <summary>
  /// Five cutscene train units; the passing train uses TrainNum - 1 head units.
  /// </summary>
  const int TrainNum = 5;
  const int LoadNum = 4;

  readonly ServerUnit[] fixTrain = new ServerUnit[TrainNum];
  readonly ServerUnit[] fixFlatcar = new ServerUnit[LoadNum];
  readonly ServerUnit[] fixTrainLoad = new ServerUnit[LoadNum];

  public UnitPrototype locoProto;
  public UnitPrototype coalCarProto;
  public UnitPrototype flatCarProto;
  public UnitPrototype greenCarProt;
  public UnitPrototype redCarProto;
  /// <summary>
  /// Indexed by a random value from Kite.ServerRandom.Range(0, ProtoNum) to pick each passing
  /// train's cargo.
  /// </summary>
  public UnitPrototype[] landcraftProto = new UnitPrototype[ProtoNum];

  SplineData cutsceneTrainSpline = null;
  SplineData randomTrainSpline = null;
  UnitGroup randomTrainGroup = null;
  Location locTrainCreate = null;
  internal ServerUnit kuolemaUnit;

  private const int ProtoNum = 9;

  internal override void OnStart()
  {
    year = 1941;
    month = 8;
    secondStarThreshold = 15000;
    thirdStarThreshold = 17500;

    startState = 1;

    // Players 1 and 3 share Team1 as Soviets, while Player2 is Finnish and Player4 German on
    // Team2; Player3 later holds groups kept back from Player1.
    SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
    SetPlayerTeam(PlayerId.Player2, TeamId.Team2);

    SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
    SetPlayerTeam(PlayerId.Player4, TeamId.Team2);

    SetPlayerNation(PlayerId.Player1, Nation.Russian);
    SetPlayerNation(PlayerId.Player2, Nation.German);

    SetPlayerNation(PlayerId.Player3, Nation.Russian);
    SetPlayerNation(PlayerId.Player4, Nation.German);

    SetPlayerCountry(PlayerId.Player1, Country.SovietUnion);
    SetPlayerCountry(PlayerId.Player2, Country.Finland);

    SetPlayerCountry(PlayerId.Player3, Country.SovietUnion);
    SetPlayerCountry(PlayerId.Player4, Country.Germany);

    Debug.Log(">>> Aktív generális: " + MetaGameSingleton<PlayerProfile>.instance.GetSelectedGeneral() + "\n");

    //preset aircraft
    SetAirSupport(PlayerId.Player1, AircraftType.Recon, 1, 1);

    //set reinfs
    reinfGroup1 = GetUnitGroup("G_SU_reinf01");
    reinfGroup2 = GetUnitGroup("G_SU_reinf02");
    reinfGroup3 = GetUnitGroup("G_SU_reinf03");
    reinfGroup4 = GetUnitGroup("G_SU_reinf04");

    //train prep
    randomTrainGroup = GetUnitGroup("G_trainPack");
    locTrainCreate = GetLocation("L_trainCreate");
    randomTrainSpline = GameObject.Find("P_trainThrou").GetComponent<Spline>().data;

    unitKv2 = GetUnitByName("SU_KV-2_oofuel");

    // The sniper starts lying and inactive.
    kuolemaUnit = GetUnitByName("FIN_sniper_valkoinen_kuolema");
    kuolemaUnit.state.baseStance = UnitState.Stance.Lying;
    kuolemaUnit.state.stance = UnitState.Stance.Lying;
    if (kuolemaUnit != null) kuolemaUnit.SetActive(false);

    ShowUnitGroup("G_challenge01", false);
    ShowUnitGroup("G_challenge02", false);

    ShowUnitGroup("G_obj1_att01", false);
    ShowUnitGroup("G_obj1_att02", false);
    ShowUnitGroup("G_obj1_att03", false);
    ShowUnitGroup("G_obj1_att04", false);
    ShowUnitGroup("G_obj1_att05", false);

    ShowUnitGroup("G_FIN_obj3a", false);
    ShowUnitGroup("G_FIN_obj3b", false);
    ShowUnitGroup("G_FIN_obj3c", false);
    ShowUnitGroup("G_FIN_obj3d", false);

    ShowUnitGroup("G_FIN_obj3_extra1", false);
    ShowUnitGroup("G_FIN_obj3_extra2", false);
    ShowUnitGroup("G_FIN_obj3_extra3", false);

    ShowUnitGroup("G_FI_att_Balanced_FL", false);
    ShowUnitGroup("G_GE_reserve_FL", false);

    ShowUnitGroup("G_ATguns_DB", false);
    ShowUnitGroup("G_GE_PzGrds_DF", false);

    ShowUnitGroup("G_P3_guards", false);

    ShowUnitGroup("G_P3_patrol_1", false);
    ShowUnitGroup("G_P3_patrol_2", false);
    ShowUnitGroup("G_P3_patrol_3", false);
    ShowUnitGroup("G_P3_patrol_4", false);

    ShowUnitGroup("G_P3_patrol_round", false);

    ShowUnitGroup("G_volt_SU", false);
    ShowUnitGroup("G_volt_GE", false);
    ShowUnitGroup("G_volt_FIN", false);

    //preset cutscene train
    cutsceneTrainSpline = GameObject.Find("P_cutsceneTrain").GetComponent<Spline>().data;
    // Train00 to Train04 each attach to the unit before them on the cutscene spline; then
    // FlatCar00 to FlatCar03 take TrainLoad00 to TrainLoad03 as cargo and attach behind Train04 in
    // order.
    for (int i = 0; i < TrainNum; i++)
    {
      fixTrain[i] = GetUnitByName("Train0" + i);
      if (i != 0)
      {
        Player.AttachTrainSegment(fixTrain[i], fixTrain[i - 1], cutsceneTrainSpline);
      }
    }
    for (int i = 0; i < 4; i++)
    {
      fixFlatcar[i] = GetUnitByName("FlatCar0" + i);
      fixTrainLoad[i] = GetUnitByName("TrainLoad0" + i);
      fixFlatcar[i].cargoManager.StoreUnit(fixTrainLoad[i], true);

      Player.AttachTrainSegment(fixFlatcar[i], i == 0 ? fixTrain[4] : fixFlatcar[i - 1], cutsceneTrainSpline);
    }
    // Only the lead unit fixTrain[0] gets the follow-spline order, with EraseSelf queued after it.
    UnitCommand comm = new UnitCommand(UnitCommandType.FollowSpline)
    {
      spline = cutsceneTrainSpline
    };
    fixTrain[0].ExecuteCommand(comm, true);
    fixTrain[0].QueueCommand(new UnitCommand(UnitCommandType.EraseSelf));

    // Cutscene mode stays on until the last intro chatter ends in OnChatterEnded.
    EnableCameraCutsceneMode();
    cutsceneCamera.TurnTo(75.0f, 0.1f, null);
  }

  protected override void OnServerUpdate()
  {
    serverFrameCount++;

    //wounded sniper falls back under smoke
    if (kuolemaUnit.state.hp < 0.90)
    {
      // Checked every frame. A wound below 0.90 hp in an even state makes the sniper invulnerable,
      // throw smoke 15 units ahead along its facing, stand and queue a move to the next fallback
      // location with a 4 second timer; OnTimerEnded then teleports it there, restores hp to 1.0,
      // lays it down, clears invulnerability and sets the next even state. Example: hp 0.85 in
      // state 0 gives state 1, then state 2 when fallback1 ends.
      if (kuolemaState == 0) //start state
      {
        kuolemaState = 1;
        kuolemaUnit.state.isInvulnerable = true;
        kuolemaUnit.ExecuteCommand(new UnitCommand(UnitCommandType.AttackGroundWithSmokeGrenade) { targetPoint = kuolemaUnit.ServerPosition + kuolemaUnit.ServerYaw.ToDir() * 15.0f }, true);
        kuolemaUnit.QueueCommand(new UnitCommand(UnitCommandType.MoveToPoint) { targetPoint = GetLocation("L_kuolFallback1").position });
        kuolemaUnit.state.baseStance = UnitState.Stance.Standing;
        kuolemaUnit.state.stance = UnitState.Stance.Standing;
        StartTimer("fallback1", 4.0f);
      }

      else if (kuolemaState == 2) //second fallback
      {
        kuolemaState = 3;
        kuolemaUnit.state.isInvulnerable = true;
        kuolemaUnit.ExecuteCommand(new UnitCommand(UnitCommandType.AttackGroundWithSmokeGrenade) { targetPoint = kuolemaUnit.ServerPosition + kuolemaUnit.ServerYaw.ToDir() * 15.0f }, true);
        kuolemaUnit.QueueCommand(new UnitCommand(UnitCommandType.MoveToPoint) { targetPoint = GetLocation("L_kuolFallback2").position });
        kuolemaUnit.state.baseStance = UnitState.Stance.Standing;
        kuolemaUnit.state.stance = UnitState.Stance.Standing;
        StartTimer("fallback2", 4.0f);
      }

      else if (kuolemaState == 4) //third fallback
      {
        kuolemaState = 5;
        kuolemaUnit.state.isInvulnerable = true;
        kuolemaUnit.ExecuteCommand(new UnitCommand(UnitCommandType.AttackGroundWithSmokeGrenade) { targetPoint = kuolemaUnit.ServerPosition + kuolemaUnit.ServerYaw.ToDir() * 15.0f }, true);
        kuolemaUnit.QueueCommand(new UnitCommand(UnitCommandType.MoveToPoint) { targetPoint = GetLocation("L_kuolFallback3").position });
        kuolemaUnit.state.baseStance = UnitState.Stance.Standing;
        kuolemaUnit.state.stance = UnitState.Stance.Standing;
        StartTimer("fallback3", 4.0f);
      }

      else if (kuolemaState == 6) //last move to new location and start normal behavior
      {
        // State 6 is the last retreat: smoke and a move to fallback3 with no invulnerability or
        // timer, so state 7 is final and later wounds do nothing.
        kuolemaState = 7;
        kuolemaUnit.ExecuteCommand(new UnitCommand(UnitCommandType.AttackGroundWithSmokeGrenade) { targetPoint = kuolemaUnit.ServerPosition + kuolemaUnit.ServerYaw.ToDir() * 15.0f }, true);
        kuolemaUnit.QueueCommand(new UnitCommand(UnitCommandType.MoveToPoint) { targetPoint = GetLocation("L_kuolFallback3").position });
      }
    }

    //sec update only
    if (serverFrameCount % 20 == 0)
    {
      // Resetting keeps the counter in 0 to 19; missionTimerSec counts these 20-frame ticks as
      // seconds.
      serverFrameCount = 0;
      missionTimerSec++;

      // IsOutOfFuel(0) turning false means the KV-2 has been refuelled; kv2Oofuel limits the
      // hand-over to once.
      if (kv2Oofuel && unitKv2.state.resources.IsOutOfFuel(0) == false)
      {
        kv2Oofuel = false;
        SetPlayerForUnitGroup("G_KV2", PlayerId.Player1);
      }

      if (missionTimerSec == 1) //hide all reinfs and reserve
      {
        // The elite KV-1 joins reinforcement group 4 before that group is reassigned and hidden.
        // The core group and both crews go to Player3 here; the core returns to Player1 when the
        // intro ends, and each crew in the first objective when its vehicle is towed.
        ServerUnit elite = GetUnitByName("SU_KV-1_elite");
        SetUnitGroup(elite, reinfGroup4);

        SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player3);
        SetPlayerForUnitGroup("G_supplyCrew", PlayerId.Player3);
        SetPlayerForUnitGroup("G_t26Crew", PlayerId.Player3);

        SetPlayerForUnitGroup("G_SU_N_front", PlayerId.Player3);
        ShowUnitGroup("G_SU_N_front", false);

        SetPlayerForUnitGroup(reinfGroup1, PlayerId.Player3);
        SetPlayerForUnitGroup(reinfGroup2, PlayerId.Player3);
        SetPlayerForUnitGroup(reinfGroup3, PlayerId.Player3);
        SetPlayerForUnitGroup(reinfGroup4, PlayerId.Player3);

        ShowUnitGroup(reinfGroup1, false);
        ShowUnitGroup(reinfGroup2, false);
        ShowUnitGroup(reinfGroup3, false);
        ShowUnitGroup(reinfGroup4, false);
      }

      //train cooldown
      if (trainCoolDown > 0)
      {
        // Only the tick that takes the countdown from 1 to 0 builds a train; CreatePassingTrain
        // restarts it at 160, so trains then come every 160 second ticks.
        trainCoolDown--;
        if (trainCoolDown == 0)
        {
          // The load count sizes the flatcar and cargo arrays in CreatePassingTrain.
          int loadNum = Kite.ServerRandom.Range(4, 10);
          CreatePassingTrain(loadNum);
        }
      }

      //Turn cam left
      if (startState == 1 && missionTimerSec == MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 3)
      {
        // At titleDelaySec + 3 the camera pans to L_cam1 over 8 seconds; at + 7 the first intro
        // chatter starts and startState moves to 2.
        cutsceneCamera.MoveToPoint(GetLocation("L_cam1").position, 8.0f);
        cutsceneCamera.TurnTo(0f, 8.0f);
      }

      if (startState == 1 && missionTimerSec == MonoBehaviourSingleton<MissionHelper>.instance.titleDelaySec + 7)
      {
        startState = 2;
        MissionChatter(Portrait.SU_Commander, "a3_su02_cmdr01", 0f, 2f, MissionVoiceMode.Normal);
      }
    }

  }

  /// <summary>
  /// Builds a passing train at L_trainCreate, owned by Player3 in the train pack group: locomotive,
  /// coal car, red car and green car chained on the pass-through spline, then loadNumber flatcars,
  /// each carrying a randomly chosen vehicle created at L_transported. Example: loadNumber 6 gives
  /// 4 head units, 6 flatcars and 6 cargo units.
  /// </summary>
  private void CreatePassingTrain(int loadNumber)
  {
    Debug.Log(string.Format("<color=yellow>Passing train with {0} vehicle.\n</color>", loadNumber));

    ServerUnit[] trainServerUnits = new ServerUnit[TrainNum - 1];
    ServerUnit[] flatServerUnits = new ServerUnit[loadNumber];
    ServerUnit[] loadServerUnits = new ServerUnit[loadNumber];

    trainServerUnits[0] = CreateUnit(locoProto, locTrainCreate, PlayerId.Player3, randomTrainGroup, CreateUnitFlags.CompressedFormation);
    trainServerUnits[1] = CreateUnit(coalCarProto, locTrainCreate, PlayerId.Player3, randomTrainGroup, CreateUnitFlags.CompressedFormation);
    trainServerUnits[2] = CreateUnit(redCarProto, locTrainCreate, PlayerId.Player3, randomTrainGroup, CreateUnitFlags.CompressedFormation);
    trainServerUnits[3] = CreateUnit(greenCarProt, locTrainCreate, PlayerId.Player3, randomTrainGroup, CreateUnitFlags.CompressedFormation);

    for (int i = 1; i < TrainNum - 1; i++)
    {
      // Each head unit attaches to the one before it, starting at index 1 so the locomotive leads.
      Player.AttachTrainSegment(trainServerUnits[i], trainServerUnits[i - 1], randomTrainSpline);
    }

    for (int i = 0; i < loadNumber; i++)
    {
      int protoRandom = Kite.ServerRandom.Range(0, ProtoNum);
      loadServerUnits[i] = CreateUnit(landcraftProto[protoRandom], "L_transported", PlayerId.Player3);

      flatServerUnits[i] = CreateUnit(flatCarProto, locTrainCreate, PlayerId.Player3, randomTrainGroup, CreateUnitFlags.CompressedFormation);
      flatServerUnits[i].cargoManager.StoreUnit(loadServerUnits[i], true);

      // The first flatcar couples behind the green car at index 3, later ones behind the previous
      // flatcar.
      Player.AttachTrainSegment(flatServerUnits[i], i == 0 ? trainServerUnits[3] : flatServerUnits[i - 1], randomTrainSpline);

      UnitCommand comm = new UnitCommand(UnitCommandType.FollowSpline)
      {
        spline = randomTrainSpline
      };
      // The locomotive is ordered to follow the spline, with EraseSelf queued after the run.
      trainServerUnits[0].ExecuteCommand(comm, true);
      trainServerUnits[0].QueueCommand(new UnitCommand(UnitCommandType.EraseSelf));
    }

    // Restarts the countdown used in OnServerUpdate.
    trainCoolDown = StandardTrainCoolDown;
  }

  internal override void OnTimerEnded(string timerString)
  {
    // Does the same pan as the second tick at titleDelaySec + 3.
    if (timerString == "CamTurnLeftDelay")
    {
      cutsceneCamera.MoveToPoint(GetLocation("L_cam1").position, 8.0f);
      cutsceneCamera.TurnTo(0f, 8.0f);
    }

    // Ends a fallback: the sniper is teleported to the point it was walking to, healed to 1.0 so
    // the next 0.90 check starts fresh, laid down, made vulnerable and moved to the next waiting
    // state (2, 4 or 6).
    if (timerString == "fallback1")
    {
      kuolemaUnit.Teleport(GetLocation("L_kuolFallback1").position, true);
      kuolemaUnit.state.isInvulnerable = false;
      kuolemaUnit.state.hp = 1.0f;
      kuolemaUnit.state.baseStance = UnitState.Stance.Lying;
      kuolemaUnit.state.stance = UnitState.Stance.Lying;
      kuolemaState = 2;
    }
	  
    if (timerString == "fallback2")
    {
      kuolemaUnit.Teleport(GetLocation("L_kuolFallback2").position, true);
      kuolemaUnit.state.isInvulnerable = false;
      kuolemaUnit.state.hp = 1.0f;
      kuolemaUnit.state.baseStance = UnitState.Stance.Lying;
      kuolemaUnit.state.stance = UnitState.Stance.Lying;
      kuolemaState = 4;
    }

    if (timerString == "fallback3")
    {
      kuolemaUnit.Teleport(GetLocation("L_kuolFallback3").position, true);
      kuolemaUnit.state.isInvulnerable = false;
      kuolemaUnit.state.hp = 1.0f;
      kuolemaUnit.state.baseStance = UnitState.Stance.Lying;
      kuolemaUnit.state.stance = UnitState.Stance.Lying;
      kuolemaState = 6;
    }
  }

  /// <summary>
  /// Advances the intro on any chatter end while startState is 2 to 4, without checking which line
  /// ended; from state 5 on it does nothing.
  /// </summary>
  internal override void OnChatterEnded()
  {
    if (startState == 2)
    {
      startState = 3;
      MissionChatter(Portrait.SU_Commander, "a3_su02_cmdr02", 0f, 2f, MissionVoiceMode.Normal);
      cutsceneCamera.MoveToPoint(GetLocation("L_obj1_recovery").position, 9.0f);
    }
    else if (startState == 3)
    {
      startState = 4;
      MissionChatter(Portrait.SU_Commander, "a3_su02_cmdr03", 0f, 2f, MissionVoiceMode.Normal);
    }
    else if (startState == 4)
    {
      // After the last intro chatter, the core units return to Player1, cutscene mode ends and
      // Obj1 starts with its count at 0 of 2.
      startState = 5;
      SetPlayerForUnitGroup("G_player1_Core", PlayerId.Player1);
      DisableCameraCutsceneMode();

      CreateObjective<Addon3_SU02_Salla_Obj1>("a3_su02_obj1", 0, 2);
    }
  }
 
}
