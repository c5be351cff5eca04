/// <summary>
/// Road user host that exposes its Strip and the linear holder of its path.
/// </summary>
public interface IStripHolder : IRoadUserHost {
        Strip Element { get; }
        ILinearNetworkElementHolder PathHolder { get; }
    }
