/*
 * UI text that shows the car's drive direction every frame and switches the car between Drive and
 * Reverse when pressed.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DriveModeSection : MonoBehaviour, IPointerDownHandler
{
    [SerializeField]
    private Car controlledCar;

    private Text text;

    private void Start()
    {
        text = GetComponent<Text>();
    }

    private void Update()
    {
        // The label is refreshed every frame, so changes made elsewhere, such as the keyboard's
        // space toggle, also appear.
        text.text = controlledCar.DriveMode == CarDriveMode.Drive ? "Drive" : "Reverse";
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        controlledCar.DriveMode = controlledCar.DriveMode == CarDriveMode.Drive ? CarDriveMode.Reverse : CarDriveMode.Drive;
    }
}
