/*
 * Holds an offset path built on the PathHolder found on this object or an ancestor. That holder is
 * initialized first so its Path exists before a new offset path is made from it, or before a
 * deserialized offset path is pointed back at it.
 */
using UnityEngine;

public class OffsetPathHolder : NetworkElementHolder<OffsetPathHolder, OffsetPath, OffsetPathNetwork>,
        ILinearNetworkElementHolder {
    [field: SerializeField]
    public PathHolder PathHolder { get; private set; }

    LinearNetworkElement ILinearNetworkElementHolder.LinearElement => Element;

    public override void Initialize() {
        if (!Initialized) {
            if (PathHolder == null) {
                PathHolder = GetComponentInParent<PathHolder>();
            }
            
            PathHolder.Initialize();

            if (Element == null) {
                Element = OffsetPath.NewOffsetPath(PathHolder.Element);
            } else {
                Element.Path = PathHolder.Element;
            }

            base.Initialize();
        }
    }
}
