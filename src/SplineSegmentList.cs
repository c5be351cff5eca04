/*
 * Read-only, front-to-back view of a BezierSpline's cubic segments, each a SplineSegmentView built
 * on demand from the segment's first point index; the enumerator walks the indexer from 0 up to
 * Count.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Read-only indexable collection of the segments of a BezierSpline
/// </summary>
public class SplineSegmentList : IReadOnlyList<SplineSegmentView> {
    private readonly BezierSpline spline;

    internal SplineSegmentList(BezierSpline spline) {
        this.spline = spline;
    }

    public SplineSegmentView this[int index] {
        get {
            // Segments share end points, so segment i starts at point 3i: 0, 3, 6, and so on.
            return new SplineSegmentView(spline, 3 * index);
        }
    }

    public int Count {
        get {
            // Counts complete 4-point segments: 7 points give 2, and 0 to 3 points give 0.
            return (spline.Points.Count - 1) / 3;
        }
    }

    public IEnumerator<SplineSegmentView> GetEnumerator() {
        return new SplineSegmentEnumerator(this);
    }

    IEnumerator IEnumerable.GetEnumerator() {
        return GetEnumerator();
    }
}

internal class SplineSegmentEnumerator : IEnumerator<SplineSegmentView> {
    private readonly SplineSegmentList list;
    private int idx;

    internal SplineSegmentEnumerator(SplineSegmentList list) {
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
