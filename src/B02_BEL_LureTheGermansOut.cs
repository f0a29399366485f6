/*
 * At start, stores this objective on the B02_BEL mission as lureOutGermans and does nothing else.
 */
using System;

[Serializable]
public class B02_BEL_LureTheGermansOut : ObjectiveLogic
{
    private B02_BEL m;

    public override void OnStart()
    {
        m = (B02_BEL)MonoBehaviourSingleton<Mission>.instance;
        m.lureOutGermans = objective;


    }
}
