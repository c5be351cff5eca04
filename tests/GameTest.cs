using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts from an empty engine loop and its own empty save folder.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected readonly string SaveFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "taxi-tests-" + Guid.NewGuid().ToString("N"));

    protected GameTest()
    {
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", SaveFolder);
        EngineLoop.Reset();
        PersistentStorage.Initialize();
    }

    public void Dispose()
    {
        EngineLoop.Reset();
        if (Directory.Exists(SaveFolder)) Directory.Delete(SaveFolder, true);
    }
}
