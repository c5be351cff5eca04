/*
 * Pressing it loads the entry menu scene and asks the scene's PersistenceManager, if one exists,
 * to save.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

public class ExitButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    public void OnPointerDown(PointerEventData eventData)
    {
        SceneManager.LoadScene("EntryMenu");
        // LoadScene finishes loading on a later frame, so the current scene's objects are still
        // found and saved here.
        FindObjectOfType<PersistenceManager>()?.SaveAllInScene();
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        
    }
}
