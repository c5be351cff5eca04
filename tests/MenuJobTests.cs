/*
 * Checks the entry menu: its score display from saved data or from defaults, the Play, Quit and
 * ResetScore buttons, and the level's exit button coming back to the menu with a fresh score.
 * Scores are prepared by saving a mission through persistent storage and resetting the engine loop
 * before the menu loads.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class MenuJobTests : GameTest
{
    /// <summary>
    /// Saves a mission that holds the given score in a waiting state, then resets the loop so that
    /// the next menu load reads the score from the save.
    /// </summary>
    private void SaveScore(decimal money, float stars, int reviews)
    {
        IPersistentDataContainer mission = new GameObject("Saved Mission").AddComponent<TaxiMission>();
        mission.SetPersistentData(new TaxiMission.TaxiMissionData(new TaxiMission.MissionScore(money, stars, reviews),
                                                                  new TaxiMission.WaitingForNextCustomer()));
        PersistentStorage.SaveData(mission);
        EngineLoop.Reset();
    }

    [Fact]
    public void EntryMenuShowsTheSavedScoreOrTheEmptyOne()
    {
        EngineLoop.LoadScene("EntryMenu");
        // With no save, the menu shows 0.00 money and "No reviews".
        Assert.Contains("Canvas/Score/Money/MoneyAmount: 0.00", Show());
        Assert.Contains("Canvas/Score/Rating/StarsAmount: No reviews", Show());

        SaveScore(42.5m, 3.5f, 2);
        EngineLoop.LoadScene("EntryMenu");
        Assert.Equal("42.50", Text("Canvas/Score/Money/MoneyAmount"));
        // 3.5 stars from two reviews show as "3.5 / 5".
        Assert.Equal("3.5 / 5", Text("Canvas/Score/Rating/StarsAmount"));
    }

    [Fact]
    public void PlayLoadsTheLevelAndQuitQuits()
    {
        EngineLoop.LoadScene("EntryMenu");
        Run("click Canvas/Play");
        Assert.Equal("DefaultLevel", EngineLoop.SceneName);
        Assert.NotNull(Car);

        EngineLoop.LoadScene("EntryMenu");
        Run("click Canvas/Quit");
        Assert.True(EngineLoop.QuitRequested);
    }

    [Fact]
    public void ResetDeletesTheSavesAndShowsTheEmptyScore()
    {
        SaveScore(-20m, 0, 0);
        EngineLoop.LoadScene("EntryMenu");
        Assert.Equal("-20.00", Text("Canvas/Score/Money/MoneyAmount"));
        // Negative money is shown in red.
        Assert.Equal(Color.red, HostCommands.Find("Canvas/Score/Money/MoneyAmount").GetComponent<TMPro.TMP_Text>().color);

        Run("click Canvas/ResetScore");
        Assert.Equal("0.00", Text("Canvas/Score/Money/MoneyAmount"));
        // Reset removes the traffic-data folder itself, not just the files in it.
        Assert.False(Directory.Exists(System.IO.Path.Combine(SaveFolder, "traffic-data")));
    }

    [Fact]
    public void ExitButtonGoesBackToTheMenuWithTheScoreJustSaved()
    {
        StartLevel();
        Run("car 50 40 90", "wait 0.5");
        Assert.Equal(-10m, Mission.Score.Money.Value);

        // Exiting saves first, so the menu shows the -10 fine taken in this level.
        Run("click Canvas/ExitButton");
        Assert.Equal("EntryMenu", EngineLoop.SceneName);
        Assert.Equal("-10.00", Text("Canvas/Score/Money/MoneyAmount"));
    }
}
