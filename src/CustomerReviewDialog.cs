/*
 * Pops up the customer's review when the mission enters ShowingReview. It plays a sound, shows the
 * comment, star rating and money earned with any tip, then hides after five seconds and notifies
 * the mission through OnReviewClosed. RegisterAudioManager must have supplied the audio manager
 * before a review appears, because ShowCustomerReview plays its sound through it. The timer is
 * advanced in Update.
 */
using System;
using TMPro;
using UnityEngine;

public class CustomerReviewDialog : MonoBehaviour
{
    [SerializeField]
    private TMP_Text commentText;
    [SerializeField]
    private TMP_Text moneyText;
    [SerializeField]
    private TMP_Text starsText;
    [SerializeField]
    private AudioSource audioSource;

    [NonSerialized]
    TaxiMission mission;
    [NonSerialized]
    private AudioManager audioManager;
    [NonSerialized]
    float secondsSinceShown;

    const float showSeconds = 5;

    private void Awake()
    {
        commentText = transform.Find("CommentText").GetComponent<TMP_Text>();
        moneyText = transform.Find("Money/MoneyAmount").GetComponent<TMP_Text>();
        starsText = transform.Find("Rating/StarsAmount").GetComponent<TMP_Text>();
        audioSource = GetComponent<AudioSource>();
    }

    public void RegisterMission(TaxiMission mission)
    {
        this.mission = mission;

        void ShowReview(TaxiMission.ITaxiMissionState oldState, TaxiMission.ITaxiMissionState newState)
        {
            if (newState is TaxiMission.ShowingReview showingReview)
            {
                ShowCustomerReview(showingReview.Review);
            }
        }

        mission.OnStateChange += ShowReview;
    }

    private void ShowCustomerReview(TaxiCustomer.CustomerReview review)
    {
        gameObject.SetActive(true);
        // Resetting the timer here gives a review that arrives while another is visible the full
        // five seconds.
        secondsSinceShown = 0;

        audioManager.PlaySound("mission-completed", audioSource, ClipSettings.Default().WithVolume(0.5f));

        commentText.SetText(review.Comment);
        starsText.SetText(Score.FormatStars(review.Stars));
        SetMoneyText(review);
    }

    private void SetMoneyText(TaxiCustomer.CustomerReview review)
    {
        var moneyString = Score.FormatMoney(review.Money.Value);
        // The tip is appended only when it is positive. For example, money 12 with tip 3 shows
        // FormatMoney(12) followed by " + " and FormatMoney(3) and " tip!", while a tip of 0 shows
        // just the money.
        if (review.Tip.Value > 0)
        {
            moneyString = $"{moneyString} + {Score.FormatMoney(review.Tip.Value)} tip!";
        }
        moneyText.SetText(moneyString);
    }

    private void Update()
    {
        if (gameObject.activeSelf)
        {
            secondsSinceShown += Time.deltaTime;
            // Reset and hidden before notifying so a reshow triggered from OnReviewClosed starts a
            // fresh timer and stays visible.
            if (secondsSinceShown >= showSeconds)
            {
                secondsSinceShown = 0;
                gameObject.SetActive(false);
                mission.OnReviewClosed();
            }
        }
    }

    public void RegisterAudioManager(AudioManager audioManager)
    {
        this.audioManager = audioManager;
    }
}
