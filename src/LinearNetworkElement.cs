using System;
using System.Linq;
using UnityEngine;

/// <summary>
/// A network element whose structure is based on a <see cref="BezierSpline"/>.
/// Each point on the spline has an anchor; these anchors can be used to attach other <see cref="NetworkElement"/>.
/// </summary>
public abstract class LinearNetworkElement : NetworkElement
{
	public abstract BezierSpline Spline { get; protected set; }

	protected LinearNetworkElement(bool unusedFlag) : base(unusedFlag)
	{ }

	/// <summary>
	/// Direction along this element.
	/// </summary>
	public enum LinearDirection
	{
		/// <summary>
		/// From head to tail.
		/// </summary>
		Forward,
		/// <summary>
		/// From tail to head.
		/// </summary>
		Backward,
	}

	/// <summary>
	/// End “type” of an anchor. That is, whether it is at the head or at the tail of a path.
	/// </summary>
	public enum LinearEnd
	{
		/// <summary>
		/// The end anchor is at the head, i.e. at the start.
		/// </summary>
		Head,
		/// <summary>
		/// The end anchor is at the tail, i.e. at the end.
		/// </summary>
		Tail,
	}

	/// <summary>
	/// Associates data of some type with both ends of a path.
	/// </summary>
	/// <typeparam name="T">type of the data to store</typeparam>
	public class LinearEndData<T>
	{
		private readonly T HeadData;
		private readonly T TailData;

		public LinearEndData(T headData, T tailData)
		{
			this.HeadData = headData;
			this.TailData = tailData;
		}

		public T Get(LinearEnd roadEnd)
		{
			switch (roadEnd)
			{
				case LinearEnd.Head:
					return HeadData;
				case LinearEnd.Tail:
					return TailData;
				default:
					// Reached only by an enum value outside Head and Tail, such as one produced by
					// a cast.
					throw new ArgumentException("Impossible exception");
			}
		}

		public override string ToString()
		{
			return $"[head: {HeadData}; tail: {TailData}]";
		}
	}

	/// <returns>
	/// The anchor toward the spline end in the given direction.
	/// </returns>
	public static BezierSpline.AnchorNumber ShiftAnchorNumber(BezierSpline.AnchorNumber anchorNum, LinearDirection direction)
	{
		switch (direction)
		{
			case LinearDirection.Forward:
				// Produces a number one past the last anchor when applied to the tail, and one
				// before the first when applied to the head backward; callers must check the
				// result.
				return anchorNum + 1;
			case LinearDirection.Backward:
				return anchorNum - 1;
			default:
				throw new ArgumentException("Impossible exception");
		}
	}

	/// <returns>
	/// The direction along the spline 
	/// from <paramref name="from"/> to <paramref name="to"/>, 
	/// where <paramref name="from"/> and <paramref name="to"/> are neighboring anchors.
	/// </returns>
	/// <exception cref="ArgumentException">
	/// Thrown when the given numbers are not neighboring.
	/// </exception>
	public static LinearDirection GetDirection(BezierSpline.AnchorNumber from, BezierSpline.AnchorNumber to)
	{
		// For example from 3 to 4 gives Forward, from 4 to 3 gives Backward, and from 3 to 5 or 3
		// to 3 throws.
		if (from == to - 1)
		{
			return LinearDirection.Forward;
		}
		if (from == to + 1)
		{
			return LinearDirection.Backward;
		}
		throw new ArgumentException("Anchors are not neighboring.");
	}

	public abstract BezierSpline.AnchorNumber GetAnchorNumber(AnchorID anchorUid);

	public abstract Vector3 GetAnchor(BezierSpline.AnchorNumber anchorNumber);

	public abstract Vector3 Interpolate(LinearEnd from, float t);

	/// <param name="from">
	/// Which end of this road is the start.
	/// </param>
	public virtual Vector3 Tangent(LinearEnd from, float t)
	{
		// Backward tangents point from tail toward head, so callers traversing from the tail get
		// directions along their travel.
		if (from == LinearEnd.Head)
		{
			return Spline.Tangent(t);
		}
		else
		{
			return Spline.TangentBackwards(t);
		}
	}

	public Junction GetJunction(BezierSpline.AnchorNumber anchorNumber)
	{
		return base.GetJunction(GetAnchorUid(anchorNumber));
	}

	public SplineSegmentView GetSegmentBetween(AnchorID anchorA, AnchorID anchorB)
	{
		return Spline.GetSegmentBetween(GetAnchorNumber(anchorA), GetAnchorNumber(anchorB));
	}

	/// <param name="endAnchorUid">
	/// anchor at an end of the path
	/// </param>
	/// <exception cref="ArgumentException">
	/// if the path anchor is not at the end of the spline
	/// </exception>
	public LinearEnd GetEndType(AnchorID endAnchorUid)
	{
		BezierSpline.AnchorNumber anchorNumber = GetAnchorNumber(endAnchorUid);
		// Head is tested first, so on a spline whose single anchor is both head and tail the
		// result is Head.
		if (anchorNumber.IsHead(Spline))
		{
			return LinearEnd.Head;
		}
		else if (anchorNumber.IsTail(Spline))
		{
			return LinearEnd.Tail;
		}
		throw new ArgumentException("Anchor was not at an end of the path.");
	}

	public abstract AnchorID GetAnchorUid(BezierSpline.PointIdx anchorIdx);

	public abstract AnchorID GetAnchorUid(BezierSpline.AnchorNumber anchorNumber);

	public abstract bool GetImmediateNeighbor(AnchorID anchorUid, LinearDirection direction, out AnchorNeighbor neighbor);
}
