using UnityEngine;

/// <summary>
/// General anchors generally (pun intended) have a bunch of other objects, vehicles, ... related
/// to them since they are in modern terms 'connectors' (basically suffix and prefix tracks), not
/// the actual network elements (like tracks etc.).
/// </summary>
[ExecuteAlways]
public class GeneralAnchorHolder : Holder<GeneralAnchor>
{
    [field: SerializeField]
    public GeneralNetworkElementHolder NetworkElementHolder { get; private set; }

    public override void Initialize()
    {
        // Guard against running twice, since ExecuteAlways can trigger initialisation in both the
        // editor and play mode.
        if (Initialized) return;

        NetworkElementHolder = GetComponentInParent<GeneralNetworkElementHolder>();

        // An existing Element, for example one restored from serialisation, is kept rather than
        // replaced.
        if (Element == null)
        {
            Element = GeneralAnchor.NewInstance();
        }

        // The base call comes last, after the parent holder is found and the element exists.
        base.Initialize();
    }

    public bool IsInJunction()
    {
        return GetJunction() != null;
    }

    public Junction GetJunction()
    {
        // Needs Initialize to have set NetworkElementHolder first; otherwise this throws.
        var networkElement = NetworkElementHolder.Element;
        return networkElement.GetJunction(GetAnchorUid());
    }

    public NetworkElement.AnchorID GetAnchorUid()
    {
        var networkElement = NetworkElementHolder.Element;
        return Element.GetAnchorUid(networkElement);
    }

    protected override void DestroyElement()
    {
        Element = null;
    }

}
