// A part held by VehicleServerModel.PartContainer<T>: copied with the container and sorted by Comparison.
public interface IPart<T>
{
    T Clone();
    int Comparison(T other);
}
