/*
 * Drives the level's car with keyboard and touch input and checks what reaches the wheel
 * colliders, the engine sound, the camera and the fine dialog. Each test starts the level through
 * the menu and then reads components found by name or by type.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class DrivingJobTests : GameTest
{
    /// <summary>
    /// The wheel colliders are child objects of the car, named for example "WheelRL".
    /// </summary>
    private static WheelCollider Wheel(string name) => Car.transform.Find(name).GetComponent<WheelCollider>();

    [Fact]
    public void KeyboardDrivesTheWheelsAndTheEngineSound()
    {
        StartLevel();
        Run("key UpArrow 1");
        Assert.Equal(1, Car.MotorThrottle);
        Assert.True(Wheel("WheelRL").motorTorque > 0);
        // Only the rear wheels get motor torque, half of MotorTorque each.
        Assert.Equal(Car.MotorTorque / 2, Wheel("WheelRL").motorTorque);
        Assert.Equal(0, Wheel("WheelFL").motorTorque);
        Assert.True(Car.GetComponent<AudioSource>().volume > 0);

        Run("key LeftArrow 0.5");
        Assert.InRange(Car.Steering, -1, -0.1f);
        Assert.True(Wheel("WheelFL").steerAngle < 0);
        // Steering turns the front wheels only.
        Assert.Equal(0, Wheel("WheelRL").steerAngle);

        Run("key Space 0.1");
        // Space switches the car to reverse, and the rear wheels' torque becomes negative.
        Assert.Equal(CarDriveMode.Reverse, Car.DriveMode);
        Assert.True(Wheel("WheelRR").motorTorque < 0);

        Run("key DownArrow 0.1");
        Assert.Equal(1, Car.BrakingIntensity);
        // Full braking spreads MaxBrakeTorque evenly over the four wheels, a quarter on each.
        Assert.Equal(Car.MaxBrakeTorque / 4, Wheel("WheelFR").brakeTorque);

        Run("car 60 -3 0", "wait 0.1");
        // After a frame the wheel's visible mesh sits at the position of its collider.
        Assert.Equal(Wheel("WheelFL").transform.position, Car.transform.Find("WheelFL/Mesh").position);
    }

    [Fact]
    public void TouchControlsSteerThrottleBrakeAndToggleTheDriveMode()
    {
        StartLevel();
        Run("drag Canvas/SteeringControlSection 350 250 250 350 150 250");
        Assert.InRange(Car.Steering, -0.2f, -0.15f);
        // One second without a touch brings the partial steer of about -0.17 back to centre.
        Run("wait 1");
        Assert.Equal(0, Car.Steering);

        var bar = HostCommands.Find("Canvas/ThrustBrakeSection/ThrustBrakeBar/ActualBar").GetComponent<RectTransform>();
        Run("drag Canvas/ThrustBrakeSection 1750 500");
        Assert.Equal(1, Car.MotorThrottle);
        // At full throttle the actual bar's top edge reaches the top of its parent, and at full
        // brake its bottom edge reaches the bottom.
        Assert.Equal(0, bar.offsetMax.y);
        Run("drag Canvas/ThrustBrakeSection 1750 100");
        Assert.Equal(0, Car.MotorThrottle);
        Assert.Equal(1, Car.BrakingIntensity);
        Assert.Equal(0, bar.offsetMin.y);

        Run("click Canvas/DriveModeSection");
        Assert.Equal("Reverse", HostCommands.Find("Canvas/DriveModeSection").GetComponent<Text>().text);
    }

    [Fact]
    public void CameraSitsBehindAndAboveTheCarLookingAtIt()
    {
        StartLevel();
        Run("car 50 3 270", "wait 0.1");
        var camera = Find<Camera>().transform;
        // Heading 270 points the car toward -X, so (60, 5, 3) is 10 units behind the car at (50,
        // 0, 3) and 5 units above it.
        Assert.True((camera.position - new Vector3(60, 5, 3)).magnitude < 0.01f);
        Assert.True(Vector3.Angle(camera.forward, Car.transform.position - camera.position) < 0.1f);
    }

    [Fact]
    public void LeavingTheRoadIsFinedOncePerDeparture()
    {
        StartLevel();
        Run("car 50 40 90", "wait 0.5");
        Assert.Equal("$10.00 fine for driving out of the road!", Text("Canvas/TaxiMissionControls/FineInfo/MessageText"));
        Assert.Equal("-10.00", Text("Canvas/TaxiMissionControls/Score/Money/MoneyAmount"));

        // Twelve more seconds off the road bring no second fine, and the dialog closes on its own.
        Run("wait 12");
        Assert.Equal(-10m, Mission.Score.Money.Value);
        Assert.False(HostCommands.Find("Canvas/TaxiMissionControls/FineInfo").activeSelf);
    }
}
