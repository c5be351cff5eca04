/*
 * Keeps the on-screen wheel's rotation in step with the car's steering and converts between wheel
 * degrees and the car's steering in [-1, 1]. When the wheel is not fixed, Update moves steering
 * toward zero at WheelReturnSpeed per second. RequestRotation applies drag angles.
 */
using System;
using UnityEngine;

public class SteeringWheel : MonoBehaviour
{
    [field: NonSerialized]
    public float Rotation { get; private set; }
    [field: NonSerialized]
    public bool IsFixed { get; set; }

    [field: SerializeField]
    public Car ControlledCar { get; private set; }
    [field: SerializeField]
    public float SteeringRatio { get; private set; }
    /// <summary>
    /// Steering units per wheel degree. For example, SteeringRatio 10 and MaxSteerAngle 30 give
    /// 1/300, so full steering corresponds to 300 degrees of wheel.
    /// </summary>
    private float SteeringWheelToWheelsRatio => 1f / SteeringRatio / ControlledCar.MaxSteerAngle;
    [field: SerializeField]
    public float WheelReturnSpeed { get; private set; }


    private void Update()
    {
        if (!IsFixed)
        {
            HandleWheelReturning(Time.deltaTime);
        }

        // The wheel's z rotation is the negated steering converted to degrees, so it also follows
        // steering changed by other inputs.
        transform.rotation = Quaternion.Euler(0, 0, -ControlledCar.Steering / SteeringWheelToWheelsRatio);
    }

    public void RequestRotation(float angleDelta)
    {
        // Signs are flipped because a positive, counterclockwise screen angle lowers car steering.
        // With a ratio of 1/300, a 90 degree drag from center sets car steering to -0.3.
        var newSteering = -ControlledCar.Steering + angleDelta * SteeringWheelToWheelsRatio;
        newSteering = Mathf.Clamp(newSteering, -1, 1);
        Rotation = newSteering / SteeringWheelToWheelsRatio;
        ControlledCar.Steering = -newSteering;
    }

    private void HandleWheelReturning(float deltaTime)
    {
        // MoveTowards stops exactly at zero and does not overshoot.
        var newSteering = Mathf.MoveTowards(ControlledCar.Steering, 0, deltaTime * WheelReturnSpeed);
        Rotation = -newSteering / SteeringWheelToWheelsRatio;
        ControlledCar.Steering = newSteering;
    }
}
