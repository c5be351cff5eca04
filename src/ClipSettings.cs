/*
 * Builder for optional AudioSource settings. Default() starts with nothing set, and each With call
 * stores one value and returns the same instance for chaining. ApplyTo writes only the values that
 * were set, so the source's other values stay as they are.
 */
using UnityEngine;

public class ClipSettings
{
    public bool? Loop { get; private set; } = null;
    public float? Volume { get; private set; } = null;
    
    private ClipSettings()
    {
        
    }
    
    public static ClipSettings Default()
    {
        return new ClipSettings();
    }

    public ClipSettings WithLoop(bool loop)
    {
        Loop = loop;
        return this;
    }

    public ClipSettings WithVolume(float volume)
    {
        Volume = volume;
        return this;
    }
    
    public void ApplyTo(AudioSource audioSource)
    {
        if (Loop is not null)
        {
            audioSource.loop = Loop.Value;
        }
        
        if (Volume is not null)
        {
            audioSource.volume = Volume.Value;
        }
    }
}
