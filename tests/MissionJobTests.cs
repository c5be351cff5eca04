/*
 * Plays the taxi mission through its states: an offer, a customer waiting, a customer in the car,
 * the review, and back to waiting for the next customer. Tests move the car with host commands,
 * click the mission dialogs, and read the mission's State, the dialog texts, the visual mark and
 * the route line. AcceptOffer in the base class parks the car away from the accepted customer, and
 * StopNear then places it beside the customer and later near the destination. The last tests quit
 * or pause and then start or resume again, to check what the saves bring back.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class MissionJobTests : GameTest
{
    private static GameObject Dialog(string name) => HostCommands.Find("Canvas/TaxiMissionControls/" + name);

    private static VisualMark Mark => Find<VisualMark>();

    /// <summary>Places the stopped car on the road near the point, facing the given X.</summary>
    private void StopNear(Vector3 point, float towardX)
    {
        // For a point at X 120 and a target at X 40, the car goes to X 115 on the Z 3 lane heading
        // 270; for a target at a larger X it goes 5 units that way on the Z -3 lane heading 90.
        float heading = towardX < point.x ? 270 : 90;
        Run(System.FormattableString.Invariant($"car {point.x + (towardX < point.x ? -5 : 5)} {(heading == 90 ? -3 : 3)} {heading}"), "wait 0.5");
    }

    [Fact]
    public void LevelStartRestoresTheSavesStartsTheMissionAndTheMusic()
    {
        StartLevel();
        // First session: one off-road fine, then the car is parked at X 150 before quit, which
        // saves.
        Run("car 50 40 90", "wait 0.5", "car 150 3 270", "wait 0.5", "quit");
        // The reset clears the loop, so the second start has only the saves to restore from.
        EngineLoop.Reset();

        StartLevel();
        Assert.NotNull(Find<AudioManager>());
        Assert.Equal(new Vector3(150, 0, 3), Car.transform.position);
        Assert.Equal(-10m, Mission.Score.Money.Value);
        Assert.IsType<TaxiMission.WaitingForNextCustomer>(Mission.State);
        Assert.Equal("-10.00", Text("Canvas/TaxiMissionControls/Score/Money/MoneyAmount"));
        var music = Find<Camera>().GetComponent<AudioSource>();
        Assert.True(music.isPlaying && music.loop);
        // The music plays in a loop from an AudioSource on the camera.
        Assert.Equal("Lerennis", music.clip.name);
    }

    [Fact]
    public void OfferShowsTheCustomerAndIsRejectedByHandOrAfterSevenSeconds()
    {
        StartLevel();
        WaitUntil(() => Mission.State is TaxiMission.OfferingNewCustomer);
        var offer = (TaxiMission.OfferingNewCustomer)Mission.State;
        Assert.Equal(offer.OfferedCustomer.Credentials.Name + ", " + offer.OfferedCustomer.Credentials.Phone,
                     Text("Canvas/TaxiMissionControls/NewCustomerOffer/CredentialsText"));
        // The phone is a plus sign and a code followed by three groups of three digits, such as
        // "+420 123 456 789".
        Assert.Matches(new Regex(@"^\+\d+ \d{3} \d{3} \d{3}$"), offer.OfferedCustomer.Credentials.Phone);
        // For example "120 m away,\nthen 1.5 km journey".
        Assert.Matches(new Regex(@"^\d+ m away,\nthen \d+(\.\d)? k?m journey$"), Text("Canvas/TaxiMissionControls/NewCustomerOffer/DistanceText"));
        Assert.Equal("new-offer", Dialog("NewCustomerOffer").GetComponent<AudioSource>().clip.name);
        // The score panel is hidden while the offer is shown.
        Assert.False(Dialog("Score").activeSelf);

        Run("wait 3.5");
        var fill = Dialog("NewCustomerOffer/CountdownBar/CountdownBarFill").GetComponent<RectTransform>();
        // After 3.5 of the offer's seven seconds, the right edge of the countdown fill has moved
        // to about -250.
        Assert.InRange(fill.offsetMax.x, -260, -240);
        Run("wait 3.6");
        // The offer has run out after 7.1 s in all, and its person is released from the mission.
        Assert.IsType<TaxiMission.WaitingForNextCustomer>(Mission.State);
        Assert.False(offer.OfferedCustomer.Person.OwnedByTaxiMission);

        WaitUntil(() => Mission.State is TaxiMission.OfferingNewCustomer);
        Run("click Canvas/TaxiMissionControls/NewCustomerOffer/RejectButton");
        Assert.IsType<TaxiMission.WaitingForNextCustomer>(Mission.State);
        Assert.False(Dialog("NewCustomerOffer").activeSelf);
    }

    [Fact]
    public void WaitingCustomerIsShownMarkedAndNavigatedToUntilCancelled()
    {
        StartLevel();
        var customer = AcceptOffer();
        Run("wait 0.5");
        var mark = Mark;
        Assert.Equal(customer.Credentials.Name, Text("Canvas/TaxiMissionControls/ActiveCustomerInfo/NameText"));
        Assert.Matches(new Regex(@"^\d+ m to customer$"), Text("Canvas/TaxiMissionControls/ActiveCustomerInfo/DistanceText"));
        Assert.True(mark.gameObject.activeSelf);
        // The mark floats Height units above the waiting customer.
        Assert.Equal(customer.Person.transform.position + Vector3.up * mark.Height, mark.transform.position);
        // The route line to the customer has more than ten points.
        Assert.True(Find<LineRenderer>().positionCount > 10);

        Run("car 50 40 90", "wait 0.5");
        // Off the road, the distance text is replaced by a warning.
        Assert.Equal("Stay on the road!", Text("Canvas/TaxiMissionControls/ActiveCustomerInfo/DistanceText"));

        Run("click Canvas/TaxiMissionControls/ActiveCustomerInfo/CancelButton");
        Assert.IsType<TaxiMission.WaitingForNextCustomer>(Mission.State);
        Assert.False(mark.gameObject.activeSelf);
        // Cancelling hides the mark and releases the person from the mission.
        Assert.False(customer.Person.OwnedByTaxiMission);
    }

    [Fact]
    public void StoppingBesideTheCustomerPicksThemUpAndKickingOutKillsThem()
    {
        StartLevel();
        var customer = AcceptOffer();
        var destination = customer.TaxiDestination.GetPosition();
        // Stopping beside the customer, facing their destination, picks them up with no further
        // input.
        StopNear(customer.Person.transform.position, destination.x);

        Assert.IsType<TaxiMission.CustomerInCar>(Mission.State);
        // A riding person's object is deactivated.
        Assert.False(customer.Person.gameObject.activeSelf);
        Assert.Matches(new Regex(@"^\d+(\.\d)? k?m to destination$"), Text("Canvas/TaxiMissionControls/ActiveDestinationInfo/DistanceText"));
        // The mark moves above the destination.
        Assert.Equal(destination + Vector3.up * Mark.Height, Mark.transform.position);
        Assert.True(Find<LineRenderer>().positionCount > 10);

        Run("click Canvas/TaxiMissionControls/ActiveDestinationInfo/KickButton");
        Assert.IsType<TaxiMission.WaitingForNextCustomer>(Mission.State);
        // Kicking out brings the person back into the world dead, and the mission goes back to
        // waiting.
        Assert.True(customer.Person.gameObject.activeSelf && customer.Person.IsDead);
        Run("wait 3.5");
        // After 3.5 s the object is destroyed, and Unity's overloaded == reports a destroyed
        // object as null.
        Assert.True(customer.Person == null);
    }

    [Fact]
    public void StoppingAtTheDestinationShowsTheReviewAndPays()
    {
        StartLevel();
        var customer = AcceptOffer();
        var destination = customer.TaxiDestination.GetPosition();
        StopNear(customer.Person.transform.position, destination.x);
        // For a destination at X 150 the point is X 140 and the car stops at X 145 heading 90; for
        // one at X 50 the point is X 60 and the car stops at X 55 heading 270, 5 units short
        // either way.
        StopNear(destination + new Vector3(destination.x > 100 ? -10 : 10, 0, 0), destination.x);

        var review = Assert.IsType<TaxiMission.ShowingReview>(Mission.State).Review;
        Assert.Equal(review.Comment, Text("Canvas/TaxiMissionControls/CustomerReview/CommentText"));
        Assert.Equal(Score.FormatStars(review.Stars), Text("Canvas/TaxiMissionControls/CustomerReview/Rating/StarsAmount"));
        Assert.StartsWith(Score.FormatMoney(review.Money.Value), Text("Canvas/TaxiMissionControls/CustomerReview/Money/MoneyAmount"));
        Assert.Equal("mission-completed", Dialog("CustomerReview").GetComponent<AudioSource>().clip.name);
        // The score started at 0 in this level, so it now equals the fare plus the tip, and the
        // stars are those of this first review.
        Assert.Equal(review.Money.Value + review.Tip.Value, Mission.Score.Money.Value);
        Assert.Equal(review.Stars, Mission.Score.Stars);
        // The person stays in the world but is no longer held by the mission.
        Assert.True(customer.Person.gameObject.activeSelf && !customer.Person.OwnedByTaxiMission);

        // The review closes on its own after five seconds, and the level's score panel then shows
        // the new stars.
        Run("wait 5");
        Assert.IsType<TaxiMission.WaitingForNextCustomer>(Mission.State);
        Assert.False(Dialog("CustomerReview").activeSelf);
        Assert.Equal(Score.FormatStars(review.Stars), Text("Canvas/TaxiMissionControls/Score/Rating/StarsAmount"));
    }

    [Fact]
    public void QuittingAndPausingSaveWhatTheNextStartOrResumeRestores()
    {
        StartLevel();
        var customer = AcceptOffer();
        var parked = Car.transform.position;
        Run("pause");
        // Pausing saves the car, the persons manager and the mission to separate files.
        Assert.True(SaveExists("car") && SaveExists("persons_manager") && SaveExists("taxi_mission"));
        Run("car 100 3 270", "resume");
        // Resuming restores the saved position and undoes the move made while paused.
        Assert.Equal(parked, Car.transform.position);

        Run("quit");
        EngineLoop.Reset();
        StartLevel();
        // After quitting and starting again, the waiting customer comes back with the same name
        // and destination, still held by the mission, with their info dialog open.
        var restored = Assert.IsType<TaxiMission.CustomerWaiting>(Mission.State).Customer;
        Assert.Equal(customer.Credentials.Name, restored.Credentials.Name);
        Assert.Equal(customer.TaxiDestination.GetPosition(), restored.TaxiDestination.GetPosition());
        Assert.True(restored.Person.OwnedByTaxiMission);
        Assert.True(Dialog("ActiveCustomerInfo").activeSelf);
    }
}
