/// <summary>
/// Counts ammo truck kills with a progress text. At exactly the third, matching MaxAmmo, it
/// succeeds, sets obj5Completed and destroys itself.
/// </summary>
public class B03_DesertRaid_Obj5 : ObjectiveLogic
{
    private B03_DesertRaid m;
    private int ammoDestroyed;

    public override void OnStart()
    {
        m = (B03_DesertRaid)MonoBehaviourSingleton<Mission>.instance;
    }

    public override void OnUnitDied(ServerUnit unit)
    {
        if (unit.prototype == m.ammoProto)
        {
            ammoDestroyed++;
            UpdateObjectiveText("b3_obj5", ammoDestroyed, B03_DesertRaid.MaxAmmo);
            if (ammoDestroyed == 3)
            {
                SetObjectiveSuccess();
                m.obj5Completed = true;
                DestroyObjective();
            }
        }
    }
}
