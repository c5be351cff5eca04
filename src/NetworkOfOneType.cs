/*
 * Gives one element type a typed front that forwards adding and removing holders to the Network
 * component on the same object, which it looks up on first use.
 */
using UnityEngine;

[ExecuteAlways]
[RequireComponent(typeof(Network))]
public class NetworkOfOneType<THolder, TElement, TGroup> : MonoBehaviour, IGroupOfHolders<THolder>
	where THolder : NetworkElementHolder<THolder, TElement, TGroup>
	where TElement : NetworkElement
	where TGroup : NetworkOfOneType<THolder, TElement, TGroup>
{
	public Network MasterNetwork { get; private set; }

	private void OnEnable()
	{
		Initialize();
	}

	/// <summary>
	/// Runs before each forward too, since calls may come before OnEnable has set MasterNetwork.
	/// </summary>
	protected void Initialize()
	{
		if (MasterNetwork == null)
		{
			MasterNetwork = GetComponent<Network>();
		}
	}

	public bool AddMember(THolder newMember)
	{
		Initialize();
		return MasterNetwork.AddMember(newMember);
	}

	public void RemoveMember(THolder member)
	{
		// Unity's overloaded null check is true for a destroyed component, so removal is then
		// skipped.
		if (this == null)
		{
			return;
		}
		Initialize();
		MasterNetwork.RemoveMember(member);
	}
}
