/*
 * Bezier helpers that evaluate points by repeated Vector3.Lerp, with CubicBezier built on
 * QuadraticBezier, plus the cubic derivative and a rough cubic length. Offset2D converts a
 * BezierSpline's points to 2D, shifts them sideways by a distance and returns a new spline with
 * one point per input point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Utility class for Bezier Curves (cubic or quadratic)
/// </summary>
public static class BezierUtils {
    /// <summary>
    /// Quadratic Bezier interpolation
    /// </summary>
    /// <param name="a">First end point</param>
    /// <param name="b">Second end point</param>
    /// <param name="tangent">Tangent point</param>
    /// <param name="t">Bezier interpolation parameter between 0 and 1</param>
    /// <returns>Interpolated point</returns>
    public static Vector3 QuadraticBezier(Vector3 a, Vector3 b, Vector3 tangent, float t) {
        Vector3 p = Vector3.Lerp(a, tangent, t);
        Vector3 q = Vector3.Lerp(tangent, b, t);
        return Vector3.Lerp(p, q, t);
    }

    /// <summary>
    /// Control points are passed so that p runs a→tangentA→tangentB and q runs tangentA→tangentB→b;
    /// QuadraticBezier takes the far end second and the control point third.
    /// </summary>
    public static Vector3 CubicBezier(Vector3 a, Vector3 b, Vector3 tangentA, Vector3 tangentB, float t) {
        Vector3 p = QuadraticBezier(a, tangentB, tangentA, t);
        Vector3 q = QuadraticBezier(tangentA, b, tangentB, t);
        return Vector3.Lerp(p, q, t);
    }

    /// <summary>
    /// Derivative dB/dt, expanded from 3(1-t)²(tangentA-a) + 6t(1-t)(tangentB-tangentA) +
    /// 3t²(b-tangentB); the result is not normalized.
    /// </summary>
    public static Vector3 CubicBezierTangent(Vector3 a, Vector3 b, Vector3 tangentA, Vector3 tangentB, float t) {
        return (-3 * (1 - t) * (1 - t) * a) + (3 * (1 - t) * (1 - t) * tangentA) - (6 * t * (1 - t) * tangentA) - (3 * t * t * tangentB) + (6 * t * (1 - t) * tangentB) + (3 * t * t * b);
    }

    /// <summary>
    /// Averages the chord, a lower bound on arc length, with the control-polygon length, an upper
    /// bound; e.g. a=(0,0,0), tangentA=(1,0,0), tangentB=(2,0,0), b=(3,0,0) gives 0.5·3 + 0.5·3 =
    /// 3.
    /// </summary>
    public static float ApproxCubicBezierLength(Vector3 a, Vector3 b, Vector3 tangentA, Vector3 tangentB) {
        return 0.5f * (a - b).magnitude + 0.5f * ((a - tangentA).magnitude + (tangentA - tangentB).magnitude + (tangentB - b).magnitude);
    }

    public static BezierSpline Offset2D(BezierSpline spline, float distance) {
        if (spline.Points.Count < 2) {
            throw new InvalidOperationException("the curve cannot be offset because it's empty or a single point");
        }
        var points2 = spline.Points.Select(p => p.ToVector2()).ToList();
        var result = new List<Vector2>(points2.Count);

        var beginSegment = points2[1] - points2[0];
        var beginOffset = beginSegment.normalized.RotateRight2D() * distance;
        var a = points2[0] + beginOffset;
        var b = points2[1] + beginOffset;
        var previousLine = Line2D.FromPoints(a, b);
        result.Add(a);

        // Each interior point becomes the intersection of the previous and next offset lines, with
        // a perpendicular shift used when Intersection fails; the last point always gets the
        // perpendicular shift, so the result keeps the input's point count.
        for (int i = 1; i < points2.Count; i++) {
            bool tangentOffsetNeeded = false;
            if (i == points2.Count - 1) {
                tangentOffsetNeeded = true;
            } else {
                var line = Line2D.FromPoints(points2[i], points2[i + 1]);
                var offset = line.OffsetRight(distance);
                if (offset.Intersection(previousLine, out Vector2 intersection)) {
                    result.Add(intersection);
                } else {
                    tangentOffsetNeeded = true;
                }
                // Carried into the next iteration so each intersection pairs adjacent offset
                // segments.
                previousLine = offset;
            }
            if (tangentOffsetNeeded) {
                var offset = previousLine.UnitDirection().normalized.RotateRight2D() * distance;
                result.Add(points2[i] + offset);
            }
        }

        return new BezierSpline(result.Select(p => p.ToVector3()).ToList());
    }
}
