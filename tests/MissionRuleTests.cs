/*
 * Checks mission rules outside the normal flow: which calls are allowed while waiting for the next
 * customer, dropping an offered customer who is killed, and how a review turns a ride into stars,
 * fare and tip. Reviews come from customers built directly on the level's car, with waiting and
 * drive times fed in by hand.
 */
using System;
using UnityEngine;
using Xunit;

public class MissionRuleTests : GameTest
{
    [Fact]
    public void OfferCallsInTheWrongStateThrowAndOthersDoNothing()
    {
        StartLevel();
        var mission = Mission;
        // Accepting, rejecting and closing a review throw while the mission is waiting, but
        // cancelling and kicking out leave the state unchanged.
        Assert.Throws<InvalidOperationException>(() => mission.AcceptCustomer());
        Assert.Throws<InvalidOperationException>(() => mission.RejectCustomer());
        Assert.Throws<InvalidOperationException>(() => mission.OnReviewClosed());
        mission.CancelWaitingCustomer();
        mission.KickOutCustomer();
        Assert.IsType<TaxiMission.WaitingForNextCustomer>(mission.State);
    }

    [Fact]
    public void AnOfferedCustomerWhoIsKilledIsDropped()
    {
        StartLevel();
        WaitUntil(() => Mission.State is TaxiMission.OfferingNewCustomer);
        var person = ((TaxiMission.OfferingNewCustomer)Mission.State).OfferedCustomer.Person;
        var position = person.transform.position;
        // The car is placed at the person's X, 4.8 units out on their side of the road, heading 0
        // for a person at positive Z and 180 otherwise, with a final argument of 3.
        Run(FormattableString.Invariant($"car {position.x} {Math.Sign(position.z) * 4.8f} {(position.z > 0 ? 0 : 180)} 3"), "wait 0.1");
        Assert.True(person.IsDead);
        Assert.IsType<TaxiMission.WaitingForNextCustomer>(Mission.State);
        Assert.False(HostCommands.Find("Canvas/TaxiMissionControls/NewCustomerOffer").activeSelf);
    }

    /// <summary>A customer 0.5 km from the car with a 1 km ride, riding in the level's car.</summary>
    private TaxiCustomer Customer(bool inCar = true)
    {
        // The person stands at (50, 0, 7) and is hidden while riding; the seated case below shows
        // that a crash only counts against a customer in the car.
        var person = Person.CreateNew(Find<PersonsManager>(), new Vector3(50, 0, 7));
        person.gameObject.SetActive(!inCar);
        return new TaxiCustomer(person, Car, new TaxiCustomer.CustomerCredentials("Hugo Malý", "+420 123 456 789"),
                                null, Vector3.zero, Vector3.zero, Distance.FromMeters(500), Distance.FromKilometers(1));
    }

    [Fact]
    public void AGoodRideEarnsFiveStarsTheFareAndATip()
    {
        StartLevel();
        // With no waiting and no trouble, a 0.5 km approach and a 1 km ride earn a fare of 45 and
        // a tip between 13 and 22.
        var review = Customer().GetCustomerReview();
        Assert.Equal(5, review.Stars);
        Assert.Equal(45m, review.Money.Value);
        Assert.InRange(review.Tip.Value, 13m, 22m);
        Assert.Contains(" ", review.Comment);
    }

    [Fact]
    public void ProblemsOfTheRideLowerTheStarsInTheirOrder()
    {
        StartLevel();
        var injured = Customer();
        Car.HandleCrashedIntoPerson();
        // A crash with the customer on board and 1000 of waiting leave 0 to 3 stars and no tip.
        injured.UpdateWaitingExperience(1000);
        var review = injured.GetCustomerReview();
        Assert.InRange(review.Stars, 0, 3);
        Assert.Equal(0m, review.Tip.Value);

        var waited = Customer();
        // About 77.4 of waiting (500 / 7 + 6) together with 1000 of driving cost one to three
        // stars and most of the tip.
        waited.UpdateWaitingExperience(500 / 7f + 6);
        waited.UpdateDriveExperience(1000);
        Assert.InRange(waited.GetCustomerReview().Stars, 2, 4);
        Assert.InRange(waited.GetCustomerReview().Tip.Value, 0m, 4m);

        var slow = Customer();
        slow.UpdateDriveExperience(1000 / 7f + 6);
        Assert.InRange(slow.GetCustomerReview().Stars, 2, 4);

        var offRoad = Customer();
        // An off-road fine taken during the ride costs at most two stars.
        Run("car 50 40 90", "wait 0.5", "car 50 -3 90");
        Assert.InRange(offRoad.GetCustomerReview().Stars, 3, 5);

        var rough = Customer();
        rough.UpdateDriveExperience(0.02f);
        // Two drive updates of 0.02, with the velocity set to 2 between them, count as a rough
        // ride and cost at most one star.
        Car.Rigidbody.velocity = new Vector3(2, 0, 0);
        rough.UpdateDriveExperience(0.02f);
        Assert.InRange(rough.GetCustomerReview().Stars, 4, 5);

        var seated = Customer(inCar: false);
        Car.HandleCrashedIntoPerson();
        // Each case uses a fresh customer, so earlier crashes on the shared car are not counted,
        // and a crash while this customer is not in the car leaves five stars.
        Assert.Equal(5, seated.GetCustomerReview().Stars);
    }
}
