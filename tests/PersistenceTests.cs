/*
 * Checks that taxi mission state round-trips through PersistentStorage, and that the game's
 * serializable types survive a JsonUtility round trip. It also checks that a holder union restores
 * the holder assigned last, and how storage behaves with no saved data or after everything is
 * deleted. Several tests write to the shared "taxi_mission" save, so they depend on what storage
 * holds at the time.
 */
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
        // SaveData stores the container under "taxi_mission", which is the key this load uses.
        var loaded = PersistentStorage.LoadData<TaxiMission.TaxiMissionData>("taxi_mission");

        Assert.Equal(12.5m, loaded.Score.Money.Value);
        Assert.Equal(4.5f, loaded.Score.Stars);
        Assert.Equal(2, loaded.Score.NumberOfReviews);
        Assert.Equal(TaxiMission.TaxiMissionData.StateEnum.ShowingReview, loaded.StateType);
        // GetState rebuilds the state object from the stored StateType, so the review must come
        // back inside a ShowingReview.
        var state = Assert.IsType<TaxiMission.ShowingReview>(loaded.GetState(null));
        Assert.Equal(review.Comment, state.Review.Comment);
        Assert.Equal(25m, state.Review.Money.Value);
        Assert.Equal(7m, state.Review.Tip.Value);
        Assert.Equal(4f, state.Review.Stars);
        // Loading a key that was never saved yields null rather than throwing.
        Assert.Null(PersistentStorage.LoadData<TaxiMission.TaxiMissionData>("no_such_save"));
    }
}

public class SerializationRuleTests : GameTest
{
    [Fact]
    public void SerializableTypesSurviveJsonUtility()
    {
        var guid = System.Guid.NewGuid();
        var id = JsonUtility.FromJson<NetworkElement.ElementID>(JsonUtility.ToJson(new NetworkElement.ElementID(guid)));
        Assert.True(id.Value == guid);

        // The amount is negative with three decimal places, so the round trip must keep the exact
        // decimal value.
        var amount = JsonUtility.FromJson<TaxiMission.MissionScore>(JsonUtility.ToJson(new TaxiMission.MissionScore(-1234.565m, 0, 0)));
        Assert.Equal(-1234.565m, amount.Money.Value);

        var dict = new SerializableDict<string, Distance>();
        dict["a"] = Distance.FromMeters(5);
        dict["b"] = Distance.FromKilometers(2);
        var copy = JsonUtility.FromJson<SerializableDict<string, Distance>>(JsonUtility.ToJson(dict));
        // Keys come back in insertion order.
        Assert.Equal(new[] { "a", "b" }, copy.Keys);
        Assert.Equal(2000, copy["b"].Meters);

        // A nullable destination is checked both with a value and as null, so both cases must
        // survive JSON.
        var walking = new PersonData(Vector3.one, Quaternion.identity, (Vector3?)new Vector3(1, 2, 3), 2.5f);
        var standing = new PersonData(Vector3.zero, Quaternion.identity, (Vector3?)null, 1);
        Assert.Equal(new Vector3(1, 2, 3), ((Vector3?)JsonUtility.FromJson<PersonData>(JsonUtility.ToJson(walking)).Destination).Value);
        Assert.Null((Vector3?)JsonUtility.FromJson<PersonData>(JsonUtility.ToJson(standing)).Destination);

        // A reloaded spline emptied and grown again restarts at its first anchor.
        var path = Path.NewPath(new BezierSpline(new Vector3(30, 0, 0)));
        path.Spline.AppendSegment(new Vector3(60, 0, 0), new Vector3(40, 0, 0), new Vector3(50, 0, 0));
        path.SetSpline(JsonUtility.FromJson<BezierSpline>(JsonUtility.ToJson(path.Spline)));
        path.Spline.RemoveSegment(3);
        path.Spline.RemoveSegment(0);
        path.Spline.AppendSegment(new Vector3(40, 0, 0), new Vector3(33, 0, 0), new Vector3(36, 0, 0));
        Assert.Equal(new Vector3(30, 0, 0), path.Spline.Points[0]);
    }

    [Fact]
    public void HolderUnionReloadsTheHolderLastAssigned()
    {
        StartLevel();
        // Assigning the union a PathHolder and then an OffsetPathHolder, serializing after each,
        // requires deserialization to restore the later holder.
        var union = new SerializableLinearNetworkElementHolder { Value = Find<PathHolder>() };
        var callbacks = (ISerializationCallbackReceiver)union;
        callbacks.OnBeforeSerialize();
        union.Value = Find<OffsetPathHolder>();
        callbacks.OnBeforeSerialize();
        callbacks.OnAfterDeserialize();
        Assert.Same(Find<OffsetPathHolder>(), union.Value);
    }

    [Fact]
    public void StorageWithoutAFileOrAfterDeletingAllLeavesContainersAlone()
    {
        IPersistentDataContainer mission = new GameObject("Taxi Mission").AddComponent<TaxiMission>();
        // With nothing stored, RestoreData leaves the defaults in place: zero reviews and the
        // WaitingForNextCustomer state.
        PersistentStorage.RestoreData(mission);
        Assert.Equal(0, ((TaxiMission)mission).Score.NumberOfReviews);
        Assert.IsType<TaxiMission.WaitingForNextCustomer>(((TaxiMission)mission).State);

        mission.SetPersistentData(new TaxiMission.TaxiMissionData(new TaxiMission.MissionScore(5, 5, 1), new TaxiMission.WaitingForNextCustomer()));
        PersistentStorage.SaveData(mission);
        PersistentStorage.DeleteAllData();
        Assert.Null(PersistentStorage.LoadData<TaxiMission.TaxiMissionData>("taxi_mission"));
        // DeleteAllData removes the storage directory itself, so any save throws until Initialize
        // recreates it.
        Assert.Throws<System.IO.DirectoryNotFoundException>(() => PersistentStorage.SaveData(mission));
        PersistentStorage.Initialize();
        PersistentStorage.SaveData(mission);
        Assert.Equal(5m, PersistentStorage.LoadData<TaxiMission.TaxiMissionData>("taxi_mission").Score.Money.Value);
    }
}
