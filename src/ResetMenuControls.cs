/*
 * Deletes all saved files and shows an empty score on the scene's Score.
 */
using UnityEngine;

public class ResetMenuControls : MonoBehaviour
{
    public void HandleResetScore()
    {
        PersistentStorage.DeleteAllData();
        Object.FindObjectOfType<Score>().UpdateScore(TaxiMission.MissionScore.Empty);
    }
}
