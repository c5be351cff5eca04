/*
 * Wires the level together. Awake creates the AudioManager and hands it to the player's car. Start
 * restores saved scene data, builds and restores the taxi mission, registers it with its controls
 * and starts it, and then starts the music.
 */
using UnityEngine;

public class GameManager : MonoBehaviour
{
    [SerializeField]
    private Network network;

    [SerializeField]
    private Car userCar;

    [SerializeField]
    private PersonsManager personsManager;

    [SerializeField]
    private TaxiMissionControls taxiMissionControls;

    [SerializeField]
    private HorizontalNavigation horizontalNavigation;

    [SerializeField]
    private PersonHubGroup personHubGroup;

    [SerializeField]
    private Camera gameCamera;
    
    [System.NonSerialized]
    private TaxiMission mission;

    [System.NonSerialized]
    public AudioManager AudioManager;

    private void Awake()
    {
        if (horizontalNavigation == null)
        {
            // Without an assigned navigation, a new one is created, so the mission always receives
            // one.
            horizontalNavigation = HorizontalNavigation.CreateNew();
        }
        AudioManager = new GameObject("AudioManager").AddComponent<AudioManager>();
        userCar.AudioManager = AudioManager;
    }

    private void Start()
    {
        TryRestorePersistentData();
        StartMission();
        StartMusic();
    }

    private void TryRestorePersistentData()
    {
        // Skipped when no PersistenceManager is in the scene.
        FindObjectOfType<PersistenceManager>()?.RestoreAllInScene();
    }

    private void StartMission()
    {
        this.mission = TaxiMission.CreateNew(this.userCar, this.personsManager, this.horizontalNavigation, this.network, this.personHubGroup);
        // Mission state is restored before the controls register the mission and before
        // StartMission runs.
        PersistentStorage.RestoreData(this.mission);
        this.taxiMissionControls.RegisterMission(this.mission);
        this.taxiMissionControls.RegisterAudioManager(this.AudioManager);
        this.mission.StartMission();
    }

    private void StartMusic()
    {
        AudioManager.PlaySound("Lerennis", this.gameCamera.gameObject, ClipSettings.Default().WithLoop(true).WithVolume(.5f));
    }
}
