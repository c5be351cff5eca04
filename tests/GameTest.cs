using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts from an empty engine loop and its own empty save folder, and plays through the
/// host's scenes and commands.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected readonly string SaveFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "taxi-tests-" + Guid.NewGuid().ToString("N"));
    private readonly StringWriter screen = new();
    protected readonly HostCommands Host;

    protected GameTest()
    {
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", SaveFolder);
        EngineLoop.Reset();
        Scenes.Register();
        PersistentStorage.Initialize();
        Host = new HostCommands(screen);
    }

    public void Dispose()
    {
        EngineLoop.Reset();
        if (Directory.Exists(SaveFolder)) Directory.Delete(SaveFolder, true);
    }

    protected void Run(params string[] commands)
    {
        foreach (var command in commands) Host.Execute(command);
    }

    /// <summary>What the host's "show" prints.</summary>
    protected string Show()
    {
        screen.GetStringBuilder().Clear();
        Host.Execute("show");
        return screen.ToString();
    }

    protected void StartLevel()
    {
        EngineLoop.LoadScene("EntryMenu");
        Run("click Canvas/Play", "wait 0.1");
    }

    protected static string Text(string path) => HostCommands.Find(path).GetComponent<TMP_Text>().text;

    protected static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>();

    protected static Car Car => Find<Car>();

    protected static TaxiMission Mission => Find<TaxiMission>();

    /// <summary>Runs frames until the condition holds, failing after the given game time.</summary>
    protected void WaitUntil(Func<bool> condition, float maxSeconds = 120)
    {
        for (float waited = 0; !condition(); waited += 0.1f)
        {
            Assert.True(waited < maxSeconds, "The game never reached the awaited state.");
            Run("wait 0.1");
        }
    }

    /// <summary>Waits for an offer of a customer far from their destination and accepts it with the car parked far away, facing them; returns the waiting customer.</summary>
    protected TaxiCustomer AcceptOffer()
    {
        WaitUntil(() =>
        {
            if (Mission.State is not TaxiMission.OfferingNewCustomer { OfferedCustomer: var offered }) return false;
            if (Vector3.Distance(offered.Person.transform.position, offered.TaxiDestination.GetPosition()) > 30) return true;
            Run("click Canvas/TaxiMissionControls/NewCustomerOffer/RejectButton");
            return false;
        });
        var person = ((TaxiMission.OfferingNewCustomer)Mission.State).OfferedCustomer.Person;
        Run(person.transform.position.x < 100 ? "car 180 3 270" : "car 20 -3 90");
        Run("click Canvas/TaxiMissionControls/NewCustomerOffer/AcceptButton");
        return ((TaxiMission.CustomerWaiting)Mission.State).Customer;
    }

    /// <summary>Stops the car on the road beside the person.</summary>
    protected void StopBeside(Vector3 position)
    {
        Run(FormattableString.Invariant($"car {position.x} {Math.Sign(position.z) * 3} 90"), "wait 0.5");
    }

    protected bool SaveExists(string name) => File.Exists(System.IO.Path.Combine(SaveFolder, "traffic-data", name + ".data"));
}
