/*
 * Shows the saved taxi mission score on the entry menu, and loads the level or quits when its
 * buttons call in.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class EntryMenuControls : MonoBehaviour
{
    [SerializeField, Tooltip("Fill in name of the Unity scene containing your level.")]
    private string levelScene = "DefaultLevel";
    
    private Score Score;

    public void OnEnable()
    {
        this.Score = transform.Find("Score").GetComponent<Score>();

        // Reads the taxi_mission file; when none exists the result is null and an empty score is
        // shown.
        var savedData = PersistentStorage.LoadData<TaxiMission.TaxiMissionData>("taxi_mission");
        if (savedData != null)
        {
            this.Score.UpdateScore(savedData.Score);
        }
        else
        {
            this.Score.UpdateScore(TaxiMission.MissionScore.Empty);
        }
    }

    public void HandlePlay()
    {
        SceneManager.LoadScene(levelScene);
    }

    public void HandleQuit()
    {
        Application.Quit();
    }
}
