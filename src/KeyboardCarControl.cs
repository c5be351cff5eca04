/*
 * Each frame it maps arrow keys and space onto the car: up sets full throttle, down sets full
 * braking, left and right move the steering gradually, and space toggles drive and reverse.
 */
using UnityEngine;

public class KeyboardCarControl : MonoBehaviour
{
    [SerializeField]
    private Car controlledCar;
    [SerializeField]
    private float turningSpeed;

    private void Update()
    {
        HandleThrust();
        HandleBrakes();
        HandleTurning();
        HandleDriveMode();
    }

    private void HandleThrust()
    {
        // Throttle is only ever set while the key is held. Releasing it does not lower the value
        // here, and the same goes for braking below.
        if (Input.GetKey(KeyCode.UpArrow))
        {
            controlledCar.MotorThrottle = 1;
        }
    }

    private void HandleBrakes()
    {
        if (Input.GetKey(KeyCode.DownArrow))
        {
            controlledCar.BrakingIntensity = 1;
        }
    }

    private void HandleTurning()
    {
        float turningSign = 0;
        if (Input.GetKey(KeyCode.RightArrow))
        {
            turningSign++;
        }
        if (Input.GetKey(KeyCode.LeftArrow))
        {
            turningSign--;
        }
        // When both arrows are held they cancel out and steering is left alone.
        if (turningSign == 0) { return; }
        // Steering moves at turningSpeed per second, clamped to [-1, 1]. For example, turningSpeed
        // 2 at 60 fps adds about 0.033 per frame and goes from center to full lock in half a
        // second.
        float newSteering = Mathf.Clamp(controlledCar.Steering + turningSign * Time.deltaTime * turningSpeed, -1, 1);
        controlledCar.Steering = newSteering;
    }

    private void HandleDriveMode()
    {
        // GetKeyDown fires once per press, so holding space does not flip the mode every frame.
        if (Input.GetKeyDown(KeyCode.Space))
        {
            controlledCar.DriveMode = controlledCar.DriveMode == CarDriveMode.Drive ? CarDriveMode.Reverse : CarDriveMode.Drive;
        }
    }
}
