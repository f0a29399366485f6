/// <summary>
/// Counts kills of any of the three airplane prototypes, updating the text each time. At exactly 3,
/// which must match MaxAirplanes, it succeeds, sets obj3Completed and destroys itself.
/// </summary>
public class B03_DesertRaid_Obj3 : ObjectiveLogic
{
    private B03_DesertRaid m;
    private int planesDestroyed;

    public override void OnStart()
    {
        m = (B03_DesertRaid)MonoBehaviourSingleton<Mission>.instance;
    }

    public override void OnUnitDied(ServerUnit unit)
    {
        if(unit.prototype == m.airplane1Proto || unit.prototype == m.airplane2Proto || unit.prototype == m.airplane3Proto)
        {
            planesDestroyed++;
            UpdateObjectiveText("b3_obj3",planesDestroyed, B03_DesertRaid.MaxAirplanes);
            if(planesDestroyed == 3)
            {
                SetObjectiveSuccess();
                m.obj3Completed = true;
                DestroyObjective();
            }
        }
    }
}
