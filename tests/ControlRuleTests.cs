/*
 * Checks the rules behind the driving controls and the fines by running host commands on a freshly
 * started level and reading the car, the mission score and the HUD. The off-road and injury tests
 * follow the score and the fine dialog across timed waits. The bar and wheel tests drag over the
 * touch areas and compare the car's inputs with the UI parts that move.
 */
using UnityEngine;
using Xunit;

public class ControlRuleTests : GameTest
{
    [Fact]
    public void OffRoadFinesWaitForANewDepartureAndTenSeconds()
    {
        StartLevel();
        Run("car 50 40 90", "wait 0.5");
        Assert.Equal(-10m, Mission.Score.Money.Value);
        // After the first fine at 0.5 s, coming back onto the road and leaving it again within ten
        // seconds charges nothing yet.
        Run("car 50 -3 90", "wait 1", "car 50 40 90", "wait 1");
        Assert.Equal(-10m, Mission.Score.Money.Value);
        // The second departure is charged only during this longer wait, so a new departure alone
        // does not bring a fine.
        Run("wait 9");
        Assert.Equal(-20m, Mission.Score.Money.Value);
        // Staying off the road with no new departure charges nothing more, however long the car
        // stays there.
        Run("wait 12");
        Assert.Equal(-20m, Mission.Score.Money.Value);
        // Ten seconds on the road followed by a new departure bring the third fine, taking the
        // money to -30.
        Run("car 50 -3 90", "wait 10", "car 50 40 90", "wait 0.5");
        Assert.Equal(-30m, Mission.Score.Money.Value);
    }

    [Fact]
    public void ThrustBrakeBarSplitsATouchIntoBrakeBelowAndThrottleAbove()
    {
        StartLevel();
        var requested = HostCommands.Find("Canvas/ThrustBrakeSection/ThrustBrakeBar/RequestedBar").GetComponent<RectTransform>();
        // At scale 1 the bar spans 100 to 500 px, so y 160 is 60 of its 400 units up; brake covers
        // 0 to 120 units, giving (120 − 60) / 120 = 0.5, and the requested bar runs from 60 up to
        // 400 − 280 = 120.
        Run("drag Canvas/ThrustBrakeSection 1750 160");
        Assert.Equal(0.5f, Car.BrakingIntensity, 4);
        Assert.Equal(0, Car.MotorThrottle);
        Assert.Equal(60, requested.offsetMin.y, 3);
        Assert.Equal(-280, requested.offsetMax.y, 3);

        // At y 360 the touch is 260 units up; throttle covers 120 to 400 units, giving (260 − 120)
        // / 280 = 0.5, and the requested bar runs from the 120 split up to 400 − 140 = 260.
        Run("drag Canvas/ThrustBrakeSection 1750 360");
        Assert.Equal(0.5f, Car.MotorThrottle, 4);
        Assert.Equal(0, Car.BrakingIntensity);
        Assert.Equal(120, requested.offsetMin.y, 3);
        Assert.Equal(-140, requested.offsetMax.y, 3);

        // Touches above or below the bar are clamped to full throttle or full brake.
        Run("drag Canvas/ThrustBrakeSection 1750 900");
        Assert.Equal(1, Car.MotorThrottle);
        Run("drag Canvas/ThrustBrakeSection 1750 40");
        Assert.Equal(1, Car.BrakingIntensity);

        // At scale 2 the 400-unit bar centred at 300 px spans -100 to 700 px, so 20 px is 60 units up.
        EngineLoop.LoadScene("DefaultLevel");
        Find<Canvas>().scaleFactor = 2;
        Run("wait 0.1", "drag Canvas/ThrustBrakeSection 1750 20");
        // Braking is again 0.5, as at scale 1, so touch positions are measured through the canvas
        // scale.
        Assert.Equal(0.5f, Car.BrakingIntensity, 4);
    }

    [Fact]
    public void SteeringWheelTurnsByItsRatioWithinFullLockAndReturnsToCentre()
    {
        StartLevel();
        var wheel = HostCommands.Find("Canvas/SteeringControlSection/SteeringWheel").transform;
        // The drag turns the wheel to the left; steering ends at -0.17 and the wheel's Z angle at
        // 0.17 × 15 × 30 = 76.5 degrees.
        Run("drag Canvas/SteeringControlSection 350 250 350 250 250 350 255 255 150 250");
        Assert.Equal(-0.2f + 0.03f, Car.Steering, 4);
        Assert.Equal(0.17f * 15 * 30, wheel.eulerAngles.z, 1);

        // Two full circles go past full lock, and steering stops just short of it at 0.97.
        Run("drag Canvas/SteeringControlSection 350 250 250 150 150 250 250 350 350 250 250 150 150 250 250 350 350 250");
        Assert.Equal(1 - 0.03f, Car.Steering, 4);
        // Once released, steering goes back by 0.75 each half second, to 0.22, and the next half
        // second ends at 0 without going past it.
        Run("wait 0.5");
        Assert.Equal(1 - 0.03f - 0.75f, Car.Steering, 3);
        Run("wait 0.5");
        Assert.Equal(0, Car.Steering);
    }

    [Fact]
    public void InjuryFinesAddUpWhileTheDialogIsShown()
    {
        StartLevel();
        // Crashes that come one after another share one message, with a count and a total of $100
        // per person.
        Car.HandleCrashedIntoPerson();
        Car.HandleCrashedIntoPerson();
        Assert.Equal("$200.00 fine for crashing into 2 people!", Text("Canvas/TaxiMissionControls/FineInfo/MessageText"));
        Run("car 50 40 90", "wait 0.5");
        Assert.Equal("$10.00 fine for driving out of the road!", Text("Canvas/TaxiMissionControls/FineInfo/MessageText"));
        // The third crash still counts the first two, although the off-road message replaced the
        // text in between.
        Car.HandleCrashedIntoPerson();
        Assert.Equal("$300.00 fine for crashing into 3 people!", Text("Canvas/TaxiMissionControls/FineInfo/MessageText"));
        // After the dialog closes at about four seconds, the count starts again from one person.
        Run("wait 4.1");
        Assert.False(HostCommands.Find("Canvas/TaxiMissionControls/FineInfo").activeSelf);
        Car.HandleCrashedIntoPerson();
        Assert.Equal("$100.00 fine for crashing into a person!", Text("Canvas/TaxiMissionControls/FineInfo/MessageText"));
        // Four crashes at $100 and one off-road fine of $10 give -410.
        Assert.Equal(-410m, Mission.Score.Money.Value);
    }
}
