/*
 * Helpers that find and remove self-crossings in point polylines. FindPolylinesIntersection
 * searches two polylines, growing outward from their first points, for the closest pair of points
 * under a distance threshold. ApplyDecrossing walks a single polyline and keeps recent points in
 * the ring buffer PointSet. When a new point comes back near an earlier one, it overwrites every
 * point in between with the new point. The list length is unchanged, and the loop collapses to
 * repeated copies of the new point.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

public static class PolylineUtils
{
    // uses the change of point distance from one iteration of i loop to another.
    // since our polylines are usually not parallel to one another - the difference in movement corresponds to polylines distance change.
    // common method to detect polylines intersection

    public static bool FindPolylinesIntersection(List<Vector3> pointsA, List<Vector3> pointsB, float proximityThreshold, out int intersectionIdxA, out int intersectionIdxB)
    {
        // Compares each new index i against all j up to i in both directions. That covers every
        // pair inside the square up to i, and the closest pair under the threshold wins.
        bool foundIntersection = false;
        // After the first hit, the loop runs one more full step of i and then stops, so a slightly
        // closer pair just beyond can still replace it.
        var additionalIterationsAfterDetection = 0;
        float closestDist = -1;
        int closestIntersectionIdxA = -1;
        int closestIntersectionIdxB = -1;

        // furthestBackDist holds the smallest distance found at step i, and prevFurthestBackDist
        // holds that value from the previous step.
        float prevFurthestBackDist = 0;
        int nonDecreasingPeakCount = 0;
        int i;
        float furthestBackDist;
        for (i = 0; i < Mathf.Min(pointsA.Count, pointsB.Count); i++)
        { 
            if (foundIntersection)
            {
                if (++additionalIterationsAfterDetection >= 2)
                    break;
            }
            
            furthestBackDist = -1; 
            for (var j = 0; j <= i; j++)
            {
                foreach (var indexes in new[]{(i,j), (j,i)})
                {
                    var pointAIdx = indexes.Item1;
                    var pointBIdx = indexes.Item2;
                    var pointA = pointsA[pointAIdx];
                    var pointB = pointsB[pointBIdx];
                    var dist = Vector3.Distance(pointA, pointB);
                
                    if (dist <= proximityThreshold)
                    {
                        if (!foundIntersection || dist < closestDist)
                        {
                            closestDist = dist;
                            closestIntersectionIdxA = pointAIdx;
                            closestIntersectionIdxB = pointBIdx;
                        }
                    
                        foundIntersection = true;
                    }
                
                    if (furthestBackDist == -1 || dist < furthestBackDist)
                        furthestBackDist = dist;
                }
            }

            // Counts steps in a row where the smallest distance grows. A seventh growing step in a
            // row ends the search, since the polylines are then taken to be moving apart. Because
            // the starting value is 0, the first step counts as growth.
            if (furthestBackDist > prevFurthestBackDist)
                nonDecreasingPeakCount++;
            else
                nonDecreasingPeakCount = 0;
                
            prevFurthestBackDist = furthestBackDist;
            if (nonDecreasingPeakCount > 5)
                break;
        }
        
        if (foundIntersection)
        {
            intersectionIdxA = closestIntersectionIdxA;
            intersectionIdxB = closestIntersectionIdxB;
            return true;
        }
        else
        {
            // Both indices are 0 when no pair is close enough.
            intersectionIdxB = intersectionIdxA = 0;
        }
        return false;
    }

    public static void ApplyDecrossing(List<Vector3> points, float proximityThreshold, int minLookback, int maxLookback)
    {
        var set = new PointSet(proximityThreshold, minLookback, maxLookback);
        
        // Tracks whether the previous point was collapsed, so that a run of collapses goes on only
        // while the squared distance does not grow.
        bool foundPrevClosePoint = false;
        float prevClosePointDist = 0;
        for (var i = 0; i < points.Count; i++)
        {
            var point = points[i];
            if (set.GetClosePoint(point, out var closePoint, out var closePointIdx))
            {
                float dist = VectorUtils.SqrDistanceFrom(point, closePoint);
                if (!foundPrevClosePoint || prevClosePointDist >= dist)
                {
                    // For example, closePointIdx 10 and i 14 overwrite points 11–13 with point 14.
                    // RemoveFromEnd(3) then masks those three buffered entries so later searches
                    // skip them.
                    SetRange(points, closePointIdx + 1, i, point);
                    set.RemoveFromEnd(i - closePointIdx - 1);
                    set.AddNext(point);
                    foundPrevClosePoint = true;
                    prevClosePointDist = dist;
                    continue;
                }
            }
            
            // Every iteration adds exactly one point to the set. This keeps buffer position k
            // matched to list index discardedPoints + k.
            set.AddNext(point);
            foundPrevClosePoint = false;
        }
    }
    
    private static void SetRange<T>(List<T> list, int from, int to, T value)
    {
        for (var i = from; i < to; i++)
            list[i] = value;
    }

    /// <summary>
    /// Fixed-size ring buffer of the last maxLookback points. mask marks entries removed by
    /// RemoveFromEnd without shrinking count.
    /// </summary>
    class PointSet
    {
        private readonly float proximityThreshold;
        private readonly Vector3[] points;
        private readonly bool[] mask;
        private readonly int minLookback;
        private readonly int size;
        private int startIdx;
        private int count;
        private int discardedPoints;

        public PointSet(float proximityThreshold, int minLookback, int maxLookback)
        {
            this.proximityThreshold = proximityThreshold;
            this.minLookback = minLookback;
            this.size = maxLookback;
            this.points = new Vector3[size];
            this.mask = new bool[size];
            Array.Fill(mask, true);
            this.startIdx = 0;
            this.count = 0;
            this.discardedPoints = 0;
        }
        
        /// <summary>
        /// When the buffer is full, the oldest slot is overwritten, startIdx moves forward and
        /// discardedPoints records the shift. The reused slot's mask is set back to true.
        /// </summary>
        public void AddNext(Vector3 point)
        {
            var idx = (startIdx + count) % size;
            points[idx] = point;
            mask[idx] = true;
            if (count == size)
            {
                startIdx = (startIdx + 1) % size;
                discardedPoints++;
            }
            else
            {
                count++;
            }
        }

        /// <summary>
        /// Returns the oldest unmasked match and skips the newest minLookback−1 points. For
        /// example, count 10 and minLookback 3 check only positions 0–7. The x and y checks are
        /// cheap rejections before the full squared distance.
        /// </summary>
        public bool GetClosePoint(Vector3 point, out Vector3 closePoint, out int closePointIdx)
        {
            for (int i = 0; i < count - minLookback + 1; i++) // skip few earliest points
            {
                var maskIdx = (startIdx + i) % size;
                
                if (!mask[maskIdx])
                    continue;
                
                var p = points[maskIdx];
                
                var xDist = p.x - point.x;
                if (xDist > proximityThreshold || -xDist  > proximityThreshold)
                    continue;
                
                var yDist = p.y - point.y;
                if (yDist > proximityThreshold || -yDist  > proximityThreshold)
                    continue;

                if ((p - point).sqrMagnitude > proximityThreshold * proximityThreshold)
                    continue;

                closePoint = p;
                closePointIdx = discardedPoints + i;
                return true;
            }
            
            closePoint = default;
            closePointIdx = 0;
            return false;
        }
        
        /// <summary>
        /// Masks the n newest slots starting from slot from: in one fill, or otherwise from that
        /// slot up to count and then n − m slots from the array start.
        /// </summary>
        public void RemoveFromEnd(int n)
        {
            var from = (startIdx + count - n) % size;
            
            if (from + n <= count)
            {
                Array.Fill(mask, false, from, n);
            }
            else
            {
                var m = count - from;
                Array.Fill(mask, false, from, m);
                Array.Fill(mask, false, 0, n - m);
            }
        }
    }
}
