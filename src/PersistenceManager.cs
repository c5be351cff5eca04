/*
 * Saves every active scene object that implements IPersistentDataContainer when the application
 * quits or pauses, and restores those objects when it resumes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PersistenceManager : MonoBehaviour
{
    [NonSerialized]
    private bool ignoreNextPause = true;

    private void Awake()
    {
        // Creates the save directory before any save.
        PersistentStorage.Initialize();
    }

    private void OnApplicationQuit()
    {
        SaveAllInScene();
    }

    private void OnApplicationPause(bool pause)
    {
        if (pause)
        {
            SaveAllInScene();
        }
        else
        {
            if (!ignoreNextPause)
            {
                RestoreAllInScene();
            }

            ignoreNextPause = false;
        }
        
    }

    public void SaveAllInScene()
    {
        foreach (var container in GetContainersInScene())
        {
            PersistentStorage.SaveData(container);
        }
    }

    public void RestoreAllInScene()
    {
        foreach (var container in GetContainersInScene())
        {
            PersistentStorage.RestoreData(container);
        }
    }

    private IEnumerable<IPersistentDataContainer> GetContainersInScene()
    {
        // FindObjectsOfType returns only active objects, so inactive containers are neither saved
        // nor restored.
        return FindObjectsOfType<MonoBehaviour>().OfType<IPersistentDataContainer>();
    }
}
