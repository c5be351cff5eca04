/// <summary>
/// Strip type that Road picks as a left or right sidewalk by offset sign.
/// </summary>
[System.Serializable]
public class Sidewalk : Strip
{
    public Sidewalk(LinearNetworkElement path, float width, float height) : base(path, width, height)
    { }
}
