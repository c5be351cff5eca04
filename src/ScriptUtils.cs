/*
 * Helpers for MonoBehaviour scripts. Planning runs an action after a given number of frames using
 * a coroutine on the executor. ScriptUtils checks for components and destroys objects in a way
 * that works both in play mode and in the editor.
 */
using System.Collections;
using UnityEngine;

internal static class Planning
{
    // Executes action after given number of frames (0 -> the current frame, 1 -> the next frame, ...)
    public static void ExecuteAfterFrames(MonoBehaviour executor, int frames, System.Action action)
    {
        // Each yield return null waits one frame. With frames at 0 the loop is skipped, and the
        // action runs at once inside StartCoroutine.
        IEnumerator ExecuteRoutine()
        {
            for (var i = 0; i < frames; i++)
            {
                yield return null;
            }
            action();
        }

        // The coroutine belongs to executor. If that object is destroyed or deactivated before the
        // frames pass, the action does not run.
        executor.StartCoroutine(ExecuteRoutine());
    }

    // Executes action after current frame has finished
    public static void ExecuteNextFrame(MonoBehaviour executor, System.Action action) =>
        ExecuteAfterFrames(executor, 1, action);
}

public static class ScriptUtils
{
    public static bool HasComponent<T>(this MonoBehaviour o)
    {
        return o.TryGetComponent(out T _);
    }
    
    public static void SmartDestroy(GameObject gameObject)
    {
        // Destroy is deferred and meant for play mode. Outside play mode, DestroyImmediate removes
        // the object at once.
        if (Application.isPlaying)
        {
            Object.Destroy(gameObject);
        }
        else
        {
            Object.DestroyImmediate(gameObject);
        }
    }
}
