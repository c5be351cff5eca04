/*
 * Presents a new customer offer: name and phone, distance to pickup and trip length. It appears
 * when the mission enters OfferingNewCustomer and hides on WaitingForNextCustomer, or as soon as
 * the player accepts or rejects. If there is no answer within seven seconds, Update rejects the
 * offer automatically. A countdown bar fill shrinks as time passes. The audio manager must be
 * registered before an offer is shown, because ShowCustomerOffer plays a sound through it.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class NewCustomerOfferDialog : MonoBehaviour
{
    [SerializeField]
    private TMP_Text credentialsText;
    [SerializeField]
    private TMP_Text distanceText;
    [SerializeField]
    private RectTransform countdownBar;
    [SerializeField]
    private RectTransform countdownBarFill;
    [SerializeField]
    private Button rejectButton;
    [SerializeField]
    private Button acceptButton;
    [SerializeField]
    private AudioSource audioSource;

    const float secondsToAutoReject = 7;

    [NonSerialized]
    TaxiMission mission;
    [NonSerialized]
    private AudioManager audioManager;
    [NonSerialized]
    float secondsSinceShown;

    private void Awake()
    {
        credentialsText = transform.Find("CredentialsText").GetComponent<TMP_Text>();
        distanceText = transform.Find("DistanceText").GetComponent<TMP_Text>();
        countdownBar = transform.Find("CountdownBar").GetComponent<RectTransform>();
        countdownBarFill = transform.Find("CountdownBar/CountdownBarFill").GetComponent<RectTransform>();
        rejectButton = transform.Find("RejectButton").GetComponent<Button>();
        acceptButton = transform.Find("AcceptButton").GetComponent<Button>();
        audioSource = GetComponent<AudioSource>();
    }

    private void OnEnable()
    {
        // Listeners exist only while the dialog is enabled, so hidden dialogs ignore clicks and
        // re-enabling does not add duplicates.
        rejectButton.onClick.AddListener(OnCustomerReject);
        acceptButton.onClick.AddListener(OnCustomerAccept);
    }

    private void OnDisable()
    {
        rejectButton.onClick.RemoveListener(OnCustomerReject);
        acceptButton.onClick.RemoveListener(OnCustomerAccept);
    }

    public void RegisterAudioManager(AudioManager audioManager)
    {
        this.audioManager = audioManager;
    }

    private void Update()
    {
        if (gameObject.activeSelf)
        {
            secondsSinceShown += Time.deltaTime;
            // Auto-reject goes through the same path as the reject button.
            if (secondsSinceShown >= secondsToAutoReject)
            {
                OnCustomerReject();
                secondsSinceShown = 0;
            }
            // The bar is redrawn every frame from the elapsed time.
            UpdateCountdownBar();
        }
    }

    public void RegisterMission(TaxiMission mission)
    {
        this.mission = mission;

        void ShowOffer(TaxiMission.ITaxiMissionState state)
        {
            if (state is TaxiMission.OfferingNewCustomer offeringNewCustomer)
            {
                ShowCustomerOffer(offeringNewCustomer);
            }
            else if (state is TaxiMission.WaitingForNextCustomer)
            {
                // States other than these two leave visibility unchanged.
                gameObject.SetActive(false);
            }
        }

        // The lambda drops the old state because only the new one decides what to show.
        mission.OnStateChange += (o, n) => ShowOffer(n);
    }

    private void ShowCustomerOffer(TaxiMission.OfferingNewCustomer offer)
    {
        gameObject.SetActive(true);
        // Every new offer restarts the seven-second countdown.
        secondsSinceShown = 0;

        audioManager.PlaySound("new-offer", audioSource, ClipSettings.Default().WithVolume(0.1f));

        SetCredentialsText(offer.OfferedCustomer);
        SetDistanceText(offer.CustomerDistance, offer.TravelDistance);
    }

    private void SetCredentialsText(TaxiCustomer customer)
    {
        credentialsText.SetText(customer.Credentials.Name + ", " + customer.Credentials.Phone);
    }

    private void SetDistanceText(Distance customerDistance, Distance travelDistance)
    {
        distanceText.SetText(customerDistance.PrettyToString() + " away,\nthen " + travelDistance.PrettyToString() + " journey");
    }

    private void OnCustomerAccept()
    {
        gameObject.SetActive(false);
        mission.AcceptCustomer();
    }

    private void OnCustomerReject()
    {
        // The dialog is hidden before the mission is told, so a new offer shown from within
        // RejectCustomer re-activates it and is not hidden afterwards. The same ordering applies
        // to accept.
        gameObject.SetActive(false);
        mission.RejectCustomer();
    }

    private void UpdateCountdownBar()
    {
        // Progress is capped at 1 so the fill never moves past the bar's left edge.
        var proportionProgress = Mathf.Min(1, secondsSinceShown / secondsToAutoReject);
        // For example, a 300-wide bar at 3.5 of 7 seconds gives progress 0.5, so the fill's right
        // offset becomes -150. At 7 seconds it reaches -300.
        countdownBarFill.offsetMax = new Vector2(-proportionProgress * countdownBar.rect.width, 0);
    }
}
