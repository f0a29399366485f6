/*
 * Runs the fifth objective of SU02: stopping an enemy convoy of 15 units, of which at most 9 may
 * reach the end of P_obj5_convoy. OnStart fills the convoy's unit table, reveals the spear crew
 * and sends its three tanks along paths where they become fortified, then starts the G_convoy
 * movement. OnServerUpdate calls CreateConvoyUnit every 5 ticks of 20 server frames. The first
 * calls place four fortified defenders, and later calls spawn the convoy one unit at a time.
 * OnConvoyReachedDestination and OnUnitDied keep the escape and kill counts and the objective text
 * and decide success or failure. The closing chatter then calls victory or defeat.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class SU02_Obj5 : ObjectiveLogic
{
	private int obj5timer;

	private Marker enter;

	private Marker exit;

	private bool convoyBeingCreated;

	private bool convoyDef1;

	private bool convoyDef2;

	private bool convoyDef3;

	private bool convoyDef4;

	private UnitPrototype[] convoyUnits;

	/// <summary>
	/// Holds convoy units that are spawned and not yet escaped or destroyed. Defenders and spear
	/// tanks are never added, so their deaths do not count.
	/// </summary>
	private List<ServerUnit> actualConvoy;

	private int convoyCreateTimer;

	/// <summary>
	/// Index of the next entry in convoyUnits. It stays 0 while the four defenders are placed.
	/// </summary>
	private int convoyUnitsCreated;

	private int maxConvoyUnits;

	private int convoyEscaped;

	private int maxEscapedConvoy;

	private int destroyedConvoyUnits;

	private bool obj5failed;

	private ServerUnit spearTank1;

	private ServerUnit spearTank2;

	private ServerUnit spearTank3;

	private SU02 m;

	/// <summary>
	/// While convoyUnitsCreated is 0, each of the first four calls spawns one pzIIIJ defender on
	/// its own P_obj5_convoyDef path and returns. From the fifth call on, each call spawns
	/// convoyUnits[convoyUnitsCreated] into G_convoy and tracks it. All 15 convoy units therefore
	/// take 19 calls.
	/// </summary>
	private void CreateConvoyUnit()
	{
		if (this.convoyUnitsCreated == 0 && !this.convoyDef1)
		{
			ServerUnit serverUnit = this.CreateUnit(this.m.pzIIIJ, "L_Obj5_convoyCreation", PlayerId.Player2);
			this.MoveOnPath(serverUnit, "P_obj5_convoyDef_1", MoveMode.EdgeWalk, new UnitCommand.UnitCommandDelegate(this.OnConvoyDefComplete));
			this.convoyDef1 = true;
			return;
		}
		if (this.convoyUnitsCreated == 0 && !this.convoyDef2)
		{
			ServerUnit serverUnit2 = this.CreateUnit(this.m.pzIIIJ, "L_Obj5_convoyCreation", PlayerId.Player2);
			this.MoveOnPath(serverUnit2, "P_obj5_convoyDef_2", MoveMode.EdgeWalk, new UnitCommand.UnitCommandDelegate(this.OnConvoyDefComplete));
			this.convoyDef2 = true;
			return;
		}
		if (this.convoyUnitsCreated == 0 && !this.convoyDef3)
		{
			ServerUnit serverUnit3 = this.CreateUnit(this.m.pzIIIJ, "L_Obj5_convoyCreation", PlayerId.Player2);
			this.MoveOnPath(serverUnit3, "P_obj5_convoyDef_3", MoveMode.EdgeWalk, new UnitCommand.UnitCommandDelegate(this.OnConvoyDefComplete));
			this.convoyDef3 = true;
			return;
		}
		if (this.convoyUnitsCreated == 0 && !this.convoyDef4)
		{
			ServerUnit serverUnit4 = this.CreateUnit(this.m.pzIIIJ, "L_Obj5_convoyCreation", PlayerId.Player2);
			this.MoveOnPath(serverUnit4, "P_obj5_convoyDef_4", MoveMode.EdgeWalk, new UnitCommand.UnitCommandDelegate(this.OnConvoyDefComplete));
			this.convoyDef4 = true;
			return;
		}
		UnitPrototype prototype = this.convoyUnits[this.convoyUnitsCreated];
		ServerUnit serverUnit5 = this.CreateUnit(prototype, "L_Obj5_convoyCreation", PlayerId.Player2);
		this.SetUnitGroup(serverUnit5, "G_convoy");
		this.convoyUnitsCreated++;
		this.actualConvoy.Add(serverUnit5);
	}

	/// <summary>
	/// Completion callback for the defenders and spear tanks. It marks the unit fortified once it
	/// finishes its path.
	/// </summary>
	public void OnConvoyDefComplete(ServerUnit u, UnitCommand cmd)
	{
		u.state.isFortified = true;
	}

	public override void OnStart()
	{
		this.m = (SU02)MonoBehaviourSingleton<Mission>.instance;
		this.maxConvoyUnits = 15;
		this.convoyUnitsCreated = 0;
		this.actualConvoy = new List<ServerUnit>();
		this.convoyUnits = new UnitPrototype[this.maxConvoyUnits];
		this.convoyUnits[0] = this.m.transporter;
		this.convoyUnits[1] = this.m.sdkfz251;
		this.convoyUnits[2] = this.m.pzIIIJ;
		this.convoyUnits[3] = this.m.pzIIIJ;
		this.convoyUnits[4] = this.m.pzIID;
		this.convoyUnits[5] = this.m.sdkfz251;
		this.convoyUnits[6] = this.m.pzIID;
		this.convoyUnits[7] = this.m.pzIIIJ;
		this.convoyUnits[8] = this.m.pzIVD;
		this.convoyUnits[9] = this.m.transporter;
		this.convoyUnits[10] = this.m.sdkfz251;
		this.convoyUnits[11] = this.m.pzIIIJ;
		this.convoyUnits[12] = this.m.pzIID;
		this.convoyUnits[13] = this.m.pzIVD;
		this.convoyUnits[14] = this.m.sdkfz251;
		// (int)(0.6f * 15) gives 9, so up to 9 escapes are tolerated. The text's first value, 15 -
		// 9 = 6, is how many the player must destroy.
		this.maxEscapedConvoy = (int)(0.6f * (float)this.maxConvoyUnits);
		UnitGroup unitGroup = this.GetUnitGroup("G_obj5_spearCrew");
		unitGroup.ShowUnitGroup(true);
		this.spearTank1 = unitGroup.GetUnitByName("GE_PzIV-D_tank1");
		this.spearTank2 = unitGroup.GetUnitByName("GE_PzIV-D_tank2");
		this.spearTank3 = unitGroup.GetUnitByName("GE_PzIV-D_tank3");
		this.enter = this.objective.AddMarker("L_obj5_enter", MarkerType.Attack, MarkerSize.Large);
		this.exit = this.objective.AddMarker("L_obj5_exit", MarkerType.Attack, MarkerSize.Large);
		// The movement is started on G_convoy before any unit exists. Units join the group later
		// through SetUnitGroup in CreateConvoyUnit.
		this.m.StartConvoyOnPath("G_convoy", "P_obj5_convoy", 15f, MoveMode.EdgeWalk, global::ConvoyOptions.None, new UnitCommand.UnitCommandDelegate(this.OnConvoyReachedDestination));
		// The text arguments are, in order: units to destroy, total, destroyed and escaped. The
		// same four are resent on every change.
		this.UpdateObjectiveText("su02_obj05", new object[]
		{
			this.maxConvoyUnits - this.maxEscapedConvoy,
			this.maxConvoyUnits,
			this.destroyedConvoyUnits,
			this.convoyEscaped
		});
		this.AttackMoveOnPath(this.spearTank1, "P_obj5_convoyBefore_1", MoveMode.EdgeWalk, new UnitCommand.UnitCommandDelegate(this.OnConvoyDefComplete));
		this.AttackMoveOnPath(this.spearTank2, "P_obj5_convoyBefore_2", MoveMode.EdgeWalk, new UnitCommand.UnitCommandDelegate(this.OnConvoyDefComplete));
		this.AttackMoveOnPath(this.spearTank3, "P_obj5_convoyBefore_3", MoveMode.EdgeWalk, new UnitCommand.UnitCommandDelegate(this.OnConvoyDefComplete));
	}

	/// <summary>
	/// Each arriving unit is removed from the map and counted as escaped. Success needs the whole
	/// convoy spawned, none left on the field and at most 9 escapes: with 6 destroyed and 9
	/// escaped, the last arrival wins. The 10th escape fails instead, and obj5failed keeps both
	/// outcomes from running again.
	/// </summary>
	private void OnConvoyReachedDestination(ServerUnit unit, UnitCommand cmd)
	{
		this.RemoveUnit(unit);
		this.actualConvoy.Remove(unit);
		this.convoyEscaped++;
		this.UpdateObjectiveText("su02_obj05", new object[]
		{
			this.maxConvoyUnits - this.maxEscapedConvoy,
			this.maxConvoyUnits,
			this.destroyedConvoyUnits,
			this.convoyEscaped
		});
		if (this.actualConvoy.Count <= 0 && this.convoyUnitsCreated >= this.maxConvoyUnits && this.convoyEscaped <= this.maxEscapedConvoy && !this.obj5failed)
		{
			this.enter.Destroy();
			this.exit.Destroy();
			this.SetObjectiveSuccess();
			this.UpdateObjectiveText("su02_obj05_starter", new object[0]);
			this.MissionChatter(Portrait.SU_Commander, "su02_cmdr19", 0f, 2f, MissionVoiceMode.Normal);
		}
		if (this.convoyEscaped > this.maxEscapedConvoy && !this.obj5failed)
		{
			this.obj5failed = true;
			this.enter.Destroy();
			this.exit.Destroy();
			this.SetObjectiveFailed();
			this.UpdateObjectiveText("su02_obj05_starter", new object[0]);
			this.MissionChatter(Portrait.SU_Commander, "su02_cmdr18", 0f, 2f, MissionVoiceMode.Normal);
		}
	}

	public override void OnServerUpdate()
	{
		if (this.m.serverFrameCount % 20UL == 0UL)
		{
			this.obj5timer++;
			// Creation begins at tick 15. The creation counter reaches 5 at tick 19, so the first
			// unit appears then and one more every 5 ticks after.
			if (this.obj5timer == 15)
			{
				this.convoyBeingCreated = true;
			}
			// The literal 15 equals maxConvoyUnits and the array length, so convoyUnits is never
			// indexed past its end.
			if (this.convoyBeingCreated && this.convoyUnitsCreated < 15)
			{
				this.convoyCreateTimer++;
				if (this.convoyCreateTimer >= 5)
				{
					this.CreateConvoyUnit();
					this.convoyCreateTimer = 0;
				}
			}
		}
	}

	public override void OnUnitDied(ServerUnit unit)
	{
		// Success here needs no escape check: by the time a 10th unit escapes, obj5failed is
		// already set, and that blocks this branch.
		if (this.actualConvoy.Contains(unit))
		{
			this.actualConvoy.Remove(unit);
			this.destroyedConvoyUnits++;
			this.UpdateObjectiveText("su02_obj05", new object[]
			{
				this.maxConvoyUnits - this.maxEscapedConvoy,
				this.maxConvoyUnits,
				this.destroyedConvoyUnits,
				this.convoyEscaped
			});
			if (this.actualConvoy.Count <= 0 && this.convoyUnitsCreated >= this.maxConvoyUnits && !this.obj5failed)
			{
				this.enter.Destroy();
				this.exit.Destroy();
				this.SetObjectiveSuccess();
				this.UpdateObjectiveText("su02_obj05_starter", new object[0]);
				this.MissionChatter(Portrait.SU_Commander, "su02_cmdr19", 0f, 2f, MissionVoiceMode.Normal);
			}
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
	}

	public override void OnChatterEnded()
	{
		string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
		// su02_cmdr18 is the failure line and su02_cmdr19 the success line, both started in the
		// handlers above.
		if (chatterCode == "su02_cmdr18")
		{
			this.Defeat();
			this.DestroyObjective();
		}
		if (chatterCode == "su02_cmdr19")
		{
			MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
			this.DestroyObjective();
		}
	}
}
