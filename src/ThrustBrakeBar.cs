/*
 * A vertical touch bar: its lower part, amountUsedForBrake of its height, requests braking and the
 * rest requests throttle. HandleTouch turns a touch height into a mode and amount and writes them
 * to the car, with the other control set to zero. Each frame two bars are redrawn, one from the
 * requested values and one from the car's actual throttle and braking.
 */
using System;
using UnityEngine;

// Component that handles complicated brake/thrust UI and input logic
public class ThrustBrakeBar : MonoBehaviour
{
    [SerializeField]
    private Car controlledCar;

    [SerializeField, Range(0, 1)]
    private float amountUsedForBrake;

    public RectTransform RectTransform;
    
    private float barHeight;
    [SerializeField]
    private RectTransform requestedBarRectTransform;
    [SerializeField]
    private RectTransform actualBarRectTransform;

    public ThrustOrBrake RequestedMode { get; set; }
    public float RequestedAmount { get; set; }
    public float RequestedMotorThrottle => RequestedMode == ThrustOrBrake.Thrust ? RequestedAmount : 0;
    public float RequestedBrakeAmount => RequestedMode == ThrustOrBrake.Thrust ? 0 : RequestedAmount;

    private void Awake()
    {
        RectTransform = GetComponent<RectTransform>();
        // The height is read once, so later layout changes to the bar are not picked up.
        barHeight = RectTransform.rect.height;
    }

    private void Update()
    {
        UpdateActualValuesBar();
        UpdateRequestedValuesBar();
    }

    public void HandleTouch(float distanceFromBottom)
    {
        RegisterTouch(distanceFromBottom);
        HandleCar();
    }

    private void RegisterTouch(float distanceFromBottom)
    {
        var availableBrakeHeight = barHeight * amountUsedForBrake;
        if (distanceFromBottom < availableBrakeHeight)
        {
            RequestedMode = ThrustOrBrake.Brake;
            // For example, barHeight 400 and amountUsedForBrake 0.25 give a 100-high brake zone. A
            // touch at 25 requests braking (100-25)/100 = 0.75, strongest at the bottom. A touch
            // at 250 requests throttle (250-100)/300 = 0.5.
            RequestedAmount = (availableBrakeHeight - distanceFromBottom) / availableBrakeHeight;
        }
        else
        {
            RequestedMode = ThrustOrBrake.Thrust;
            RequestedAmount = (distanceFromBottom - availableBrakeHeight) / (barHeight - availableBrakeHeight);
        }
        // Capped at 1, so a touch above the top gives full throttle and one below the bottom full
        // brake.
        RequestedAmount = Mathf.Min(RequestedAmount, 1);
    }

    private void HandleCar()
    {
        if (RequestedMode == ThrustOrBrake.Thrust)
        {
            controlledCar.MotorThrottle = RequestedAmount;
            controlledCar.BrakingIntensity = 0;
        }
        else if (RequestedMode == ThrustOrBrake.Brake)
        {
            controlledCar.MotorThrottle = 0;
            controlledCar.BrakingIntensity = RequestedAmount;
        }
        else
        {
            throw new InvalidOperationException("Impossible exception");
        }
    }

    private void UpdateActualValuesBar()
    {
        UpdateBarTransform(actualBarRectTransform, controlledCar.MotorThrottle, controlledCar.BrakingIntensity);
    }

    private void UpdateRequestedValuesBar()
    {
        UpdateBarTransform(requestedBarRectTransform, RequestedMotorThrottle, RequestedBrakeAmount);
    }

    private void UpdateBarTransform(RectTransform barTransform, float motorThrottle, float brakeAmount)
    {
        float availableBrakeHeight = barHeight * amountUsedForBrake;
        // The bar spans from the touch point to the split between the zones. With the numbers
        // above, braking 0.75 puts the bottom offset at 25, and throttle 0.5 gives a top offset of
        // -150. At zero for both controls, the bar shrinks to the split line.
        float brakeOffset = (1 - brakeAmount) * availableBrakeHeight;
        float throttleOffset = -(1 - motorThrottle) * (barHeight - availableBrakeHeight);
        barTransform.offsetMin = new Vector2(barTransform.offsetMin.x, brakeOffset);
        barTransform.offsetMax = new Vector2(barTransform.offsetMax.x, throttleOffset);
    }
}
