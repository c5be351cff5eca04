/*
 * Read-only view of a BezierSpline's anchors, taking every third point so control points are
 * skipped; the enumerator steps an index through the indexer.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Read-only indexible collection of the anchor points of a BezierSpline
/// </summary>
public class SplineAnchorList : IReadOnlyList<Vector3> {
    /// <summary>
    /// spline.Points is read on every access rather than cached here.
    /// </summary>
    private readonly BezierSpline spline;

    internal SplineAnchorList(BezierSpline spline) {
        this.spline = spline;
    }

    public Vector3 this[int index] {
        get {
            // Anchor i sits at point 3i; with 7 points, anchors are at 0, 3 and 6.
            return spline.Points[index * 3];
        }
    }

    public int Count {
        get {
            // Rounds up so a spline of 3n+1 points yields n+1 anchors, e.g. 7 points give 3.
            return (spline.Points.Count + 2) / 3;
        }
    }

    public IEnumerator<Vector3> GetEnumerator() {
        return new SplineAnchorEnumerator(this);
    }

    IEnumerator IEnumerable.GetEnumerator() {
        return GetEnumerator();
    }
}

internal class SplineAnchorEnumerator : IEnumerator<Vector3> {
    private readonly SplineAnchorList list;
    private int idx;

    internal SplineAnchorEnumerator(SplineAnchorList list) {
        this.list = list;
        idx = -1;
    }

    public Vector3 Current {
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
