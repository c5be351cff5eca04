using System;
using UnityEngine;


/**
 * Represents a Unity Component (or Element in our object model) that "holds" an Element.
 * 
 * CONTRACT: There is a 1-to-1 correspondance between the HolderElements and the Components; in particular,
 * one HolderElement can be "owned" by precisely one Component. If one destroyes a Component (user deleted?),
 * (or creates a new component?), Then the element is destroyed (or the component recreated if needed / the ElementHolder Element renewed).
 */
public abstract class Holder<T> : MonoBehaviour, IHolder {
    [field: SerializeField]
    public T Element { get; protected set; }

    public object ElementObject => Element;

    // The following fields should only be used in the initialization and should not be considered state 
    [field: NonSerialized]
    public bool Initialized { get; protected set; }

    public void OnEnable() {
        if (Element is IHolderObserver observer) {
            // Gives the element a link back to this component; OnDisable clears it again.
            observer.Holder = this;
        }
        Initialize();
    }

    /**
     * This function is called when a PathHolder is moved, or duplicated.
     */
    public void Reset() {
        // Starts true and is serialized, so the Reset Unity sends when the component is first
        // added is skipped and only later resets rebuild the element.
        if (ignoreNextReset) {
            ignoreNextReset = false;
            return;
        }

        // Drops the old element before Initialize runs again, so a moved or duplicated holder does
        // not share its element with the source.
        DestroyElement();
        Initialized = false;
        Initialize();
    }

    protected virtual void OnDisable() {
        if (Element is IHolderObserver observer) {
            observer.Holder = null;
        }

        // Lets the next OnEnable run the whole initialization again.
        Initialized = false;
    }

    /**
     * Why do we have both an Awake function and an Initialize function?
     *
     * Since they could be triggered concurrently, calls to Element must be separated --- I personally
     * prefer to have it in an explicit Initialize function.
     *
     * Furthermore, Awake is only triggered when the component is "active", which is not always wanted, since we might
     * want to e.g. "hide" a fork temporarily without modifying the Network.
     *
     * Beware: Initialize should be called at the BEGINNING of the invocations of any subclasses.
     */
    public virtual void Initialize() {
        // Subclasses check this flag first and call the base last, so their setup runs once per
        // enable.
        Initialized = true;
    }

    [SerializeField, HideInInspector] private bool ignoreNextReset = true;
    protected abstract void DestroyElement();
}
