// An item that keeps its own position in the container holding it (Kite.PriorityQueue).
public interface IIndexable
{
    int Index { get; set; }
}
