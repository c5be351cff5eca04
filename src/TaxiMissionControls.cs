/*
 * Root of the mission HUD. Awake finds the score, offer, active-customer, destination, review and
 * fine child components by name, and the Register methods pass the mission and audio manager on to
 * them. RegisterMission must run after Awake.
 */
using UnityEngine;

public class TaxiMissionControls : MonoBehaviour
{
    [SerializeField]
    private Score score;
    [SerializeField]
    private NewCustomerOfferDialog newCustomerOffer;
    [SerializeField]
    private ActiveCustomerDialog activeCustomer;
    [SerializeField]
    private ActiveDestinationDialog activeDestination;
    [SerializeField]
    private CustomerReviewDialog customerReview;
    [SerializeField]
    private FineInfoDialog fineInfo;

    private void Awake()
    {
        score = transform.Find("Score").GetComponent<Score>();
        newCustomerOffer = transform.Find("NewCustomerOffer").GetComponent<NewCustomerOfferDialog>();
        activeCustomer = transform.Find("ActiveCustomerInfo").GetComponent<ActiveCustomerDialog>();
        activeDestination = transform.Find("ActiveDestinationInfo").GetComponent<ActiveDestinationDialog>();
        customerReview = transform.Find("CustomerReview").GetComponent<CustomerReviewDialog>();
        fineInfo = transform.Find("FineInfo").GetComponent<FineInfoDialog>();
    }

    public void RegisterMission(TaxiMission mission)
    {
        score.RegisterMission(mission);
        newCustomerOffer.RegisterMission(mission);
        activeCustomer.RegisterMission(mission);
        activeDestination.RegisterMission(mission);
        customerReview.RegisterMission(mission);
        fineInfo.RegisterMission(mission);
    }

    /// <summary>
    /// Only the offer and review dialogs play sounds, so only they receive the audio manager. It
    /// must arrive before either one is shown.
    /// </summary>
    public void RegisterAudioManager(AudioManager audioManager)
    {
        newCustomerOffer.RegisterAudioManager(audioManager);
        customerReview.RegisterAudioManager(audioManager);
    }
}
