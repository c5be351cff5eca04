/// <summary>
/// A <see cref="NetworkOfOneType"/> for <see cref="OffsetPath"/>s.
/// </summary>
public class OffsetPathNetwork: NetworkOfOneType<OffsetPathHolder, OffsetPath, OffsetPathNetwork>
{
}
