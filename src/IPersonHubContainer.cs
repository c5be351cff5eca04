/// <summary>
/// Looks up the PersonHub attached to a given network element anchor.
/// </summary>
public interface IPersonHubContainer {
    PersonHub GetPersonHub(NetworkElement.AnchorID anchorUid);
}
