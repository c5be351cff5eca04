using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// A spline that approximates a bezier curve. Internally it's just a list of
/// control points, where each 3 nearby points defines a part of the curve.
/// 
/// This spline can be united by the end points with normal end tangents and
/// interpolated smoothly, as well. This way we can use the same smooth
/// interpolation for roads.
/// 
/// Allows for fast access to segments via custom views, as well as easy modification of
/// points and other calculations related to measuring the spline, e.g. point closest to
/// target.
/// </summary>
[System.Serializable]
public class BezierSpline : IHolderObserver
{
    [field: SerializeField] public List<Vector3> Points { get; private set; }

    /// <returns> the 3*n+1 rule satisfied number of control points.</returns>
    public int Size => Points.Count;

    /// <summary>
    /// An anchor sits every third point, so for example 7 points give 3 anchors and 2 segments; an
    /// empty list has none of either.
    /// </summary>
    public int NumberOfAnchors => Points.Count != 0 ? Points.Count / 3 + 1 : 0;
    public int NumberOfSegments => Points.Count != 0 ? Points.Count / 3 : 0;

    public float MinT => 0;
    /// <summary>
    /// Spline t runs from 0 to the number of segments, and the integer part selects the segment.
    /// </summary>
    public float MaxT => NumberOfSegments;

    SplineSegmentList segments;
    ReverseSplineSegmentList reverseSegments;
    SplineAnchorList anchors;

    /// <summary>
    /// The views are created lazily because serialization bypasses the constructors, which leaves
    /// these fields null.
    /// </summary>
    public SplineSegmentList Segments => segments ??= new SplineSegmentList(this);
    public ReverseSplineSegmentList ReverseSegments => reverseSegments ??= new ReverseSplineSegmentList(this);
    public SplineAnchorList Anchors => anchors ??= new SplineAnchorList(this);

    /// <summary>
    /// This keeps the first anchor's position so that a spline emptied by RemoveSegment can be
    /// restarted at the same place.
    /// </summary>
    [field: SerializeField, HideInInspector] public Vector3 BaseAnchor { get; private set; }

    public BezierSpline(Vector3 baseAnchor)
    {
        this.Points = new List<Vector3>();
        this.segments = new SplineSegmentList(this);
        this.BaseAnchor = baseAnchor;
    }

    /// <summary>
    /// The points list is used as given rather than copied, and it must satisfy the rule of 3n+1
    /// points.
    /// </summary>
    public BezierSpline(List<Vector3> points)
    {
        if (points.Count == 0 || points.Count % 3 != 1)
            throw new ArgumentException("Invalid number of control points");

        Points = points;
        segments = new SplineSegmentList(this);
        BaseAnchor = points[0];
    }

    #region Callbacks and Events

    /// <summary>
    /// The events are invoked without a null check, so at least one handler must be subscribed
    /// before any segment is added, prepended or inserted.
    /// </summary>
    [field: NonSerialized] public event Action<AnchorNumber> OnAnchorAdd;
    [field: NonSerialized] public event Action<AnchorNumber> OnAnchorRemove;

    public void CancelAnchorCallbacks()
    {
        OnAnchorAdd = null;
        OnAnchorRemove = null;
    }

    [field: NonSerialized] public List<Strip> AttachedStrips { get; internal set; }

    public object Holder { get; set; }

    #endregion

    #region Spline Manipulation
    /// <summary>
    /// Appends a segment to the end of the spline.
    ///
    /// If the points list is empty, then it adds BaseAnchor as the first index.
    /// This is because when we delete the last anchor, i.e. all the elements in
    /// the spline, we need to maintain the first anchor position (thus BaseAnchor),
    /// so that when we add a new anchor we don't have a random point in 3D space
    /// and place the intersection randomly, which is bad.
    /// </summary>
    /// <param name="nextAnchor">Anchor to the next segment,
    /// Tail of the current spline</param>
    public void AppendSegment(Vector3 nextAnchor, Vector3 tangentA, Vector3 tangentB)
    {
        // Handlers are notified before Points changes, so they see the old count; an empty spline
        // reports anchor 0 first and then anchor 1.
        if (Points.Count == 0)
            OnAnchorAdd.Invoke((AnchorNumber) 0);
        // On a non-empty spline this gives the index of the new tail anchor; for example 4 points
        // give anchor 2.
        OnAnchorAdd.Invoke((AnchorNumber) (Points.Count / 3 + 1));

        if (Points.Count == 0) Points.Add(BaseAnchor);
        Points.Add(tangentA);
        Points.Add(tangentB);
        Points.Add(nextAnchor);
    }

    /// <summary>
    /// Prepends a segment to the beginning of the spline.
    ///
    /// If the points list is empty, then it adds BaseAnchor as the last index.
    /// This is because when we delete the last anchor, i.e. all the elements in
    /// the spline, we need to maintain the first anchor position (thus BaseAnchor),
    /// so that when we add a new anchor we don't have a random point in 3D space
    /// and place the intersection randomly, which is bad.
    /// </summary>
    /// <param name="newFirstAnchor"></param>
    public void PrependSegment(Vector3 newFirstAnchor, Vector3 tangentA, Vector3 tangentB)
    {
        bool pointsWasEmpty = Points.Count == 0;
        // Prepending always creates a new anchor 0; on an empty spline BaseAnchor also becomes
        // anchor 1 after it.
        OnAnchorAdd.Invoke((AnchorNumber) 0);
        if (pointsWasEmpty) OnAnchorAdd.Invoke((AnchorNumber) 1);

        Points.InsertRange(0, new[] {newFirstAnchor, tangentA, tangentB});

        // BaseAnchor goes after the new points so that the list ends on an anchor and still has
        // 3n+1 points.
        if (pointsWasEmpty)
            Points.Add(BaseAnchor);
    }

    public void AddPointIfEmpty()
    {
        if (Points.Count == 0)
        {
            OnAnchorAdd.Invoke((AnchorNumber) 0);
            Points.Add(BaseAnchor);
        }
    }

    /// <summary>
    /// Allow for inserting somewhere on the spline.
    /// </summary>
    public void InsertSegment(SplineSegmentView destination,
        Vector3 leftTangent, Vector3 anchor, Vector3 rightTangent)
    {
        AddPointIfEmpty();
        // The new anchor takes the destination segment's end anchor number, and later anchors
        // shift up by one.
        OnAnchorAdd.Invoke(destination.EndAnchorNumber);
        // The three points go just after the segment's start tangent, which splits the segment
        // into two and keeps the 3n+1 rule.
        Points.InsertRange(destination.StartTangentIndex + 1, new[] {leftTangent, anchor, rightTangent});
    }

    /// <summary>
    /// Removes a segment at the specified anchor index.
    /// If attempting to remove last tail element, then it actually also removes the head as well.
    /// </summary>
    /// <param name="anchorIdx"> must be a valid anchor </param>
    public void RemoveSegment(PointIdx anchorIdx)
    {
        // Handlers are notified before removal and still see the old points.
        OnAnchorRemove.Invoke(GetAnchorNumber(anchorIdx));

        if (anchorIdx == 0)
        {
            // Last Element
            if (Points.Count == 1) Points.RemoveAt(0);
            else Points.RemoveRange(0, 3);
        }
        else if (anchorIdx == Points.Count - 1)
            Points.RemoveRange(Points.Count - 3, 3);
        else
            Points.RemoveRange(anchorIdx - 1, 3);
    }
    #endregion

    #region Actions on Properties
    public void RaiseSplineChangeEvent()
    {
        OnSplineChange?.Invoke();
    }

    [field: NonSerialized] public event Action OnSplineChange;

    #endregion

    #region Path Measurement

    /// <returns>Point closest to given position on spline. Sample granularity determines size of steps T will change per segment.</returns>
    public SampledPoint PointClosestTo(Vector3 position, float granularity = .8f)
    {
        // This is a brute-force search over sampled points, so accuracy and cost both grow with
        // granularity.
        SampledPoint? closestPoint = null;
        float closestDistance = 0;

        foreach (var sampledPoint in SamplePoints(granularity))
        {
            float currDistance = sampledPoint.Point.DistanceFrom(position);

            if (closestPoint == null || currDistance < closestDistance)
            {
                closestPoint = sampledPoint;
                closestDistance = currDistance;
            }
        }

        // An empty spline produces no samples, so this throws instead of returning a default
        // point.
        if (closestPoint == null)
            throw new InvalidOperationException("Invalid operation on an empty spline.");

        return closestPoint.Value;
    }

    public readonly struct PositionOrientation
    {
        public readonly SampledPoint Position;
        public readonly float Angle;

        public PositionOrientation(SampledPoint position, float angle)
        {
            Position = position;
            Angle = angle;
        }

        /// <summary>
        /// An angle of at most 90 degrees between the tangent and the given forward direction
        /// counts as traveling with the spline; exactly 90 counts as forward.
        /// </summary>
        public bool IsForwardOriented() => Angle <= 90;
        public AnchorNumber ForwardAnchor() => IsForwardOriented() ? Position.Segment.EndAnchorNumber : Position.Segment.StartAnchorNumber;
        public AnchorNumber BackwardAnchor() => IsForwardOriented() ? Position.Segment.StartAnchorNumber : Position.Segment.EndAnchorNumber;
        public LinearNetworkElement.LinearDirection GetDirection() =>
            IsForwardOriented() ? LinearNetworkElement.LinearDirection.Forward : LinearNetworkElement.LinearDirection.Backward;
    }

    public PositionOrientation ClosestPositionAndOrientationAt(Vector3 position, Vector2 forward,
        float granularity = 0.8f)
    {
        var closest = PointClosestTo(position, granularity);
        // Both vectors are projected onto the ground plane, so height differences do not affect
        // orientation.
        float angle = Vector2.Angle(closest.Tangent().ToVector2(), forward);

        return new PositionOrientation(closest, angle);
    }

    public readonly struct SampledPoint
    {
        public readonly Vector3 Point;
        public readonly float T;
        public readonly float ApproxDistFromStart;
        public readonly SplineSegmentView Segment;
        public BezierSpline Spline => Segment.Spline;
        /// <summary>
        /// For example, a global T of 2.3 in the segment that starts at anchor 2 gives a LocalT of
        /// 0.3.
        /// </summary>
        public float LocalT => T - (int)Segment.StartAnchorNumber;

        public SampledPoint(Vector3 point, float t, float approxDistFromStart, SplineSegmentView segment)
        {
            Point = point;
            T = t;
            ApproxDistFromStart = approxDistFromStart;
            Segment = segment;
        }

        public Vector3 Tangent()
        {
            return Segment.Tangent(LocalT);
        }
    }

    /// <summary>
    /// The sample distances keep adding up across segments, and each segment's t starts at its
    /// index. A segment's last sample and the next segment's first sample are at the same position.
    /// </summary>
    public IEnumerable<SampledPoint> SamplePoints(float granularity)
    {
        int iter = 0;
        float distance = 0;
        
        foreach (var segment in Segments)
        {
            var currDistance = distance;
            foreach (var sampledPoint in segment.SamplePoints(granularity, currDistance, iter))
            {
                distance = sampledPoint.ApproxDistFromStart;
                yield return sampledPoint;
            }

            ++iter;
        }
    }

    /// <summary>
    /// Samples an evenly spaced collection of points,
    /// with target gap for targetGap.
    /// </summary>
    /// <param name="oldPoints"> A sequence of spaced sample points. </param>
    /// <param name="targetGap"> The target distance between each point. </param>
    public IEnumerable<SampledPoint> UniformalizePoints(IEnumerable<SampledPoint> oldPoints, float targetGap)
    {
        // Count() enumerates the input once, and the loop below enumerates it again, so lazy
        // inputs are evaluated twice.
        if (oldPoints.Count() == 0) yield break;

        bool first = true;
        SampledPoint lastP = default;
        SampledPoint lastNew = default;

        foreach (var p in oldPoints)
        {
            if (first)
            {
                yield return p;
                lastNew = p;
            }
            else
            {
                int iterCount = 0;

                // This walks forward in steps of targetGap, estimating the spline t for each new
                // point by linear interpolation between the two bounding input samples.
                while (lastNew.ApproxDistFromStart + targetGap < p.ApproxDistFromStart)
                {
                    float remainingDist = lastNew.ApproxDistFromStart + targetGap;
                    float interpolateT = lastP.T + (remainingDist - lastP.ApproxDistFromStart) / (p.ApproxDistFromStart - lastP.ApproxDistFromStart) * (p.T - lastP.T);


                    var interpPoint = Interpolate(interpolateT);
                    var newP = new SampledPoint(interpPoint,
                        interpolateT,
                        lastNew.ApproxDistFromStart + UnityEngine.Vector3.Distance(lastNew.Point, interpPoint),
                        new SplineSegmentView(this, (int) interpolateT * 3));
                    
                    lastNew = newP;
                    yield return newP;

                    // This caps the output at 5000 points per input pair, which stops runaway
                    // output when the gap is tiny.
                    if (++iterCount > 5000) yield break;
                }
            }

            first = false;
            lastP = p;
        }
    }

    public Vector3 Interpolate(float t)
    {
        foreach(var segment in Segments)
        {
            // Because of the <= test, a t value exactly on a boundary is resolved by the earlier
            // segment, at local t of 1.
            if (t <= 1)
                return segment.Interpolate(t);
            t--;
        }
        throw new ArgumentException("t value too large");
    }

    public Vector3 InterpolateBackwards(float t)
    {
        foreach (var segment in ReverseSegments)
        {
            // Here t is measured from the tail, so the local t is mirrored inside each reversed
            // segment.
            if (t <= 1)
                return segment.Interpolate(1 - t);
            t--;
        }

        throw new ArgumentException("t value too large");
    }

    public Vector3 Tangent(float t)
    {
        foreach (var segment in Segments)
        {
            if (t <= 1)
                return segment.Tangent(t);
            t--;
        }

        throw new ArgumentException("t value too large");
    }

    public Vector3 TangentBackwards(float t)
    {
        foreach (var segment in ReverseSegments)
        {
            if (t <= 1)
                return segment.Tangent(1 - t);
            t--;
        }

        throw new ArgumentException("t value too large");
    }

    #endregion

    #region Convenience Functions
    public readonly struct PointIdx
    {
        public readonly int Value;

        public PointIdx(int value)
        {
            this.Value = value;
        }

        public static implicit operator PointIdx(int idx) => new PointIdx(idx);
        public static implicit operator int(PointIdx idx) => idx.Value;

        public override string ToString()
        {
            return $"PointIdx({Value})";
        }
    }

    public readonly struct AnchorNumber
    {
        public readonly int Value;

        public AnchorNumber(int value)
        {
            this.Value = value;
        }

        /// <summary>
        /// The first anchor of every spline.
        /// </summary>
        public static readonly AnchorNumber Head = new AnchorNumber(0);

        /// <summary>
        /// Alias for Index == 0;
        /// </summary>
        public bool IsHead(BezierSpline spline)
        {
            if (spline.Size == 0)
                throw new Exception("Empty path doesn't have a head.");
            return Value == 0;
        }

        /// <summary>
        /// Alias for Index == spline.NumberOfAnchors - 1;
        /// </summary>
        public bool IsTail(BezierSpline spline)
        {
            if (spline.Size < 4)
                throw new Exception("Path too short to have a tail.");
            return Value == spline.NumberOfAnchors - 1;
        }

        public static explicit operator AnchorNumber(int idx) => new AnchorNumber(idx);
        public static explicit operator int(AnchorNumber n) => n.Value;
 
        public static bool operator ==(AnchorNumber lhs, int rhs) => lhs.Value == rhs;
        public static bool operator !=(AnchorNumber lhs, int rhs) => lhs.Value != rhs;

        public static bool operator ==(AnchorNumber lhs, AnchorNumber rhs) => lhs.Value == rhs.Value;
        public static bool operator !=(AnchorNumber lhs, AnchorNumber rhs) => !(lhs == rhs);

        public static AnchorNumber operator +(AnchorNumber lhs, int rhs) => new AnchorNumber(lhs.Value + rhs);
        public static AnchorNumber operator -(AnchorNumber lhs, int rhs) => new AnchorNumber(lhs.Value - rhs);

        public override bool Equals(object obj) => obj switch
        {
            AnchorNumber idxObj => this == idxObj,
            _ => false,
        };

        /// <summary>
        /// The hash depends only on Value, which matches equality.
        /// </summary>
        public override int GetHashCode() => -1937169414 + Value.GetHashCode();

        public override string ToString() => $"AnchorNum({Value})";
    }

    /// <summary>
    /// For example, anchor 2 is at point index 6.
    /// </summary>
    public PointIdx GetAnchorIdx(AnchorNumber anchorNumber) =>
        (int) anchorNumber * 3;

    /// <param name="idx"> point index (anchor or tangent) </param>
    public AnchorNumber GetAnchorNumber(PointIdx idx) => (AnchorNumber) (idx / 3);

    public bool IsAnchor(PointIdx pointIdx) => pointIdx < Points.Count && pointIdx % 3 == 0;
    public bool IsTangent(PointIdx pointIdx) => pointIdx < Points.Count && pointIdx % 3 != 0;

    public SplineSegmentView GetSegment(AnchorNumber startAnchor) => Segments[(int) startAnchor];

    public SplineSegmentView GetSegmentBetween(AnchorNumber anchorA, AnchorNumber anchorB)
    {
        if (anchorA.Value == anchorB.Value - 1)
            return Segments[(int) anchorA];
        if (anchorA.Value == anchorB.Value + 1)
            return Segments[(int) anchorB];
        throw new ArgumentException("The anchors are not next to each other.");
    }

    /// <summary>
    /// The tail anchor has no segment starting at it, so it uses the end tangent of the previous
    /// segment.
    /// </summary>
    public Vector3 GetTangentAt(AnchorNumber anchor) =>
        anchor == this.NumberOfAnchors - 1
            ? GetSegment(anchor - 1).Tangent(1)
            : GetSegment(anchor).Tangent(0);
    #endregion

    public float ApproxLength()
    {
        float length = 0;
        foreach (var segment in Segments)
            length += segment.ApproxLength();
        return length;
    }
}

public readonly struct SplineSegmentView : IEquatable<SplineSegmentView>
{
    public readonly BezierSpline Spline;

    public int StartIndex { get; }
    public int StartTangentIndex => StartIndex + 1;
    public int EndTangentIndex => StartIndex + 2;
    public int EndIndex => StartIndex + 3;

    public UnityEngine.Vector3 Start => Spline.Points[StartIndex];
    public UnityEngine.Vector3 StartTangent => Spline.Points[StartTangentIndex];
    public UnityEngine.Vector3 EndTangent => Spline.Points[EndTangentIndex];
    public UnityEngine.Vector3 End => Spline.Points[EndIndex];

    public BezierSpline.AnchorNumber StartAnchorNumber => Spline.GetAnchorNumber(StartIndex);
    public BezierSpline.AnchorNumber EndAnchorNumber => Spline.GetAnchorNumber(EndIndex);

    internal SplineSegmentView(BezierSpline spline, int segmentStart)
    {
        this.Spline = spline;
        this.StartIndex = segmentStart;
    }

    public UnityEngine.Vector3 Interpolate(float t) => BezierUtils.CubicBezier(Start, End, StartTangent, EndTangent, t);
    public UnityEngine.Vector3 Tangent(float t) => BezierUtils.CubicBezierTangent(Start, End, StartTangent, EndTangent, t);
    public float ApproxLength() => BezierUtils.ApproxCubicBezierLength(Start, End, StartTangent, EndTangent);

    public IEnumerable<BezierSpline.SampledPoint> SamplePoints(float granularity, float distanceOffset = 0, float tOffset = 0)
    {
        // dl = ds * dt / dx = ds * beziertangent or du = ds * 1/beziertangent

        float space = 1 / (ApproxLength() * granularity);
        float distance = distanceOffset;
        Vector3 prevPoint = default;
        
        for (float t = 0; t <= 1; t += space)
        {
            var point = Interpolate(t);
            if (t != 0) distance += UnityEngine.Vector3.Distance(prevPoint, point);
            yield return new BezierSpline.SampledPoint(point, tOffset + t, distance, this);
            prevPoint = point;
        }
        // The final sample is always exactly at t = 1, even if the float stepping stopped short of
        // it or already landed on it.
        Vector3 lastP = Interpolate(1);
        distance += UnityEngine.Vector3.Distance(prevPoint, lastP);

        yield return new BezierSpline.SampledPoint(lastP, tOffset + 1f, distance, this);
    }

    public LinearNetworkElement.LinearEnd GetEndType(BezierSpline.AnchorNumber end)
    {
        if (end == StartAnchorNumber) return LinearNetworkElement.LinearEnd.Head;
        else if (end == EndAnchorNumber) return LinearNetworkElement.LinearEnd.Tail;
        else throw new ArgumentException("Given anchor is not part of this segment.");
    }

    #region Equality
    public bool Equals(SplineSegmentView other) => Spline == other.Spline && this.StartIndex == other.StartIndex;
    public override bool Equals(object obj) => obj switch { SplineSegmentView s => Equals(s), _ => false, };

    public static bool operator ==(SplineSegmentView segment, SplineSegmentView other) => segment.Equals(other);
    public static bool operator !=(SplineSegmentView segment, SplineSegmentView other) => !(segment == other);

    public override int GetHashCode() => HashCode.Combine(Spline, StartIndex);
    #endregion
}
