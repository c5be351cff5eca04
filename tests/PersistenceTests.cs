using UnityEngine;
using Xunit;

public class PersistenceTests : GameTest
{
    [Fact]
    public void MissionDataSurvivesSaveAndLoad()
    {
        var review = new TaxiCustomer.CustomerReview(4, 25, 7, "Great ride! Have a great day.");
        var score = new TaxiMission.MissionScore(12.5m, 4.5f, 2);
        IPersistentDataContainer mission = new GameObject("Taxi Mission").AddComponent<TaxiMission>();
        mission.SetPersistentData(new TaxiMission.TaxiMissionData(score, new TaxiMission.ShowingReview(review)));

        PersistentStorage.SaveData(mission);
        var loaded = PersistentStorage.LoadData<TaxiMission.TaxiMissionData>("taxi_mission");

        Assert.Equal(12.5m, loaded.Score.Money.Value);
        Assert.Equal(4.5f, loaded.Score.Stars);
        Assert.Equal(2, loaded.Score.NumberOfReviews);
        Assert.Equal(TaxiMission.TaxiMissionData.StateEnum.ShowingReview, loaded.StateType);
        var state = Assert.IsType<TaxiMission.ShowingReview>(loaded.GetState(null));
        Assert.Equal(review.Comment, state.Review.Comment);
        Assert.Equal(25m, state.Review.Money.Value);
        Assert.Equal(7m, state.Review.Tip.Value);
        Assert.Equal(4f, state.Review.Stars);
        Assert.Null(PersistentStorage.LoadData<TaxiMission.TaxiMissionData>("no_such_save"));
    }
}
