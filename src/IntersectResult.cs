/// <summary>
/// Where a shape lies against a view frustum, as Frustum's checks return it: below Out means at
/// least partly in view.
/// </summary>
public static class IntersectResult
{
	public const int Inside = -1;
	public const int Intersect = 0;
	public const int Out = 1;
}
