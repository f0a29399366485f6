/// <summary>
/// Counts heavy tank kills. At exactly the second, matching MoreHeavyTank, it succeeds, sets
/// obj7Completed for objective 6 and destroys itself.
/// </summary>
public class B03_DesertRaid_Obj7 : ObjectiveLogic
{
    private B03_DesertRaid m;
    private int tanksDestroyed;

    public override void OnStart()
    {
        m = (B03_DesertRaid)MonoBehaviourSingleton<Mission>.instance;
    }

    public override void OnUnitDied(ServerUnit unit)
    {
        if (unit.prototype == m.heavyTankProto)
        {
            tanksDestroyed++;
            UpdateObjectiveText("b3_obj7", tanksDestroyed, B03_DesertRaid.MoreHeavyTank);
            if (tanksDestroyed == 2)
            {
                SetObjectiveSuccess();
                m.obj7Completed = true;
                DestroyObjective();
            }
        }
    }
}
