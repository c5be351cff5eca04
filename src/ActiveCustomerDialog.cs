/*
 * Shows the name of the customer the taxi is heading to and the distance to them, and lets the
 * player cancel the pickup. RegisterMission subscribes to the mission's state changes. Entering
 * CustomerWaiting stores that customer's credentials and activates the object. Any other state
 * hides it and clears the credentials. The mission's distance-to-customer updates refresh the
 * text, and enabling redraws it with no distance.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ActiveCustomerDialog : MonoBehaviour
{
    [SerializeField]
    private TMP_Text nameText;
    [SerializeField]
    private TMP_Text distanceText;
    [SerializeField]
    private Button cancelButton;

    [NonSerialized]
    TaxiMission mission;
    [SerializeField]
    private TaxiCustomer.CustomerCredentials? currentCustomerCredentials;

    private void Awake()
    {
        nameText = transform.Find("NameText").GetComponent<TMP_Text>();
        distanceText = transform.Find("DistanceText").GetComponent<TMP_Text>();
        cancelButton = transform.Find("CancelButton").GetComponent<Button>();
    }

    private void OnEnable()
    {
        UpdateInfoText(null);
        // The listener is attached on enable and removed on disable, so clicks are handled only
        // while the dialog is shown and it is never added twice.
        cancelButton.onClick.AddListener(OnMissionCancel);
    }

    private void OnDisable()
    {
        cancelButton.onClick.RemoveListener(OnMissionCancel);
    }

    public void RegisterMission(TaxiMission mission)
    {
        this.mission = mission;

        void UpdateVisibility(TaxiMission.ITaxiMissionState oldState, TaxiMission.ITaxiMissionState newState)
        {
            if (newState is TaxiMission.CustomerWaiting customerWaiting)
            {
                // The credentials are stored before SetActive(true) because activation runs
                // OnEnable, whose UpdateInfoText(null) reads them and throws if none are set.
                currentCustomerCredentials = customerWaiting.Customer.Credentials;
                gameObject.SetActive(true);
            }
            else
            {
                gameObject.SetActive(false);
                currentCustomerCredentials = null;
            }
        }

        mission.OnStateChange += UpdateVisibility;
        mission.OnDistanceToCustomerUpdate += UpdateInfoText;
    }

    private void UpdateInfoText(Distance? distanceToCustomer)
    {
        // Depends on the credentials stored by the state handler. A null distance shows the
        // stay-on-the-road hint in place of a figure.
        if (currentCustomerCredentials is not TaxiCustomer.CustomerCredentials customerCredentials)
        {
            throw new InvalidOperationException("No customer was being tracked.");
        }
        nameText.SetText(customerCredentials.Name);
        if (!distanceToCustomer.HasValue)
        {
            distanceText.SetText("Stay on the road!");
            return;
        }
        distanceText.SetText(distanceToCustomer.Value.PrettyToString() + " to customer");
    }

    private void OnMissionCancel()
    {
        mission.CancelWaitingCustomer();
    }
}
