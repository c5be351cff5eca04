/*
 * Shows the remaining distance to the drop-off while a customer rides in the car, with a button
 * that kicks the customer out. RegisterMission shows the object only in the CustomerInCar state
 * and sends the mission's distance-to-destination updates to the text. Enabling the object resets
 * the text to the stay-on-the-road hint until a distance arrives.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ActiveDestinationDialog : MonoBehaviour
{
    [SerializeField]
    private TMP_Text distanceText;
    [SerializeField]
    private Button kickButton;

    [NonSerialized]
    TaxiMission mission;

    private void Awake()
    {
        distanceText = transform.Find("DistanceText").GetComponent<TMP_Text>();
        kickButton = transform.Find("KickButton").GetComponent<Button>();
    }

    private void OnEnable()
    {
        UpdateInfoText(null);
        // Added on enable and removed on disable, so the listener exists only while the dialog is
        // visible.
        kickButton.onClick.AddListener(OnCustomerKickOut);
    }

    private void OnDisable()
    {
        kickButton.onClick.RemoveListener(OnCustomerKickOut);
    }

    public void RegisterMission(TaxiMission mission)
    {
        this.mission = mission;

        void UpdateVisibility(TaxiMission.ITaxiMissionState oldState, TaxiMission.ITaxiMissionState newState)
        {
            if (newState is TaxiMission.CustomerInCar)
            {
                gameObject.SetActive(true);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }

        mission.OnStateChange += UpdateVisibility;
        mission.OnDistanceToDestinationUpdate += UpdateInfoText;
    }

    private void UpdateInfoText(Distance? distanceToDestination)
    {
        // A null distance means there is no figure to show, so the hint replaces it.
        if (!distanceToDestination.HasValue)
        {
            distanceText.SetText("Stay on the road!");
            return;
        }
        distanceText.SetText(distanceToDestination.Value.PrettyToString() + " to destination");
    }

    private void OnCustomerKickOut()
    {
        mission.KickOutCustomer();
    }
}
