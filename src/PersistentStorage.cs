/*
 * Keeps one pretty-printed JSON file per container, named from its unique name plus .data, in a
 * traffic-data folder under Unity's persistent data path. Saving writes a container's data.
 * Restoring reads the file back into the type the container names and hands the result to it, and
 * a missing file yields null.
 */
using System;
using UnityEngine;
using System.IO;

public static class PersistentStorage
{
    public static void SaveData(IPersistentDataContainer container)
    {
        string json = JsonUtility.ToJson(container.GetPersistentData(), true);
        string path = GetPath(container.GetUniqueName());
        // Overwrites any earlier save of the same name; the folder must already exist, which
        // Initialize ensures.
        File.WriteAllText(path, json);
        Debug.Log($"Saved {container.GetUniqueName()} to {path}.");
    }

    public static void RestoreData(IPersistentDataContainer container)
    {
        string path = GetPath(container.GetUniqueName());
        var data = LoadData(container.GetUniqueName(), container.GetDataType());
        if (data != null)
        {
            container.SetPersistentData(data);
            Debug.Log($"Restored {container.GetUniqueName()} from {path}.");
        }
        else
        {
            // With no file, the container is left unchanged.
            Debug.Log($"No data file of {container.GetUniqueName()} found at {path}.");   
        }
    }

    public static IPersistentData LoadData(string containerName, Type dataType)
    {
        string path = GetPath(containerName);
        if (File.Exists(path))
        {
            string json = File.ReadAllText(path);
            return (IPersistentData) JsonUtility.FromJson(json, dataType);
        }

        return null;
    }
    
    /// <summary>
    /// A missing file gives null, cast to TData.
    /// </summary>
    public static TData LoadData<TData>(string containerName) => (TData)LoadData(containerName, typeof(TData));
    
    private static string GetPath(string uniqueName) => System.IO.Path.Combine(GetDirectory(), uniqueName + ".data");

    private static string GetDirectory() => System.IO.Path.Combine(Application.persistentDataPath, "traffic-data");

    public static void Initialize()
    {
        string directory = GetDirectory();
        Directory.CreateDirectory(directory);
    }

    public static void DeleteAllData()
    {
        string directory = GetDirectory();
        if (Directory.Exists(directory))
        {
            // Removes the folder and everything in it; the folder stays absent until Initialize
            // runs again.
            new DirectoryInfo(directory).Delete(true);
        }
    }
}
