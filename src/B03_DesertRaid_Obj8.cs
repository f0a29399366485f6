/// <summary>
/// Second-phase airplane counter. Kills of any of the three prototypes count up from zero, and the
/// text reuses the b3_obj3 key with MoreAirplanes. Exactly seven kills set obj8Completed.
/// </summary>
public class B03_DesertRaid_Obj8 : ObjectiveLogic
{
    private B03_DesertRaid m;
    private int planesDestroyed;

    public override void OnStart()
    {
        m = (B03_DesertRaid)MonoBehaviourSingleton<Mission>.instance;
    }

    public override void OnUnitDied(ServerUnit unit)
    {
        if (unit.prototype == m.airplane1Proto || unit.prototype == m.airplane2Proto || unit.prototype == m.airplane3Proto)
        {
            planesDestroyed++;
            UpdateObjectiveText("b3_obj3", planesDestroyed, B03_DesertRaid.MoreAirplanes);
            if (planesDestroyed == 7)
            {
                SetObjectiveSuccess();
                m.obj8Completed = true;
                DestroyObjective();
            }
        }
    }
}
