using System.Collections.Generic;
using UnityEngine;

/**
 * A general class for Network Element holders, such as Segments or Junctions.
 */
[ExecuteAlways]
public abstract class NetworkElementHolder<THolder, TElement, TGroup> :
        HolderInGroup<THolder, TElement, TGroup>, INetworkElementHolder
        where THolder : NetworkElementHolder<THolder, TElement, TGroup>
        where TElement : NetworkElement
        where TGroup : NetworkOfOneType<THolder, TElement, TGroup> {
    /// <summary>
    /// Reached through the group, so it only works once Initialize has set Group.
    /// </summary>
    public Network Network => Group.MasterNetwork;

    public NetworkElement NetworkElement => Element;

    public List<INetworkElementHolder> SelectedHolders { get; set; }
    public Transform Transform => transform;

    public override void Initialize() {
        if (!Initialized) {
            base.Initialize();
        }
    }

    private void OnValidate() {
        var currentEvent = Event.current;
        
        // This is a bit hacky but Unity doesn't have a generic OnCopied OnPaste or similar hooks,
        // so we need to determine by ourselves when we've reached this state.
        if (currentEvent is {type: EventType.ExecuteCommand, commandName: "Duplicate" or "Paste"}) {
            HandleDuplicated();
        }
    }

    private void HandleMoved() {
        Element.DetachAll();
    }

    private void HandleDuplicated() {
        Debug.Log($"NetworkElement duplication detected (NetworkElement: {Element.ElementUid}).");
        // The copy keeps the source's connection data; ghosting them stops the duplicate from
        // taking over the original's junctions.
        Element.GhostAllConnections();
    }

    public void HandleDeleted() {
        DestroyElement();
    }

    protected override void DestroyElement() {
        Debug.Log($"NetworkElement deletion detected (NetworkElement: {Element.ElementUid}).");

        // Unlinks the element from junctions before the group forgets the holder and Element is
        // cleared.
        Element.RemoveFromAllJunctions();
        base.DestroyElement();

        Element = default;
    }

    /**
     * Assumes anchorUid is an element of all anchors.
     */
    public Vector3 GetWorldAnchorPosition(NetworkElement.AnchorID anchorUid) {
        // Adds only position; rotation and scale of the holder are ignored.
        return transform.position + Element.GetAnchor(anchorUid);
    }

    /**
     * Maps coordinates in local Path Coordinates to world coordinates.
     */
    public Vector3 PathToWorldCoordinates(Vector3 inPathCoordinates) {
        return transform.position + inPathCoordinates;
    }

    public bool HasRoad() {
        return GetRoad() != null;
    }

    public RoadHolder GetRoad() {
        return GetComponent<RoadHolder>();
    }

    public bool HasSidewalk() {
        return GetSidewalk() != null;
    }

    public SidewalkHolder GetSidewalk() {
        return GetComponent<SidewalkHolder>();
    }
}
