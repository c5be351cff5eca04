using UnityEngine;

/// <summary>
/// A network of <see cref="GeneralNetworkElementHolder"/>s.
/// </summary>
public class GeneralNetworkElementNetwork : NetworkOfOneType<GeneralNetworkElementHolder, GeneralNetworkElement, GeneralNetworkElementNetwork>
{
}
