/// <summary>
/// Counts destroyed barrel stacks of either prototype with a progress text. At exactly 14, matching
/// MaxFuel, it succeeds, sets obj4Completed and destroys itself.
/// </summary>
public class B03_DesertRaid_Obj4 : ObjectiveLogic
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
            UpdateObjectiveText("b3_obj4", fuelDestroyed, B03_DesertRaid.MaxFuel);
            if (fuelDestroyed == 14)
            {
                SetObjectiveSuccess();
                m.obj4Completed = true;
                DestroyObjective();
            }
        }
    }
}
