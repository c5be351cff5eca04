/*
 * Plays named audio clips on an AudioSource. Each clip is loaded from Resources under "Sounds/"
 * the first time it is asked for, then cached by name. The GameObject overload finds the object's
 * AudioSource and passes the call on to the AudioSource overload.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class AudioManager : MonoBehaviour
{
    /// <summary>
    /// Cache of clips loaded so far. A name is only added after Resources.Load returned a clip.
    /// </summary>
    private Dictionary<string, AudioClip> clips = new();

    public void PlaySound(string name, AudioSource source, ClipSettings settings = null)
    {
        if (!clips.ContainsKey(name))
        {
            var clip = Resources.Load<AudioClip>("Sounds/" + name);
            // A failed load is not cached, so every later call with the same name loads again and
            // throws again.
            if (clip == null)
            {
                throw new ArgumentException($"No clip found with the name \"{name}\".");
            }
            
            clips[name] = clip;
        }
        
        source.clip = clips[name];
        // Settings are applied after the clip is set and before Play. A null settings object keeps
        // the source's current loop and volume.
        settings?.ApplyTo(source);
        source.Play();
    }
    
    public void PlaySound(string name, GameObject source, ClipSettings settings = null)
    {
        var audioSource = source.GetComponent<AudioSource>();
        if (audioSource == null)
        {
            throw new ArgumentException("The given source has no AudioSource component.");
        }
        
        PlaySound(name, audioSource, settings);
    }
}
