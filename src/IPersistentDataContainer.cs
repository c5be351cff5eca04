/*
 * Contract for saving and restoring an object's IPersistentData, identified by type and unique
 * name.
 */
using System;

public interface IPersistentDataContainer {
    IPersistentData GetPersistentData();
    void SetPersistentData(IPersistentData loadedData);
    Type GetDataType();
    string GetUniqueName();
}
