using System;
using System.Collections.Generic;
using UnityEngine;

/**
 * Represents a Unity Component (such as Network) that contains several Holders (such as RoadHolder).
 * 
 * CONTRACT: The sequence of holders stored by the group will always be the maximal (modulo order)
 * one to which THolder-typed elements (obtained from THolder).Element (e.g., RoadHolder.Element in unity terms,
 * or Road in conceptual) will be applied in order for the network to be consistent.
 */
public abstract class GroupOfHolders<THolder> : MonoBehaviour,
        IGroupOfHolders<THolder> {
    /**
     * VERY IMPORTANT: This list is NOT serialized by unity even though Network is a MonoBehavior
     * because it's by design never modified outside of play mode.
     * Therefore, when the scene is loaded, it's always null, and needs to be initialized explicitly.
     */
    [NonSerialized]
    protected List<THolder> members;

    public IReadOnlyList<THolder> Members => members;

    private bool Initialized => members != null;

    /**
     * If this function is not called, under unlucky circumstances,
     * the first holder of the network can be add to the list of the NEXT holder added.
     *
     * This is because NonSerializable initializations occur AFTER the constructor is called,
     * When this function is called it is too late to separate the lists.
     */
    protected virtual void PrepareMembers() {
        if (!Initialized) {
            Initialize();
        }

        // Destroyed Unity objects compare equal to null, so holders deleted since the last call
        // are pruned before any add or remove.
        members.RemoveAll(member => member is UnityEngine.Object unityObject ? unityObject == null : member == null);
    }

    /**
     * Function called by PrepareMembers.
     */
    protected virtual void Initialize() {
        // Called lazily because the list is NonSerialized and comes back null after every scene
        // load.
        members = new List<THolder>();
    }

    public virtual bool AddMember(THolder newMember) {
        PrepareMembers();
        
        // Keeps each holder in the list at most once, so a repeated Initialize does not register
        // the same holder twice.
        if (!members.Contains(newMember)) {
            members.Add(newMember);
            return true;
        }

        // False tells the caller the holder was already a member.
        return false;
    }

    public void RemoveMember(THolder member) {
        PrepareMembers();

        members.Remove(member);
    }
}
