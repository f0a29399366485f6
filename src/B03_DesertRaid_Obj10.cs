/// <summary>
/// Counts destroyed ammo trucks in the second phase, updating the text each time. At exactly the
/// fourth it succeeds, sets obj10Completed for objective 6 and destroys itself.
/// </summary>
public class B03_DesertRaid_Obj10 : ObjectiveLogic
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
            UpdateObjectiveText("b3_obj5", ammoDestroyed, B03_DesertRaid.MoreAmmo);
            if (ammoDestroyed == 4)
            {
                SetObjectiveSuccess();
                m.obj10Completed = true;
                DestroyObjective();
            }
        }
    }
}
