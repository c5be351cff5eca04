/*
 * Groups the element anchors that meet at one point, each as an (element, anchor) attachment,
 * while every attached element maps that anchor to the same Junction in its Junctions dictionary.
 * Rebuilding from saved data starts with an empty junction that AddAttachment fills. Removal down
 * to a single attachment dissolves the junction. Merge builds a combined junction, and ReplaceBy
 * must then run on both old ones so that every element points at the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class Junction
{
	public readonly struct Attachment
	{
		public readonly NetworkElement NetworkElement;
		public readonly NetworkElement.AnchorID AnchorUid;

		public Attachment(NetworkElement networkElement, NetworkElement.AnchorID anchorUid)
		{
			NetworkElement = networkElement;
			AnchorUid = anchorUid;
		}

		public override bool Equals(object obj)
		{
			return obj is Attachment attachment && attachment == this;
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(NetworkElement, AnchorUid);
		}

		/// <summary>
		/// Elements are matched through NetworkElement.Equals, which compares ElementUid, so two
		/// element objects with the same uid count as the same attachment.
		/// </summary>
		public static bool operator ==(Attachment left, Attachment right)
		{
			return left.NetworkElement.Equals(right.NetworkElement) &&
				   left.AnchorUid == right.AnchorUid;
		}

		public static bool operator !=(Attachment left, Attachment right)
		{
			return !(left == right);
		}
	}

	public List<Attachment> Attachments { get; private set; }

	/// <summary>
	/// Destroyed is marked by nulling the list, so any later Add, Remove or Merge on this junction
	/// throws through AssertNotEmpty.
	/// </summary>
	public bool Destroyed => Attachments == null;

	public Junction(List<Attachment> attachments)
	{
		if (attachments.Count < 2)
		{
			throw new ArgumentException("At least 2 attachments needed for a junction.");
		}
		Attachments = attachments;
	}

	/// <summary>
	/// Skips the two-attachment check because DeserializeAttachment adds both attachments right
	/// after creating it.
	/// </summary>
	internal Junction()
	{
		Attachments = new List<Attachment>();
	}

	internal void AddAttachment(Attachment attachment)
	{
		AssertNotEmpty();
		Attachments.Add(attachment);
	}

	/// <summary>
	/// Removing one of three attachments keeps the junction. If only one remains, its element's
	/// dictionary entry is removed and the junction is marked destroyed.
	/// </summary>
	internal void RemoveAttachment(NetworkElement networkElement, NetworkElement.AnchorID anchorUid)
	{
		AssertNotEmpty();
		Attachments.RemoveAll(at => at.NetworkElement == networkElement && at.AnchorUid == anchorUid);
		if (Attachments.Count == 1)
		{
			var lastAttachment = Attachments[0];
			lastAttachment.NetworkElement.Junctions.Remove(lastAttachment.AnchorUid);
			Attachments = null;
		}
	}

	/// <summary>
	/// Only the elements' dictionary entries are rewritten. This junction's own list is left as it
	/// was.
	/// </summary>
	public void ReplaceBy(Junction junction)
	{
		foreach (Attachment attachment in Attachments)
		{
			attachment.NetworkElement.Junctions[attachment.AnchorUid] = junction;
		}
	}

	private void AssertNotEmpty()
	{
		if (Destroyed)
		{
			throw new InvalidOperationException("All roads were removed from the junction; the junction should no longer be used.");
		}
	}

	public static Junction Merge(Junction a, Junction b)
	{
		a.AssertNotEmpty();
		b.AssertNotEmpty();
		// The attachments are concatenated as they are, without removing duplicates.
		return new Junction(a.Attachments.Concat(b.Attachments).ToList());
	}
}
