using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// A straight, maximally 2-degree network element: it has one anchor at each
/// end and no sharp corners. Its geometry is a simple spline.
/// </summary>
[Serializable]
public class Path : LinearNetworkElement
{
    /// <summary>
    /// Anchor Uids in the same order as the transition anchors of the spline.
    /// </summary>
    [SerializeField]
    private List<AnchorID> anchorUids = null;

    /// <summary>
    /// Lazily initialized view of this path as an ordered list of anchors.
    /// </summary>
    private PathAnchorList anchors = null;

    /// <summary>
    /// Geometry of the element: a standard Spline.
    /// </summary>
    [field: NonSerialized]
    public override BezierSpline Spline { get; protected set; }

    /// <summary>
    /// Ordered view of all anchors of the element.
    /// </summary>
    public override IReadOnlyList<Anchor> Anchors =>
            this.anchors ?? (this.anchors = new PathAnchorList(this));

    /// <summary>
    /// <para>
    /// Protected constructor. It is expected that the Spline is empty, with
    /// no points in it. The points should be supplied later using a
    /// GestureDesigner (see NewPath factory method).
    /// </para>
    /// <para>
    /// False is simply passed to the base constructor to make the overloads
    /// of the constructor of the same signature.
    /// </para>
    /// </summary>
    /// <param name="spline">The geometry of the Path.</param>
    /// <param name="unusedFlag">An unused flag to disambiguate this
    /// constructor from another.</param>
    /// <exception cref="ArgumentException">Thrown if the spline is non-empty.
    /// </exception>
    protected Path(BezierSpline spline, bool unusedFlag) : base(false)
    {
        // A new Path must start on a spline with no points, so that HandleAnchorAdd can create one
        // Uid per anchor as the spline is filled in.
        if (spline.Points.Count != 0)
        {
            throw new ArgumentException("Creating Path on a nonempty " +
                    "Spline is not supported.");
        }
        this.Spline = spline;
        this.anchorUids = new List<AnchorID>();
        // The callbacks keep anchorUids parallel to the spline's anchors, so every later anchor
        // edit has to go through this spline.
        RegisterSplineCallbacks();
    }

    /// <summary>
    /// Constructs a new Path on an empty Spline. The points of the spline
    /// are to be set later through probably a GestureDesigner.
    /// </summary>
    /// <param name="spline">The empty Spline of the new Path.</param>
    /// <returns>The new instance of Path.</returns>
    public static Path NewPath(BezierSpline spline)
    {
        return new Path(spline, false);
    }

    /// <summary>
    /// <para>
    /// (Re)registers the handlers of the Spline's anchor add/remove callbacks
    /// so that this Path tracks anchors of the Spline. For every added anchor
    /// a new AnchorID is generated and for every removed anchor its AnchorID
    /// is dropped.
    /// </para>
    /// <para>
    /// All previously registered callbacks are cancelled. This is important
    /// when the Spline of this Path is replaced.
    /// </para>
    /// </summary>
    private void RegisterSplineCallbacks()
    {
        // Earlier handlers are cleared before adding new ones; otherwise a spline that is
        // registered twice would insert two Uids per anchor.
        this.Spline.CancelAnchorCallbacks();
        this.Spline.OnAnchorAdd += HandleAnchorAdd;
        this.Spline.OnAnchorRemove += HandleAnchorRemove;
    }

    /// <summary>
    /// Updates the geometry of this Path to a supplied Spline. This method is
    /// only used for optimalizations in road editor mode and it is known that
    /// if a Path should have its Spline replaced, it will be done in this
    /// manner.
    /// </summary>
    /// <param name="spline">The new geometry of this Path.</param>
    public void SetSpline(BezierSpline spline)
    {
        // The new spline has to have the same number of anchors, since the existing Uids are
        // mapped to it by position and nothing else.
        if (this.anchorUids.Count != spline.NumberOfAnchors)
        {
            throw new ArgumentException($"The Spline has {spline.NumberOfAnchors} anchors but we know about " +
                    $"{this.anchorUids.Count} of them. The spline was probably updated while not connected with " +
                    $"this Path.");
        }

        // The old spline's handlers go, so its later edits no longer change this Path's Uids; a
        // loaded Path has no spline yet.
        this.Spline?.CancelAnchorCallbacks();
        Spline = spline;
        RegisterSplineCallbacks();
    }

    protected override void RegenerateAnchorUids()
    {
        // Every anchor gets a fresh Uid while the count and order stay the same, which breaks any
        // stored reference to the old Uids.
        this.anchorUids = this.anchorUids
                .Select((_) => AnchorID.CreateRandom())
                .ToList();
    }

    public override AnchorID GetAnchorUid(BezierSpline.PointIdx anchorIdx)
    {
        return GetAnchorUid(Spline.GetAnchorNumber(anchorIdx));
    }

    public override AnchorID GetAnchorUid(BezierSpline.AnchorNumber anchorNumber)
    {
        return this.anchorUids[(int) anchorNumber];
    }

    public override BezierSpline.AnchorNumber GetAnchorNumber(AnchorID anchorUid)
    {
        int anchorNumber = this.anchorUids.IndexOf(anchorUid);
        if (anchorNumber == -1)
        {
            throw new ArgumentException(
                    $"Nonexistent anchorUid {anchorUid} on path {this.ElementUid}");
        }
        return (BezierSpline.AnchorNumber) anchorNumber;
    }

    /// <summary>
    /// Returns the index of the anchor with a given Uid. This can be useful
    /// in cases when one needs to interface with the underlying Spline and
    /// get arrays of positions for it. For example for conversion of splines
    /// to other coordinate systems.
    /// </summary>
    /// <param name="anchorUid">The Uid of the anchor.</param>
    /// <returns>The index of the anchor.</returns>
    public BezierSpline.PointIdx GetAnchorIdx(AnchorID anchorUid)
    {
        return Spline.GetAnchorIdx(GetAnchorNumber(anchorUid));
    }

    public Junction GetJunction(BezierSpline.PointIdx anchorIdx)
    {
        return GetJunction(this.GetAnchorUid(anchorIdx));
    }

    private void TryRemoveFromJunction(BezierSpline.PointIdx thisAnchorIdx)
    {
        AnchorID anchorUid = GetAnchorUid(thisAnchorIdx);
        this.TryRemoveFromJunction(anchorUid);
    }

    public override Vector3 GetAnchor(BezierSpline.AnchorNumber anchorNumber)
    {
        return Anchors[(int) anchorNumber].Position;
    }

    public override bool HasAnchor(AnchorID anchorUid)
    {
        return this.anchorUids.Contains(anchorUid);
    }

    /// <summary>
    /// Checks if an anchor with a supplied number is attached to another
    /// element.
    /// </summary>
    /// <param name="anchorNum">The number of the anchor.</param>
    /// <returns>True if the anchor is attached, false otherwise.</returns>
    public bool IsAttached(BezierSpline.AnchorNumber anchorNum)
    {
        return IsAttached(this.GetAnchorUid(anchorNum));
    }

    /// <summary>
    /// Creates a new random Uid for an added anchor in the Spline.
    /// </summary>
    /// <param name="anchorNumber">The new number of the added anchor.</param>
    private void HandleAnchorAdd(BezierSpline.AnchorNumber anchorNumber)
    {
        // The Uid is inserted at the anchor's new number, so later Uids move up by one and stay
        // lined up with the spline.
        this.anchorUids.Insert((int) anchorNumber, AnchorID.CreateRandom());
    }

    /// <summary>
    /// Removes the Uid of a removed anchor in the Spline.
    /// </summary>
    /// <param name="anchorNumber">The number of the removed anchor.</param>
    /// <exception cref="InvalidOperationException">Thrown if the anchor cannot
    /// be removed because it is attached.</exception>
    private void HandleAnchorRemove(BezierSpline.AnchorNumber anchorNumber)
    {
        // Attached anchors cannot be removed; the exception comes out of the spline's remove
        // callback before the Uid list is changed.
        if (IsAttached(anchorNumber))
        {
            throw new InvalidOperationException("Cannot remove an anchor if it's attached.");
        }

        this.anchorUids.RemoveAt((int) anchorNumber);
    }
    
    public override Vector3 GetAnchor(NetworkElement.AnchorID anchorUid) {
        return this.Spline.Points[(int) this.GetAnchorIdx(anchorUid)];
    }

    public override Vector3 Interpolate(LinearNetworkElement.LinearEnd from, float t) {
        return from == LinearNetworkElement.LinearEnd.Head ?
            this.Spline.Interpolate(t) : this.Spline.InterpolateBackwards(t);
    }

    public override bool CanSnapToPosition(AnchorID anchorUid) {
        return true;
    }

    public override void SnapToPosition(AnchorID anchorUid, Vector3 position) {
        this.Spline.Points[(int) this.GetAnchorIdx(anchorUid)] = position;
    }

    public override IEnumerable<AnchorNeighbor> GetImmediateNeighbors(AnchorID anchorUid)
    {
        var neighbors = new List<AnchorNeighbor>();
        if (GetImmediateNeighbor(anchorUid, LinearDirection.Forward, out AnchorNeighbor forwardNeighbor)) {
            neighbors.Add(forwardNeighbor);
        }
        if (GetImmediateNeighbor(anchorUid, LinearDirection.Backward, out AnchorNeighbor backwardNeighbor)) {
            neighbors.Add(backwardNeighbor);
        }
        return neighbors;
    }

    public override bool GetImmediateNeighbor(
            AnchorID anchorUid, LinearDirection direction, out AnchorNeighbor neighbor)
    {
        BezierSpline.AnchorNumber anchorNumber = GetAnchorNumber(anchorUid);
        BezierSpline.AnchorNumber neighborNumber = ShiftAnchorNumber(anchorNumber, direction);
        // An anchor at either end of the path has no neighbour beyond that end, so the method
        // returns false with a default neighbour.
        if (neighborNumber.Value < 0 || neighborNumber.Value >= this.Spline.NumberOfAnchors)
        {
            neighbor = default;
            return false;
        }

        // The distance is the approximate arc length of the spline segment between the two
        // neighbouring anchors, not the straight-line gap.
        float distance = this.Spline.GetSegmentBetween(anchorNumber, neighborNumber).ApproxLength();
        neighbor = new (GetAnchorUid(neighborNumber), distance);

        return true;
    }
    
    /// <summary>
    /// A simple wrapper around anchors of a Path as an ordered list. The order
    /// is such that the first anchor is a start anchor and the last one is an
    /// end anchor of the Spline. The wrapper provides O(1) random access to the
    /// elements. It uses a lazy generator for the elements.
    /// </summary>
    public class PathAnchorList : IReadOnlyList<Anchor>
    {
        private readonly Path path;

        internal PathAnchorList(Path path)
        {
            this.path = path;
        }

        /// <summary>
        /// Each access builds a new Anchor value, so changes made to the returned item never reach
        /// the path.
        /// </summary>
        public Anchor this[int index] => new Anchor(
                this.path.GetAnchorUid((BezierSpline.AnchorNumber) index),
                this.path.Spline.Anchors[index]);

        public int Count => this.path.Spline.Anchors.Count;

        public IEnumerator<Anchor> GetEnumerator()
        {
            return new PathAnchorEnumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    // An enumerator for the anchors of a Path.
    private class PathAnchorEnumerator : IEnumerator<Anchor>
    {
        private readonly PathAnchorList list;
        private int idx;

        internal PathAnchorEnumerator(PathAnchorList list)
        {
            this.list = list;
            this.idx = -1;
        }

        public Anchor Current => this.list[this.idx];
        object IEnumerator.Current => Current;

        public bool MoveNext()
        {
            return ++this.idx < this.list.Count;
        }

        public void Reset()
        {
            this.idx = -1;
        }

        public void Dispose() { /* nop */ }
    }
}
