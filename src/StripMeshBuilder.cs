using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Utility object to build a mesh from offset points as well as a junction mesh from a polygon.
/// </summary>
internal static class StripMeshBuilder
{
    /// <summary>
    /// Returns a mesh that fills a junction's shape with a specified height.
    /// This mesh will be appended to the group's Strip Mesh.
    /// </summary>
    public static Mesh BuildJunctionMesh(Polygon junctionShape, float junctionHeight)
    {
        // Fewer than three vertices cannot enclose an area, so an empty mesh is returned instead.
        var vertices = junctionShape.Vertices;
        if (vertices.Count < 3) return new Mesh();

        var meshBuilder = new MeshBuilder(vertices.Count);

        var bottomVertexIndices = new List<int>(vertices.Count);
        var topVertexIndices = new List<int>(vertices.Count);
        foreach (var vertex in vertices)
        {
            // bottom side of junction shape
            bottomVertexIndices.Add(meshBuilder.AddVertex(vertex, Vector2.zero));
            // top side of junction shape            
            topVertexIndices.Add(meshBuilder.AddVertex(vertex.AddY(junctionHeight), Vector2.zero));
        }

        // The junction prism has no bottom face, since it sits on the ground and is never seen
        // from below.
        meshBuilder.AddPrismWithoutBottom(bottomVertexIndices, topVertexIndices);

        return meshBuilder.ToMesh();
    }

    /// <summary>
    /// Builds a mesh for a strip from the offset points of a strip group's piece.
    /// </summary>
    public static Mesh BuildStripMesh(Strip strip)
    {
        var offsetPoints = strip.RenderingCache;
        var leftOffsetPoints = offsetPoints.CachedOffsetPoints.Get(Side.Left);
        var rightOffsetPoints = offsetPoints.CachedOffsetPoints.Get(Side.Right);
        var middlePoints = offsetPoints.MiddlePoints;

        // The left, right and middle lists are indexed together by i, so they must have the same
        // length.
        var numOfSegments = leftOffsetPoints.Count;
        var headSlicedPoints = offsetPoints.NumOfSlicedPoints.Get(LinearNetworkElement.LinearEnd.Head);
        var tailSlicedPoints = offsetPoints.NumOfSlicedPoints.Get(LinearNetworkElement.LinearEnd.Tail);

        MeshBuilder meshBuilder = new MeshBuilder(numOfSegments * 2);

        int prevBottomLeftIdx = -1, prevBottomRightIdx = -1, prevTopLeftIdx = -1, prevTopRightIdx = -1, prevTopMiddleIdx = -1;
        int numOfConstructed = 0;
        float stripLength = 0;

        // The larger slice count of the two sides is used at each end, so both edges are trimmed
        // evenly. For example, with head counts left 2 and right 3, drawing starts at index 3.
        int segBeginIdx = Mathf.Max(headSlicedPoints.Get(Side.Left), headSlicedPoints.Get(Side.Right));
        int segEndIdx = Mathf.Max(tailSlicedPoints.Get(Side.Left), tailSlicedPoints.Get(Side.Right));

        // This first pass only adds up the length of the unsliced centre line, so that UV v can
        // run from 0 to 1 over the drawn part.
        for (int i = segBeginIdx; i < numOfSegments; i++)
        {
            // Handles slicing at the end.
            if (i >= numOfSegments - segEndIdx) break;

            if (i != segBeginIdx)
                stripLength += Vector3.Distance(middlePoints[i], middlePoints[i-1]);
        }

        float traveled = 0;

        for (int i = segBeginIdx; i < numOfSegments; i++)
        {
            // Handles slicing at the end.
            if (i >= numOfSegments - segEndIdx) break;

            var leftPoint = leftOffsetPoints[i];
            var rightPoint = rightOffsetPoints[i];

            if (i != segBeginIdx) 
                traveled += Vector3.Distance(middlePoints[i], middlePoints[i-1]);
            // If one point or fewer remains, or they coincide, stripLength is zero and t stays 0.
            var t = stripLength > 0 ? traveled / stripLength : 0;

            // UV u is 0 on the left edge, 0.5 on the middle and 1 on the right edge, and v is the
            // fraction of the length traveled.
            int bottomLeftIdx = meshBuilder.AddVertex(leftPoint, new Vector2(0, t));
            int bottomRightIdx = meshBuilder.AddVertex(rightPoint, new Vector2(1, t));
            int topLeftIdx = meshBuilder.AddVertex(leftPoint.AddY(strip.Height), new Vector2(0, t));
            int topMiddleIdx = meshBuilder.AddVertex(middlePoints[i].AddY(strip.Height), new Vector2(.5f, t));
            int topRightIdx = meshBuilder.AddVertex(rightPoint.AddY(strip.Height), new Vector2(1, t));

            if (numOfConstructed == 0)
            {
                // Connect top of first segment.
                meshBuilder.AddQuad(bottomLeftIdx, topLeftIdx, topRightIdx, bottomRightIdx);
            }
            else
            {
                // subsequent segments
                meshBuilder.AddQuadPrismTunnelWithMiddle(prevBottomLeftIdx, bottomLeftIdx, bottomRightIdx, prevBottomRightIdx, prevTopLeftIdx,
                    topLeftIdx, topRightIdx, prevTopRightIdx, prevTopMiddleIdx, topMiddleIdx);
            }

            // This row's indices are kept for the next tunnel.
            prevBottomLeftIdx = bottomLeftIdx;
            prevBottomRightIdx = bottomRightIdx;
            prevTopLeftIdx = topLeftIdx;
            prevTopRightIdx = topRightIdx;
            prevTopMiddleIdx = topMiddleIdx;

            numOfConstructed++;
        }

        // Connect top of last segment.
        if (numOfConstructed >= 2)
            meshBuilder.AddQuad(prevBottomRightIdx, prevTopRightIdx, prevTopLeftIdx, prevBottomLeftIdx);

        return meshBuilder.ToMesh();
    }
}
