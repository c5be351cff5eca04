/// <summary>
/// Which side of the road something happens
/// </summary>
public enum Side {
    Left,
    Right,
}
