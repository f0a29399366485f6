/// <summary>
/// Challenge kinds; Normal is another name for None, and both are zero.
/// </summary>
public enum ChallengeType
{
    None,
    Normal = None,
    First,
    Secondary
}
