using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// A node in a <see cref="Network"/>. This is any kind of road. It does not know its location;
/// that is handled by a <see cref="NetworkElementHolder{THolder, TElement, TGroup}"/>.
/// Rather, it knows to which other elements it is attached and the exact “keys” to them in an accessible manner.
/// This makes it possible to merge two elements when they are detached from each other.
/// <br/>
/// Use the <see cref="Junctions"/> property to access the accessible part of the data. This structure allows a road to
/// access all properties of all roads to which it is connected.
/// </summary>
[Serializable]
public abstract class NetworkElement : IHolderObserver, ISerializationCallbackReceiver
{
	/// <summary>
	/// A saved link stored under this element's anchor; the element holding it is the serialization
	/// parent of that link.
	/// </summary>
	[Serializable]
	protected struct SerializableAttachmentInfo
	{
		[field: SerializeField]
		public ElementID OtherElementUid { get; private set; }
		[field: SerializeField]
		public AnchorID OtherAnchorUid { get; private set; }

		public SerializableAttachmentInfo(ElementID otherElementUid, AnchorID otherAnchorUid)
		{
			OtherElementUid = otherElementUid;
			OtherAnchorUid = otherAnchorUid;
		}
	}

	[field: SerializeField]
	public ElementID ElementUid { get; private set; }

	/// <summary>
	/// Every anchor of this element that is attached to some other element is associated
	/// with a <see cref="Junction"/> object.
	/// </summary>
	[field: NonSerialized]
	public Dictionary<AnchorID, Junction> Junctions { get; private set; }

	[field: SerializeField]
	protected SerializableDict<AnchorID, SerializableAttachmentInfo> SerializedAttachments { get; set; }

	[field: NonSerialized]
	public object Holder { get; set; }

	public abstract IReadOnlyList<Anchor> Anchors { get; }

	public abstract bool CanSnapToPosition(AnchorID anchorUid);

	public abstract void SnapToPosition(AnchorID anchorUid, Vector3 position);

	public abstract Vector3 GetAnchor(AnchorID anchorUid);

	public abstract bool HasAnchor(AnchorID anchorUid);

	public abstract IEnumerable<AnchorNeighbor> GetImmediateNeighbors(AnchorID anchor);

	protected NetworkElement(bool unusedFlag)
	{
		ElementUid = ElementID.CreateRandom();
		SerializedAttachments = new SerializableDict<AnchorID, SerializableAttachmentInfo>();
		InitializeUnserializedData();
	}

	public void OnBeforeSerialize()
	{
	}

	public void OnAfterDeserialize()
	{
		// Unity skips constructors on deserialization, so the dictionary must be recreated here or
		// Junctions would be null.
		InitializeUnserializedData();
	}

	private void InitializeUnserializedData()
	{
		Junctions = new Dictionary<AnchorID, Junction>();
	}

	/// <returns>
	/// the junction at the given anchor, or null if the anchor is not attached
	/// </returns>
	public Junction GetJunction(AnchorID anchorUid)
	{
		if (Junctions.TryGetValue(anchorUid, out Junction junction))
		{
			return junction;
		}
		else
		{
			return null;
		}
	}

	/// <summary>
	/// Attaches this path's <paramref name="thisAnchorUid"/> to the other path's <paramref name="targetAnchorUid"/>.
	/// The <see cref="Network"/> must be cleaned up afterwards.
	/// <br/>
	/// (Does not modify any serialized attachments.)
	/// </summary>
	private void DeserializeAttachment(AnchorID thisAnchorUid, NetworkElement targetElement, AnchorID targetAnchorUid)
	{
		bool thisAnchorIsAttached = Junctions.ContainsKey(thisAnchorUid);
		bool targetAnchorIsAttached = targetElement.Junctions.ContainsKey(targetAnchorUid);
		// Both anchors already belong to junctions: the two are merged and every attachment of
		// both is re-pointed to the merged one.
		if (thisAnchorIsAttached && targetAnchorIsAttached)
		{
			Junction thisAnchorJunction = Junctions[thisAnchorUid];
			Junction otherAnchorJunction = targetElement.Junctions[targetAnchorUid];
			Junction newJunction = Junction.Merge(thisAnchorJunction, otherAnchorJunction);
			thisAnchorJunction.ReplaceBy(newJunction);
			otherAnchorJunction.ReplaceBy(newJunction);
			return;
		}
		else // (!pathIsAttached || !targetIsAttached)
		{
			// Reuses whichever junction exists so a third element joins the existing group; a
			// fresh junction starts empty and gets both attachments below.
			Junction junction = thisAnchorIsAttached ? Junctions[thisAnchorUid] :
								targetAnchorIsAttached ? targetElement.Junctions[targetAnchorUid] :
								new Junction();
			if (!thisAnchorIsAttached)
			{
				junction.AddAttachment(new Junction.Attachment(this, thisAnchorUid));
				Junctions[thisAnchorUid] = junction;
			}
			if (!targetAnchorIsAttached)
			{
				junction.AddAttachment(new Junction.Attachment(targetElement, targetAnchorUid));
				targetElement.Junctions[targetAnchorUid] = junction;
			}
		}
	}

	public void DeserializeAttachmentsTo(NetworkElement targetElement)
	{
		foreach ((AnchorID thisAnchorUid, SerializableAttachmentInfo attachment) in SerializedAttachments.Data)
		{
			if (attachment.OtherElementUid == targetElement.ElementUid)
			{
				DeserializeAttachment(thisAnchorUid, targetElement, attachment.OtherAnchorUid);
			}
		}
	}

	/// <summary>
	/// Removes this element from all junctions it has.
	/// May result in no attachment for one or both of the elements in a <see cref="Junction"/>.
	/// <br/>
	/// Note that serialized attachments are not deleted due to <see cref="Detach(AnchorID)"/> or similar.
	/// </summary>
	public void RemoveFromAllJunctions()
	{
		// Iterates over a copy because RemoveAttachment may remove entries from this element's
		// dictionary when a junction is left with one attachment.
		foreach ((AnchorID thisAnchorUid, Junction junction) in new Dictionary<AnchorID, Junction>(Junctions))
		{
			if (!junction.Destroyed)
			{
				junction.RemoveAttachment(this, thisAnchorUid);
			}
		}

		Junctions.Clear();
	}

	/// <summary>
	/// Disconnect all junctions and erase all serialization attachments.
	/// </summary>
	public void GhostAllConnections()
	{
		Junctions.Clear();
		SerializedAttachments.Clear();
		// New IDs keep other elements' saved links from matching this element again after its
		// connections are discarded.
		RegenerateAllUids();
	}

	public void RegenerateAllUids()
	{
		ElementUid = NetworkElement.ElementID.CreateRandom();
		RegenerateAnchorUids();
	}

	protected abstract void RegenerateAnchorUids();

	protected void TryRemoveFromJunction(AnchorID thisAnchorUid)
	{
		if (Junctions.ContainsKey(thisAnchorUid))
		{
			Junction junction = Junctions[thisAnchorUid];
			// The entry is removed before RemoveAttachment so that a junction left with this one
			// anchor does not touch this dictionary again.
			Junctions.Remove(thisAnchorUid);
			junction.RemoveAttachment(this, thisAnchorUid);
		}
	}

	protected bool HasSerializedAttachment(AnchorID anchorUid)
	{
		return SerializedAttachments.ContainsKey(anchorUid);
	}

	/// <summary>
	/// Attach this anchor to the given <paramref name="targetAnchor"/>,
	/// which must belong to the <paramref name="targetElement"/>.
	/// The network attachment occurs in the same direction that the anchors were given in.
	/// <br/>
	/// <br/>
	/// NOTE: It is the responsibility of the caller
	/// to update the <see cref="Network"/> afterwards. 
	/// </summary>
	public void Attach(AnchorID thisAnchor, NetworkElement targetElement, AnchorID targetAnchor)
	{
		var attachment = new SerializableAttachmentInfo(targetElement.ElementUid, targetAnchor);
		// Overwrites any earlier saved link of this anchor; each anchor stores at most one
		// outgoing saved link.
		SerializedAttachments[thisAnchor] = attachment;
		DeserializeAttachment(thisAnchor, targetElement, targetAnchor);
	}

	/// <summary>
	/// Only works if a junction is established or this is the serialization parent.
	/// </summary>
	public void Detach(AnchorID anchorUid)
	{
		// Redirect child → anchorUid attachment, if applicable
		// to child → maybe same path, otherwise mutual removal
		if (SerializedAttachments.TryGetValue(anchorUid, out SerializableAttachmentInfo attachmentInfo))
		{
			SerializedAttachments.Remove(anchorUid);
			// Links saved by others that pointed at this anchor are moved to the target this
			// anchor pointed at, so the remaining elements stay connected after saving.
			RedirectSerializedAttachments(anchorUid, attachmentInfo);
		}
		else if (Junctions.ContainsKey(anchorUid))
		{
			// We are not serialization parent.
			(ElementID parentUid, AnchorID parentAnchorUid) = GetSomeSerializationParent(anchorUid);
			// Throws ArgumentException when no attached element holds a saved link to this anchor.
			RedirectSerializedAttachments(anchorUid, new SerializableAttachmentInfo(parentUid, parentAnchorUid));
		}

		// Must run after redirection, since the redirect reads this anchor's junction.
		TryRemoveFromJunction(anchorUid);
	}

	/// <summary>
	/// Removes all connections
	/// and ensures that all affected paths can be serialized correctly.
	/// </summary>
	public void DetachAll()
	{
		foreach (Anchor anchor in Anchors)
		{
			Detach(anchor.Uid);
		}
	}

	/// <summary>
	/// Finds any serialization parent of this element at its specified point.
	/// </summary>
	/// <exception cref="ArgumentException">
	/// Thrown if no element attached at this anchor is a serialization parent of it
	/// </exception>
	private (ElementID ParentElementUid, AnchorID ParentAnchorUid) GetSomeSerializationParent(AnchorID ourAnchor)
	{
		// Throws KeyNotFoundException when the anchor has no junction; callers check Junctions
		// first.
		foreach (Junction.Attachment attachment in Junctions[ourAnchor].Attachments)
		{
			NetworkElement otherElement = attachment.NetworkElement;
			AnchorID otherAnchorUid = attachment.AnchorUid;
			if (otherElement.SerializedAttachments.TryGetValue(otherAnchorUid, out SerializableAttachmentInfo otherAttachment) &&
				otherAttachment.OtherElementUid == ElementUid &&
				otherAttachment.OtherAnchorUid == ourAnchor)
			{
				return (otherElement.ElementUid, otherAnchorUid);
			}
		}
		throw new ArgumentException($"This anchor ({ourAnchor}) has no serialization parents or they were not yet deserialized.");
	}

	/// <summary>
	/// Finds all serialization children of this element at its specified point
	/// and changes them to serialization children of the target <paramref name="redirectTo"/>.
	/// </summary>
	private void RedirectSerializedAttachments(AnchorID ourAnchor, SerializableAttachmentInfo redirectTo)
	{
		// An anchor whose saved link was not rebuilt, its target not loaded, has no junction and so
		// no loaded element linked to it to redirect.
		if (!Junctions.TryGetValue(ourAnchor, out Junction junction))
		{
			return;
		}
		foreach (Junction.Attachment attachment in junction.Attachments)
		{
			NetworkElement otherElement = attachment.NetworkElement;
			AnchorID otherAnchorUid = attachment.AnchorUid;
			if (otherElement.SerializedAttachments.TryGetValue(otherAnchorUid, out SerializableAttachmentInfo attachmentInfo) &&
				attachmentInfo.OtherElementUid == ElementUid &&
				attachmentInfo.OtherAnchorUid == ourAnchor)
			{
				// Redirecting an element to itself would create a self-link, so that saved link is
				// dropped instead.
				if (otherElement.ElementUid == redirectTo.OtherElementUid && otherAnchorUid == redirectTo.OtherAnchorUid)
				{
					otherElement.SerializedAttachments.Remove(otherAnchorUid);
				}
				else
				{
					otherElement.SerializedAttachments[otherAnchorUid] = redirectTo;
				}
			}
		}
	}

	public bool IsAttached(AnchorID anchorUid)
	{
		// True also for a link that is saved but not yet rebuilt, for instance while its target is
		// not loaded.
		return Junctions.ContainsKey(anchorUid) || HasSerializedAttachment(anchorUid);
	}

	public override bool Equals(object obj)
	{
		return obj is NetworkElement element && this == element;
	}

	public static bool operator ==(NetworkElement lhs, NetworkElement rhs)
	{
		if (lhs is null && rhs is null)
		{
			return true;
		}
		if (lhs is null || rhs is null)
		{
			return false;
		}

		// Equality is by ElementUid only, so two objects with the same ID count as the same
		// element in junction lookups.
		return lhs.ElementUid == rhs.ElementUid;
	}

	public static bool operator !=(NetworkElement lhs, NetworkElement rhs)
	{
		return !(lhs == rhs);
	}

	public override string ToString()
	{
		return $"networkElement{ElementUid}";
	}

	public override int GetHashCode()
	{
		// Fixed offset combined with the ID hash keeps hashing consistent with equality by
		// ElementUid.
		return -855383044 + ElementUid.GetHashCode();
	}

	/// <summary>
	/// Identifies a network element.
	/// There is no guarantee that it is generated dynamically,
	/// it may also be deserialized from something we had in the inspector.
	/// </summary>
	[Serializable]
	public struct ElementID
	{
		[SerializeField]
		public SerializableGuid Value;

		public ElementID(SerializableGuid Value)
		{
			this.Value = Value;
		}

		public static ElementID CreateRandom()
		{
			return new ElementID(Guid.NewGuid());
		}

		public override bool Equals(object obj)
		{
			return obj is ElementID iD && this == iD;
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(Value.GetHashCode());
		}

		public static bool operator ==(ElementID lhs, ElementID rhs)
		{
			return lhs.Value == rhs.Value;
		}

		public static bool operator !=(ElementID lhs, ElementID rhs)
		{
			return !(lhs == rhs);
		}

		public override string ToString()
		{
			return Value.ToString();
		}
	}

	/// <summary>
	/// Identifies anchors of a specific network element.
	/// </summary>
	[Serializable]
	public struct AnchorID
	{
		[SerializeField]
		public SerializableGuid Value;

		public AnchorID(SerializableGuid Value)
		{
			this.Value = Value;
		}

		public static AnchorID CreateRandom()
		{
			return new AnchorID(Guid.NewGuid());
		}

		public override bool Equals(object obj)
		{
			return obj is AnchorID iD && this == iD;
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(Value.GetHashCode());
		}

		public static bool operator ==(AnchorID lhs, AnchorID rhs)
		{
			return lhs.Value == rhs.Value;
		}

		public static bool operator !=(AnchorID lhs, AnchorID rhs)
		{
			return !(lhs == rhs);
		}

		public override string ToString()
		{
			return Value.ToString();
		}
	}

	public readonly struct Anchor
	{
		public readonly AnchorID Uid;
		public readonly Vector3 Position;

		public Anchor(AnchorID uid, Vector3 position)
		{
			Uid = uid;
			Position = position;
		}

		public override string ToString()
		{
			return $"[Anchor {Uid} at {Position}]";
		}
	}

	public readonly struct AnchorNeighbor
	{
		public readonly AnchorID Uid;
		public readonly float ApproxDistance;

		public AnchorNeighbor(AnchorID uid, float approxDistance)
		{
			Uid = uid;
			ApproxDistance = approxDistance;
		}
	}
}
