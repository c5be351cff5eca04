/*
 * Presents a lane-like copy of an underlying Path, shifted sideways by Offset, as a
 * LinearNetworkElement of its own. Positions are computed on demand from the base path's anchors
 * and tangents. Anchor ids are the base ids XORed with this element's ElementUid, so applying the
 * same mapping twice gives the base id back. Neighbour and anchor-list queries translate ids into
 * the base path's terms and back. Editing is not supported: its spline belongs to the base path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = System.Object;

/// <summary>
/// Offset paths are virtual <see cref="Path"/>s on top of other paths that are offset in
/// their orthogonal vector. This is currently used for lane segments that are shifted from their Path.
/// See <see cref="LaneSegment"/>.
/// </summary>
[System.Serializable]
public class OffsetPath : LinearNetworkElement
{
    /// <summary>
    /// Not serialized, so it must be set again through the internal setter after deserialization
    /// before any other member is used.
    /// </summary>
    [field: NonSerialized] public Path Path { get; internal set; }
    [field: SerializeField] public float Offset { get; set; }

    /// <summary>Construct a new offset path. Only intended for serialization.</summary>
    public OffsetPath(Path underlyingPath, bool unusedFlag) : base(unusedFlag)
    {
        Path = underlyingPath;
    }

    public static OffsetPath NewOffsetPath(Path underlyingPath)
    {
        return new OffsetPath(underlyingPath, false);
    }

    public override BezierSpline Spline
    {
        // The base path's spline is shared, so anchor numbers and tangents line up with the base
        // path's.
        get => Path?.Spline;
        protected set => throw new NotSupportedException();
    }

    public override AnchorID GetAnchorUid(BezierSpline.PointIdx anchorIdx)
    {
        return ComputeAnchorUid(Path.GetAnchorUid(anchorIdx));
    }

    public override AnchorID GetAnchorUid(BezierSpline.AnchorNumber anchorNumber)
    {
        return ComputeAnchorUid(Path.GetAnchorUid(anchorNumber));
    }

    public override Vector3 GetAnchor(AnchorID anchorUid)
    {
        return GetAnchor(GetAnchorNumber(anchorUid));
    }

    public override Vector3 GetAnchor(BezierSpline.AnchorNumber anchorNumber)
    {
        var orthogonalVector = VectorUtils.RotateRight2D(Path.Spline.GetTangentAt(anchorNumber).normalized);
        // The base anchor is moved by Offset along the unit tangent rotated by RotateRight2D; a
        // negative Offset shifts to the other side.
        return Path.GetAnchor(anchorNumber) + orthogonalVector * Offset;
    }

    public override bool HasAnchor(AnchorID anchorUid)
    {
        return Path.HasAnchor(InverseComputeAnchorUid(anchorUid));
    }

    private AnchorID ComputeAnchorUid(AnchorID underlyingAnchorUid)
    {
        // XOR with the element uid gives ids distinct from the base path's as long as ElementUid
        // is non-zero. Example: base 10 with element uid 6 gives 12, and 12 XOR 6 gives 10 again.
        return new AnchorID(underlyingAnchorUid.Value ^ ElementUid.Value);
    }

    private AnchorID InverseComputeAnchorUid(AnchorID ourAnchorUid)
    {
        // XOR is its own inverse, so the forward mapping also inverts it.
        return ComputeAnchorUid(ourAnchorUid);
    }

    public override BezierSpline.AnchorNumber GetAnchorNumber(AnchorID anchorUid)
    {
        return Path.GetAnchorNumber(InverseComputeAnchorUid(anchorUid));
    }

    public AnchorID CorrespondingBaseAnchor(AnchorID ourAnchorUid)
    {
        return InverseComputeAnchorUid(ourAnchorUid);
    }

    public override bool CanSnapToPosition(AnchorID anchorUid)
    {
        return false;
    }

    public override void SnapToPosition(AnchorID anchorUid, Vector3 position)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Nothing to regenerate: the ids are derived from the base path each time they are requested.
    /// </summary>
    protected override void RegenerateAnchorUids() { }

    public override Vector3 Interpolate(LinearEnd from, float t)
    {
        var orthogonalVector = VectorUtils.RotateRight2D(Tangent(from, t).normalized);
        return Path.Interpolate(from, t) + orthogonalVector * Offset;
    }

    /// <summary>
    /// Ids are mapped to the base path and back again. Distances are the base path's
    /// ApproxDistance, unchanged by the offset.
    /// </summary>
    public override IEnumerable<AnchorNeighbor> GetImmediateNeighbors(AnchorID anchor)
        => Path.GetImmediateNeighbors(InverseComputeAnchorUid(anchor))
                    .Select(neighbor => new AnchorNeighbor(ComputeAnchorUid(neighbor.Uid), neighbor.ApproxDistance));

    public override bool GetImmediateNeighbor(AnchorID anchor, LinearDirection direction, out AnchorNeighbor neighbor)
    {
        if (Path.GetImmediateNeighbor(InverseComputeAnchorUid(anchor), direction, out var n))
        {
            neighbor = new AnchorNeighbor(ComputeAnchorUid(n.Uid), n.ApproxDistance);
            return true;
        }
        else
        {
            neighbor = default;
            return false;
        }
    }

    private OffsetPathAnchorList anchors;
    /// <summary>
    /// Created on first use and then reused; the list holds no data of its own and reads the base
    /// path on every access.
    /// </summary>
    public override IReadOnlyList<Anchor> Anchors => anchors ??= new OffsetPathAnchorList(this);

    ///! This only supports a very limited set of operations.
    public class OffsetPathAnchorList : IReadOnlyList<Anchor>
    {
        private readonly OffsetPath path;

        internal OffsetPathAnchorList(OffsetPath path)
        {
            this.path = path;
        }

        public Anchor this[int index]
        {
            get
            {
                var baseAnchor = path.Path.Anchors[index];
                // The index serves both as a list position and as an anchor number, so the base
                // path's Anchors order must follow its anchor numbers.
                var orthogonalVector = VectorUtils.RotateRight2D(path.Spline.GetTangentAt((BezierSpline.AnchorNumber) index).normalized);
                var anchor = baseAnchor.Position + orthogonalVector * path.Offset;
                return new Anchor(path.ComputeAnchorUid(baseAnchor.Uid), anchor);
            }
        }
        public int Count => path.Path.Anchors.Count;

        public IEnumerator<Anchor> GetEnumerator() => new OffsetPathAnchorEnumerator(this);
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    private class OffsetPathAnchorEnumerator : System.Collections.Generic.IEnumerator<Anchor>
    {
        private readonly OffsetPathAnchorList list;
        private int idx;

        internal OffsetPathAnchorEnumerator(OffsetPathAnchorList list)
        {
            this.list = list;
            // Starts before the first item, so the first MoveNext moves to index 0, as enumerators
            // require.
            idx = -1;
        }

        public Anchor Current => list[idx];
        Object System.Collections.IEnumerator.Current => Current;

        public bool MoveNext() => ++idx < list.Count;
        public void Reset() { idx = -1; }
        public void Dispose() { }
    }
}
