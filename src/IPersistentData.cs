/// <summary>
/// Marks a JsonUtility payload that PersistentStorage saves and loads for an
/// IPersistentDataContainer.
/// </summary>
public interface IPersistentData {
}
