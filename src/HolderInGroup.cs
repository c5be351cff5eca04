using UnityEngine;

/**
 * Represents a Unity Component (or Element in our object model) that "holds" an Element.
 * 
 * CONTRACT: There is a 1-to-1 correspondance between the HolderElements and the Components; in particular,
 * one HolderElement can be "owned" by precisely one Component. If one destroyes a Component (user deleted?),
 * (or creates a new component?), Then the element is destroyed (or the component recreated if needed / the ElementHolder Element renewed).
 */
public abstract class HolderInGroup<THolder, TElement, TGroup> : Holder<TElement>
        where THolder : HolderInGroup<THolder, TElement, TGroup>
        // The first template parameter THolder is only redundant to avoid writing one more function...
        where TGroup : Component, IGroupOfHolders<THolder> {
    [field: SerializeField]
    public TGroup Group { get; private set; }

    public override void Initialize() {
        if (!Initialized) {
            // Find the Group
            if (Group == null) {
                // Found lazily because Group may already be serialized; a holder with no TGroup
                // parent throws on the next line.
                Group = transform.GetComponentInParent<TGroup>();
            }
            // Notify the group
            Group.AddMember((THolder) this);

            base.Initialize();
        }
    }

    protected override void DestroyElement() {
        // Leaves the element itself alone; subclasses clear Element after calling this.
        Group.RemoveMember((THolder)this);
    }

    protected override void OnDisable() {
        // Removes the holder before the flag is cleared, so a disabled holder is never left in its
        // group's members; Group is still unset when Initialize has not run.
        if (Group != null) Group.RemoveMember((THolder) this);

        base.OnDisable();
    }
}
