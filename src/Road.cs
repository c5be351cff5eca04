using System.Linq;

[System.Serializable]
public class Road : Strip
{
    /// <summary>
    /// LeftSidewalk and RightSidewalk are either left or right depending on where
    /// they are relative to the path's direction. They are not left and right
    /// regardless of direction, to make traffic actor pathing easier.
    /// </summary>
    public Sidewalk LeftSidewalk =>
        (Sidewalk) Path.Spline.AttachedStrips
            .Where(strip => strip is Sidewalk s && s.Path is OffsetPath p && p.Offset < 0).FirstOrDefault();

    /// <summary>
    /// Returns the first sidewalk on the spline whose offset is positive, or null when there is
    /// none; a zero offset counts as neither side.
    /// </summary>
    public Sidewalk RightSidewalk =>
        (Sidewalk) Path.Spline.AttachedStrips
            .Where(strip => strip is Sidewalk s && s.Path is OffsetPath p && p.Offset > 0).FirstOrDefault();

    public Road(LinearNetworkElement path, float width, float height) : base(path, width, height)
    { }
}
