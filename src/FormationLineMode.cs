/// <summary>
/// Formation line modes: None is zero, Normal is one, Reverse is two.
/// </summary>
public enum FormationLineMode
{
    None,
    Normal,
    Reverse
}
