/*
 * Shows the mission's total money, in red when negative, and its average star rating. It hides
 * itself while an offer or review is on screen. RegisterMission draws the current score at once,
 * then follows score and state changes. The static formatters are also used by the review and fine
 * dialogs.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Score : MonoBehaviour
{
    [SerializeField]
    private TMP_Text moneyText;
    [SerializeField]
    private TMP_Text ratingText;

    private void OnEnable()
    {
        moneyText = transform.Find("Money/MoneyAmount").GetComponent<TMP_Text>();
        ratingText = transform.Find("Rating/StarsAmount").GetComponent<TMP_Text>();

        Show();

    }

    public void RegisterMission(TaxiMission mission)
    {
        UpdateScore(mission.Score);

        void UpdateVisibility(TaxiMission.ITaxiMissionState oldState, TaxiMission.ITaxiMissionState newState)
        {
            // States not listed in either branch leave visibility unchanged.
            if (newState is TaxiMission.OfferingNewCustomer || newState is TaxiMission.ShowingReview)
            {
                Hide();
            }
            else if (newState is TaxiMission.WaitingForNextCustomer || newState is TaxiMission.CustomerWaiting || newState is TaxiMission.CustomerInCar)
            {
                Show();
            }
        }

        mission.OnStateChange += UpdateVisibility;
        mission.OnScoreChange += (oldScore, newScore) => UpdateScore(newScore);
    }

    private void Hide()
    {
        gameObject.SetActive(false);
    }

    private void Show()
    {
        gameObject.SetActive(true);
    }

    public void UpdateScore(TaxiMission.MissionScore newScore)
    {
        moneyText.SetText(FormatMoney(newScore.Money.Value));
        if (newScore.Money.Value >= 0)
        {
            moneyText.color = Color.white;
        }
        else
        {
            moneyText.color = Color.red;
        }
        // With zero reviews a placeholder is shown, because there is no rating to format.
        if (newScore.NumberOfReviews == 0)
        {
            ratingText.SetText("No reviews");
            return;
        }
        ratingText.SetText(FormatStars(newScore.Stars));
    }

    public static string FormatMoney(decimal money)
    {
        // The absolute value is formatted with the current culture's C2 currency format. Its first
        // character, the symbol in cultures that put a one-character symbol first, is dropped, and
        // the minus is added back by hand. For example, -12.5 in en-US gives "$12.50", which
        // becomes "12.50" and then "-12.50".
        var formatted = $"{MathUtils.Abs(money):C2}";
        return money < 0 ? "-" + formatted[1..] : formatted[1..];
    }

    public static string FormatStars(float stars)
    {
        // Rounds to one decimal. For example, 4.27 gives "4.3 / 5".
        return $"{stars:F1} / 5";
    }
}
