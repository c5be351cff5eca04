/*
 * Read-only, back-to-front view of a BezierSpline's cubic segments, where each segment spans four
 * points and neighbours share an end point. The indexer builds a new SplineSegmentView on each
 * access, and the enumerator only steps an index from 0 up to Count through that indexer.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Read-only indexable collection of the segments of a BezierSpline, with index 0 being the last segment
/// </summary>
public class ReverseSplineSegmentList : IReadOnlyList<SplineSegmentView> {
    private readonly BezierSpline spline;

    internal ReverseSplineSegmentList(BezierSpline spline) {
        this.spline = spline;
    }

    public SplineSegmentView this[int index] {
        get {
            // Start index counts back from the end: with 7 points, index 0 starts at point 3 and
            // index 1 at point 0.
            return new SplineSegmentView(spline, spline.Points.Count - 3 * index - 4);
        }
    }

    public int Count {
        get {
            // Counts whole segments only: 7 points give 2, and fewer than 4 points give 0.
            return (spline.Points.Count - 1) / 3;
        }
    }

    public IEnumerator<SplineSegmentView> GetEnumerator() {
        return new ReverseSplineSegmentEnumerator(this);
    }

    IEnumerator IEnumerable.GetEnumerator() {
        return GetEnumerator();
    }
}

internal class ReverseSplineSegmentEnumerator : IEnumerator<SplineSegmentView> {
    private readonly ReverseSplineSegmentList list;
    private int idx;

    internal ReverseSplineSegmentEnumerator(ReverseSplineSegmentList list) {
        this.list = list;
        idx = -1;
    }

    public SplineSegmentView Current {
        get {
            return list[idx];
        }
    }

    object IEnumerator.Current {
        get {
            return Current;
        }
    }

    public bool MoveNext() {
        return ++idx < list.Count;
    }

    public void Reset() {
        idx = -1;
    }

    public void Dispose() {
    }
}
