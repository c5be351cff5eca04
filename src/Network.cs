/*
 * Keeps every element holder of the scene and rebuilds junctions from each element's saved
 * attachments. Adding a holder links it with every member in both directions.
 * ReinitializeAllJunctions clears all junctions and relinks every ordered pair of members. Lookups
 * by uid or element scan the members and throw if nothing matches.
 */
using System;
using UnityEngine;

/// <summary>
/// A network of <see cref="INetworkElementHolder"/>s.
/// </summary>
[ExecuteAlways]
public class Network : GroupOfHolders<INetworkElementHolder>
{
	/// <summary>
	/// A saved link is stored on only one of its two elements, so both directions are deserialized
	/// for each pair. The pair of the new holder with itself is handled once, so its self-links are
	/// not added twice. Nothing is rebuilt if base.AddMember returns false.
	/// </summary>
	public override bool AddMember(INetworkElementHolder newHolder)
	{
		if (base.AddMember(newHolder))
		{
			foreach (INetworkElementHolder potentialNeighbor in members)
			{
				// A member with an empty ID cannot be matched against saved attachments, so only that
				// pair is skipped and links to the later members are still rebuilt.
				if (potentialNeighbor.NetworkElement.ElementUid.Value == Guid.Empty ||
					newHolder.NetworkElement.ElementUid.Value == Guid.Empty)
				{
					Debug.LogWarning("Element was deserialized with empty Guid. Not deserializing its connections.");
					continue;
				}
				newHolder.NetworkElement.DeserializeAttachmentsTo(potentialNeighbor.NetworkElement);
				if (potentialNeighbor != newHolder)
				{
					potentialNeighbor.NetworkElement.DeserializeAttachmentsTo(newHolder.NetworkElement);
				}
			}

			return true;
		}
		else
		{
			return false;
		}
	}

	public INetworkElementHolder GetElementHolder(NetworkElement.ElementID elementUid)
	{
		foreach (INetworkElementHolder holder in members)
		{
			if (holder.NetworkElement.ElementUid == elementUid)
			{
				return holder;
			}
		}
		throw new ArgumentException("No holder is registered for this network element.");
	}

	public NetworkElement GetElement(NetworkElement.ElementID elementUid)
	{
		return GetElementHolder(elementUid).NetworkElement;
	}

	/// <summary>
	/// The == operator on NetworkElement compares ElementUid, so this finds the same holder as the
	/// uid overload.
	/// </summary>
	public INetworkElementHolder GetElementHolder(NetworkElement element)
	{
		foreach (INetworkElementHolder holder in members)
		{
			if (holder.NetworkElement == element)
			{
				return holder;
			}
		}
		throw new ArgumentException("No holder is registered for this network element.");
	}

	/// <summary>
	/// With ExecuteAlways, pressing D prints the debug info in the editor as well as in play mode.
	/// </summary>
	private void Update()
	{
		if (Input.GetKeyDown(KeyCode.D))
		{
			PrintDebugInfo();
		}
	}

	public void PrintDebugInfo()
	{
		PrepareMembers();
		Debug.Log($"!! elements in network ({members.Count}):");
		foreach (INetworkElementHolder elementHolder in members)
		{
			// Only path holders are listed in detail. Other members count only toward the total in
			// the header.
			if (elementHolder is PathHolder pathHolder)
			{
				Path path = pathHolder.Element;
				if (path == null)
				{
					Debug.Log($"!null");
				}
				else
				{
					Debug.Log($"!path{path} (no. junctions: {path.Junctions.Count})");
					PrintPathDebugInfo(path);
				}
			}
		}
	}

	private void PrintPathDebugInfo(Path p)
	{
		foreach ((NetworkElement.AnchorID k, Junction v) in p.Junctions)
		{
			string toLog = $"{k}: ";
			foreach (Junction.Attachment attachment in v.Attachments)
			{
				toLog += $"({attachment.NetworkElement}, {attachment.AnchorUid}), ";
			}
			Debug.Log(toLog);
		}
	}

	public void ReinitializeAllJunctions()
	{
		PrepareMembers();
		foreach (INetworkElementHolder networkElementHolder in members)
		{
			// All junctions are cleared first, otherwise linking pairs that are already joined
			// would merge their junctions and duplicate attachments.
			networkElementHolder.NetworkElement.Junctions.Clear();
		}
		foreach (INetworkElementHolder networkElementHolder in members)
		{
			// Every ordered pair is visited, and DeserializeAttachmentsTo acts only on saved
			// entries that name the target, so each saved link is applied once.
			foreach (INetworkElementHolder networkElementHolder2 in members)
			{
				networkElementHolder.NetworkElement.DeserializeAttachmentsTo(networkElementHolder2.NetworkElement);
			}
		}
	}
}
