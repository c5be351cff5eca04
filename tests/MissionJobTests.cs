using System.Linq;
using UnityEngine;
using Xunit;

public class MissionJobTests : GameTest
{
    [Fact]
    public void FullRide()
    {
        StartLevel();
        var customer = AcceptOffer();
        Run("wait 0.5");
        System.Console.WriteLine(Show());
        StopBeside(customer.Person.transform.position);
        System.Console.WriteLine(Show());
        Assert.IsType<TaxiMission.CustomerInCar>(Mission.State);
        var destination = customer.TaxiDestination.GetPosition();
        Run("wait 1");
        System.Console.WriteLine(Show());
        Run(System.FormattableString.Invariant($"car {destination.x} -3 90"), "wait 0.5");
        System.Console.WriteLine(Show());
        Assert.IsType<TaxiMission.ShowingReview>(Mission.State);
    }
}
