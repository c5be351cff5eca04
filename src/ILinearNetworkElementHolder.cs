/// <summary>
/// Network element holder exposing its LinearNetworkElement, with an explicit Initialize step.
/// </summary>
public interface ILinearNetworkElementHolder : INetworkElementHolder {
    LinearNetworkElement LinearElement { get; }

    void Initialize();
}
