/// <summary>
/// Second-phase fuel counter. Barrel stacks of either prototype count up from zero against
/// MoreFuel. Exactly the thirteenth sets obj9Completed and destroys the objective.
/// </summary>
public class B03_DesertRaid_Obj9 : ObjectiveLogic
{
    private B03_DesertRaid m;
    private int fuelDestroyed;

    public override void OnStart()
    {
        m = (B03_DesertRaid)MonoBehaviourSingleton<Mission>.instance;
    }

    public override void OnUnitDied(ServerUnit unit)
    {
        if (unit.prototype == m.barrelStack1Proto || unit.prototype == m.barrelStack2Proto)
        {
            fuelDestroyed++;
            UpdateObjectiveText("b3_obj4", fuelDestroyed, B03_DesertRaid.MoreFuel);
            if (fuelDestroyed == 13)
            {
                SetObjectiveSuccess();
                m.obj9Completed = true;
                DestroyObjective();
            }
        }
    }
}
