/*
 * Shows a message for each fine the mission's taxi car receives and hides it four seconds after
 * the latest one. Fines for hitting people add up while the message is visible, so hits shown
 * together report the total amount and the number of people. Those counters reset when the message
 * hides. An out-of-road fine shows only its own amount.
 */
using System;
using TMPro;
using UnityEngine;

public class FineInfoDialog : MonoBehaviour
{
    [SerializeField]
    private TMP_Text messageText;

    private float secondsSinceShown;

    private const float FineShowDuration = 4;

    // Only used when paying multiple fines for individual people injured at one time.
    private int cumulativePeopleInjured;
    private decimal cumulativeAmount;

    private void Awake()
    {
        messageText = transform.Find("MessageText").GetComponent<TMP_Text>();
    }

    public void RegisterMission(TaxiMission mission)
    {
        mission.TaxiCar.OnFineReceived += HandleFineReceived;
    }

    private void HandleFineReceived(Car.Fine fine)
    {
        if (fine.Type == Car.FineType.DrivedIntoPerson)
        {
            cumulativePeopleInjured += 1;
            cumulativeAmount += fine.Amount;
        }

        // Each fine restarts the timer, so fines that arrive close together keep the message up
        // longer.
        secondsSinceShown = 0;
        gameObject.SetActive(true);

        messageText.SetText("$" + FormatMoneyAmount(fine) + " fine for " + FormatFineReason(fine.Type) + "!");
    }

    private string FormatMoneyAmount(Car.Fine fine)
    {
        switch (fine.Type)
        {
            case Car.FineType.DrivedOutOfRoad:
                return Score.FormatMoney(fine.Amount);
            case Car.FineType.DrivedIntoPerson:
                // For example, two person fines of 50 each, arriving within four seconds, make the
                // second message show FormatMoney(100) and "crashing into 2 people".
                return Score.FormatMoney(cumulativeAmount);
            default:
                // Fine types other than these two throw.
                throw new InvalidOperationException("Impossible exception.");
        }
    }

    private string FormatFineReason(Car.FineType type)
    {
        switch (type)
        {
            case Car.FineType.DrivedOutOfRoad:
                return "driving out of the road";
            case Car.FineType.DrivedIntoPerson:
                if (cumulativePeopleInjured == 1)
                {
                    return "crashing into a person";
                }
                return $"crashing into {cumulativePeopleInjured} people";
            default:
                throw new InvalidOperationException("Impossible exception.");
        }
    }

    private void Update()
    {
        if (gameObject.activeSelf)
        {
            secondsSinceShown += Time.deltaTime;
            // The counters are cleared only when the message hides, which ends the accumulation
            // window.
            if (secondsSinceShown > FineShowDuration)
            {
                gameObject.SetActive(false);
                secondsSinceShown = 0;
                cumulativePeopleInjured = 0;
                cumulativeAmount = 0;
            }
        }
    }
}
