using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An anchor without a global identifier.
/// <br/>
/// An absolute anchor identifier is defined as the XOR of the local identifier and the containing
/// element's identifier. That is, the same location on different elements must have different local identifiers.
/// </summary>
[Serializable]
public class GeneralAnchor
{
	/// <summary>
	/// Stored per anchor rather than as a global ID, so the same anchor list can sit on several
	/// elements and still give each a distinct absolute ID.
	/// </summary>
	[field: SerializeField]
	public NetworkElement.AnchorID LocalAnchorID { get; private set; }

	private GeneralAnchor(bool unusedFlag)
	{
		LocalAnchorID = NetworkElement.AnchorID.CreateRandom();
	}

	public static GeneralAnchor NewInstance()
	{
		return new GeneralAnchor(false);
	}

	public NetworkElement.AnchorID GetAnchorUid(GeneralNetworkElement containingElement)
	{
		// XOR of the two GUID values; changing the element's ID therefore changes every absolute
		// anchor ID of that element without touching the anchor list.
		return new NetworkElement.AnchorID(LocalAnchorID.Value ^ containingElement.ElementUid.Value);
	}
}

/// <summary>
/// A <see cref="NetworkElement"/> with multiple anchors, each of which is identified by a local identifier.
/// <br/>
/// The absolute identifier of an anchor is computed by combining the element's identifier
/// with the anchor's identifier (see <see cref="GeneralAnchor.GetAnchorUid"/>).
/// </summary>
[Serializable]
public class GeneralNetworkElement : NetworkElement
{
	[field: SerializeField]
	private List<Anchor> anchors { get; set; }

	protected GeneralNetworkElement(bool unusedFlag) : base(unusedFlag)
	{
	}

	public static GeneralNetworkElement NewInstance()
	{
		return new GeneralNetworkElement(false);
	}

	public override IReadOnlyList<Anchor> Anchors => anchors;

	internal void SetAnchors(List<Anchor> anchors)
	{
		this.anchors = anchors;
	}

	public override Vector3 GetAnchor(AnchorID anchorUid)
	{
		// Casting to nullable makes FirstOrDefault yield null for a missing ID, so reading .Value
		// then throws InvalidOperationException instead of returning a zero-position default
		// anchor.
		return Anchors.Cast<Anchor?>().FirstOrDefault(anchor => anchor.Value.Uid == anchorUid)!.Value.Position;
	}

	public override bool HasAnchor(AnchorID anchorUid)
	{
		return Anchors.Any(anchor => anchor.Uid == anchorUid);
	}

	public override bool CanSnapToPosition(AnchorID anchorUid)
	{
		// Anchors of this element have fixed positions, so snapping is never offered; callers must
		// check this before calling SnapToPosition.
		return false;
	}

	public override void SnapToPosition(AnchorID anchorUid, Vector3 position)
	{
		throw new NotImplementedException();
	}

	/// <summary>
	/// Absolute anchor IDs are derived from ElementUid, so regenerating the element ID alone
	/// already yields new anchor IDs.
	/// </summary>
	protected override void RegenerateAnchorUids()
	{
	}

	public override IEnumerable<AnchorNeighbor> GetImmediateNeighbors(AnchorID anchor)
	{
		// No neighbor relation is defined between anchors of this element, so path searches never
		// move across it internally.
		return Enumerable.Empty<AnchorNeighbor>();
	}
}
