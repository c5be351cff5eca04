/*
 * Holds a general network element whose anchors come from child GeneralAnchorHolder objects, and
 * finds the PersonHub attached at a given anchor. Initialize makes a new element when none was
 * deserialized, then sets the anchors before the base class registers the holder with its group.
 */
using System.Linq;
using UnityEngine;

public class GeneralNetworkElementHolder :
        NetworkElementHolder<GeneralNetworkElementHolder, GeneralNetworkElement, GeneralNetworkElementNetwork>,
        IPersonHubContainer {
    public override void Initialize() {
        if (!Initialized) {
            if (Element == null) {
                Element = GeneralNetworkElement.NewInstance();

            }

            UpdateAnchors();

            base.Initialize();
        }
    }

    public void UpdateAnchors() {
        var anchors = GetComponentsInChildren<GeneralAnchorHolder>()
                .Select(anchorHolder => {
                    var localPos = anchorHolder.transform.localPosition;

                    // Drops the anchor to world y 0 and expresses it in holder space: with the
                    // holder at y 4 and no rotation or scale, local (1, 2, 3) becomes (1, -4, 3).
                    var anchorLocalXZ = transform.InverseTransformPoint(VectorUtils.WithY(transform.TransformPoint(localPos), 0f));

                    return new NetworkElement.Anchor(anchorHolder.Element.GetAnchorUid(Element), anchorLocalXZ);
                }).ToList();

        Element.SetAnchors(anchors);
    }

    public PersonHub GetPersonHub(NetworkElement.AnchorID anchorUid) {
        return GetComponentsInChildren<PersonHubHolder>()
                .FirstOrDefault(holder => holder.AnchorHolder.Element.GetAnchorUid(Element) == anchorUid)
                .Element;
    }
}
