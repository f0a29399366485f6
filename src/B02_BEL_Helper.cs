/// <summary>
/// Scene singleton that holds an array of warehouse building units.
/// </summary>
public class B02_BEL_Helper : MonoBehaviourSingleton<B02_BEL_Helper>
{
    public Unit[] wareHouseBuildings;
}
