/// <summary>
/// Holds the three unit prototypes that make up a train: locomotive, coal car and conflat.
/// </summary>
[System.Serializable]
public class TrainSetup
{
    public UnitPrototype locomotive;
    public UnitPrototype coalCar;
    public UnitPrototype conflat;
}
