/*
 * Runs a defend stage where Player2 cargo vehicles spawn on a timer and drive out along a path.
 * The convoy create timer drives convoyUnitStart, which spawns a vehicle, re-arms the timer,
 * schedules the town attack and sends escort groups. Deaths and abandonment feed one completion
 * test: the mission's armored list must be empty and ten cargo deaths counted. A convoy unit
 * reaching the escape point fails the stage. Success and failure each take effect in
 * OnChatterEnded, once the matching chatter ends.
 */
using Kite;
using System;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class Addon1_GE01_Obj3 : ObjectiveLogic
{   
    private Marker defPoint;

    private Addon1_GE01 m;

    /// <summary>
    /// Caps convoyUnitStart at 10 spawns and is also the exact cargo death count success needs.
    /// </summary>
    private int maxConvoyUnit = 10;
    /// <summary>
    /// 0 while running, -1 after an escape failed the stage, 1 after success; only a positive value
    /// stops death and abandonment handling.
    /// </summary>
    private int obj3State = 0;
    private int createdConvoyUnits = 0;
    /// <summary>
    /// Counts deaths of the two cargo prototypes while in G_obj3_convoy; towed guns are not
    /// counted.
    /// </summary>
    private int convoyUnitsDied = 0;

    public override void OnStart()
    {
        m = (Addon1_GE01)Mission.instance;

        defPoint = this.objective.AddMarker("L_obj3_defPoint", MarkerType.Defend, MarkerSize.Large);

        this.GetUnitGroup("G_player1_Reinforcement_1").ShowUnitGroup(true);
        StartConvoyOnPath("G_player1_Reinforcement_1", "P_obj3_reinforcementConvoy", 12.0f, 10.0f, MoveMode.EdgeWalk, ConvoyOptions.None, null);
        // The first convoy vehicle comes 30 seconds after the start; convoyUnitStart times the
        // rest.
        StartTimer("convoyUnitCreateTimer", 30.0f);

        StartConvoyOnPath("G_obj3_convoy", "P_retreatConvoyPath", MoveMode.EdgeWalk, ConvoyOptions.None, null);
    }

    /// <summary>
    /// Takes the last group of the list, shows it and attack-moves it to the side whose mission
    /// list matches by reference, then removes it so the next call sends the next group. A list
    /// matching neither side gets no location, so its group is shown but not moved or removed.
    /// </summary>
    void sendConvoyEscort(List<UnitGroup> unitGroupList)
    {
        if (unitGroupList.Count <= 0)
            return;

        Location location = null;
        if (unitGroupList == this.m.obj3_retreatHelpLeft)
            location = GetLocation("L_obj3_convoyEscortAttack_left");

        if (unitGroupList == this.m.obj3_retreatHelpRight)
            location = GetLocation("L_obj3_convoyEscortAttack_right");


        UnitGroup target = unitGroupList[unitGroupList.Count - 1];
        if (target != null)
            target.ShowUnitGroup(true);

        if ((target != null) && (location != null))
        {
            AttackMoveToLocation(target.name, location.locationName, MoveMode.EdgeWalk);
            unitGroupList.Remove(target);
        }
    }

    /// <summary>
    /// With the first spawn at 30 s and 10 to 15 s between spawns, the ninth comes at about 110 to
    /// 150 s and the town attack follows 10 s later.
    /// </summary>
    void convoyUnitStart()
    {
        if (maxConvoyUnit <= createdConvoyUnits)
            return;


        convoyUnitCreate();

        float randomRange = Kite.ServerRandom.Range(10.0f, 15.0f);
        StartTimer("convoyUnitCreateTimer", randomRange);
        createdConvoyUnits++;


        if (createdConvoyUnits == 9)
        {
            StartTimer("townAttackers", 10.0f);
        }

        // The count is raised before this test, so spawn 1 sends a right escort, spawn 2 a left
        // one, five calls per side.
        if (createdConvoyUnits % 2 == 0)
        {
            sendConvoyEscort(m.obj3_retreatHelpLeft);
        }
        else
        {
            sendConvoyEscort(m.obj3_retreatHelpRight);
        }

    }

    void convoyUnitCreate()
    {
        UnitPrototype cargoUnitType;
        UnitPrototype tiredUnitType;
        ServerUnit cargoUnit;
        ServerUnit cargoUnit2;

        bool isTired = false;

        // The default branch repeats the first choice for any other random value.
        switch (Kite.ServerRandom.Range(0, 2))
        {
            case 0:
                cargoUnitType = this.m.fr_cargo_citroen;
                break;
            case 1:
                cargoUnitType = this.m.fr_cargo_peugeot;
                break;
            default:
                cargoUnitType = this.m.fr_cargo_citroen;
                break;
        }

        cargoUnit = this.CreateUnit(cargoUnitType, "L_obj3_convoyCreate", PlayerId.Player2);



        // Values below 70 give a towed gun, so most vehicles tow.
        if (Kite.ServerRandom.Range(0, 101) < 70)
        {
            isTired = true;
        }
        else
        {
            isTired = false;
        }

        if (isTired)
        {
            switch (Kite.ServerRandom.Range(0, 2))
            {
                case 0:
                    tiredUnitType = this.m.fr_atCannon;
                    break;
                case 1:
                    tiredUnitType = this.m.fr_artilleryCannon;
                    break;
                default:
                    tiredUnitType = this.m.fr_atCannon;
                    break;
            }

            cargoUnit2 = this.CreateUnit(tiredUnitType, "L_obj3_convoyCreate_towed", PlayerId.Player2);

            // The towed pair joins G_obj3_convoy only in onConvoyHitchComplete; an untowed vehicle
            // joins at once below.
            this.Hitch(cargoUnit, cargoUnit2, HitchOptions.TeleportTrailer, this.onConvoyHitchComplete);
        }
        else
        {
            this.SetUnitGroup(cargoUnit, "G_obj3_convoy");
        }
    }

    void onConvoyHitchComplete(ServerUnit unit, UnitCommand cmd)
    {
        this.SetUnitGroup(unit, "G_obj3_convoy");
        if (unit.HasSlaveUnit())
        {
            this.SetUnitGroup(unit.state.slaveUnit, "G_obj3_convoy");
        }
    }

    /// <summary>
    /// The obj4assigned flag makes the handoff chatter play at most once.
    /// </summary>
    private void Obj3Completed()
    {
        this.m.obj3completed = true;

        this.defPoint.Destroy();
        this.SetObjectiveSuccess();

        if (!this.m.obj4assigned)
        {
            this.MissionChatter(Portrait.GE_Commander, "a1_ge01_cmdr07");

            this.m.obj4assigned = true;

        }

        foreach (UnitGroup unitGroup in this.m.obj3_townGroups)
        {
            this.MoveToLocation(unitGroup.name, "L_obj3_townGroupsMoveBack", MoveMode.EdgeWalk);
        }
    }

    public override void OnServerUpdate()
    {
        if (this.m.serverFrameCount % 20uL != 0uL)
        {
            return;
        }
    }

    /// <summary>
    /// Every convoy unit reaching the escape point is removed, but only the first fails the stage,
    /// since state -1 blocks a repeat.
    /// </summary>
    public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
    {
        if (unit.GetUnitType() == UnitType.Aircraft)
        {
            return;
        }

        if (unit.unitGroup)
        {
            if (unit.unitGroup.name == "G_obj3_convoy")
            {
                if (locationName == "L_obj3_convoyEscape")
                {
                    this.RemoveUnit(unit);
                    if(obj3State == 0)
                    {
                        this.obj3State = -1;
                        this.SetObjectiveFailed();
                        this.MissionChatter(Portrait.GE_Commander, "a1_ge01_cmdr06");
                    }
                }
            }
        }
    }

    /// <summary>
    /// A gun towed by a dying cargo vehicle moves to its own group and attacks the right escort
    /// point. The success test runs after every death, convoy or not.
    /// </summary>
    public override void OnUnitDied(ServerUnit unit)
    {
        if (this.obj3State > 0)
        {
            return;
        }

        if (unit.unitGroup)
        {
            if (unit.unitGroup.name == "G_obj3_convoy")
            {
                if (unit.prototype == this.m.fr_cargo_citroen || unit.prototype == this.m.fr_cargo_peugeot)
                {
                    convoyUnitsDied++;
                    if (unit.HasSlaveUnit())
                    {
                        ServerUnit cargoUnit = unit.state.slaveUnit;
                        this.SetUnitGroup(cargoUnit, "G_obj3_convoy_outOf");
                        this.AttackMoveToLocation("G_obj3_convoy_outOf", "L_obj3_convoyEscortAttack_right");

                    }
                }
            }
        }

        if (this.m.obj3ArmoredUnits.Contains(unit))
        {
            this.m.obj3ArmoredUnits.Remove(unit);
        }

        if (this.m.obj3ArmoredUnits.Count <= 0 && convoyUnitsDied == maxConvoyUnit)
        {
            this.obj3State = 1;
            Obj3Completed();
        }
    }

    /// <summary>
    /// Abandoned armored units leave the list just as dead ones do.
    /// </summary>
    public override void OnUnitAbandoned(ServerUnit unit)
    {
        if (this.obj3State > 0)
        {
            return;
        }

        if (this.m.obj3ArmoredUnits.Contains(unit))
        {
            this.m.obj3ArmoredUnits.Remove(unit);
        }

        if (this.m.obj3ArmoredUnits.Count <= 0 && convoyUnitsDied == maxConvoyUnit)
        {
            this.obj3State = 1;
            Obj3Completed();
        }
    }

    public override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {
    }

    /// <summary>
    /// cmdr07 from Obj3Completed starts objective 4; cmdr06 from the escape check ends in defeat.
    /// </summary>
    public override void OnChatterEnded()
    {
        string lastChatter = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;

        if (lastChatter == "a1_ge01_cmdr07")
        {
            this.CreateObjective<Addon1_GE01_Obj4>("a1_ge01_obj04");
            this.DestroyObjective();
        }

        if (lastChatter == "a1_ge01_cmdr06")
        {
            this.Defeat();
            this.DestroyObjective();
        }
    }

    public override void OnTimerEnded(string timer)
    {
        if (timer == "townAttackers")
        {
            this.MissionChatter(Portrait.GE_Sergeant, "a1_ge01_srgnt02");

            foreach (UnitGroup group in m.obj3_townGroups)
            {
                group.ShowUnitGroup(true);
                this.AttackMoveToLocation(group.name, "L_obj3_defPoint", MoveMode.EdgeWalk);
            }
        }

        if (timer == "convoyUnitCreateTimer")
        {
            convoyUnitStart();
        }
    }


    public override void OnSkipObjective()
    {
    }
}
