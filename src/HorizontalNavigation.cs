/*
 * Draws a navigation route as a flat textured line just above the ground, using the LineRenderer
 * on the same object. AddRoute turns a route into lists of world-space points: one for the partial
 * start piece, one for each step between adjacent anchors of the same path, and one for the
 * partial end piece. It joins these lists onto the shared points list and then runs decrossing
 * over the whole list. Points build up across AddRoute calls until ResetPoints, and nothing is
 * drawn until Show copies them into the renderer.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using static NetworkSearch;
using static PolylineUtils;
using System;

public class HorizontalNavigation : MonoBehaviour
{
    /// <summary>
    /// Height of every line point in world Y, so the line sits just above the ground.
    /// </summary>
    private const float LineHeight = 0.15f;

    private const float SampledPointsGranularity = 0.3f;

    /// <summary>
    /// Spacing passed to UniformalizePoints, which respaces the sampled points to about this gap.
    /// </summary>
    private const float ApproxGapBetweenPoints = 0.8f;

    private const float DefaultOffset = 0f;

    [SerializeField]
    private LineRenderer lineRenderer;

    /// <summary>
    /// Holds the points of all routes added since the last reset; Show draws exactly this list.
    /// </summary>
    private List<Vector3> points;

    private void OnEnable()
    {
        SetupLineRenderer();
        points = new List<Vector3>();
    }

    private void SetupLineRenderer()
    {
        this.lineRenderer = GetComponent<LineRenderer>();
        Texture texture = Resources.Load<Texture>("Textures/navigation");
        lineRenderer.material.mainTexture = texture;
        lineRenderer.alignment = LineAlignment.TransformZ;

        // The line will be on the ground, so we must rotate it to face up.
        this.lineRenderer.transform.eulerAngles = VectorUtils.WithX(this.lineRenderer.transform.eulerAngles, 90);
    }

    /// <summary>
    /// LineRenderer is added first because adding HorizontalNavigation to an active object runs
    /// OnEnable at once, and SetupLineRenderer needs GetComponent to find the renderer.
    /// </summary>
    public static HorizontalNavigation CreateNew()
    {
        var navigationGameObject = new GameObject("HorizontalNavigation");
        navigationGameObject.AddComponent<LineRenderer>();
        return navigationGameObject.AddComponent<HorizontalNavigation>();
    }
    
    public void ResetPoints()
    {
        this.points = new List<Vector3>();
    }

    /// <summary>
    /// Appends to the existing points instead of replacing them. The end piece is added only when
    /// the route has no more vertices than maxVerticesToShow; otherwise the line would jump from
    /// the last shown vertex to the route's end.
    /// </summary>
    public void AddRoute(Route route, int maxVerticesToShow = 50)
    {
        var segments = new List<List<Vector3>>();
        
        if (route.Start != null)
            segments.Add(this.GetPartialSegment(route.Start.Value));

        segments.AddRange(this.GetRouteSegments(route.Vertices, maxVerticesToShow));

        if (route.Vertices.Count <= maxVerticesToShow)
        {
            if (route.End != null)
                segments.Add(this.GetPartialSegment(route.End.Value));
        }
        
        this.AddSegmentsSimple(segments);
    }
    
    /// <summary>
    /// Emits one point list per pair of consecutive vertices that sit on the same
    /// LinearNetworkElement at anchors one apart. Other pairs, such as a change of element, emit
    /// nothing. At most maxVertices vertices are read, so with the default 50 there are at most 49
    /// lists.
    /// </summary>
    private IEnumerable<List<Vector3>> GetRouteSegments(IReadOnlyList<IVertex> vertices, int maxVertices)
    {
        IVertex previousVertex = null;
        var verticesCount = 0;
        
        foreach (var vertex in vertices)
        {
            var element = vertex.Element;
            var holder = (INetworkElementHolder) element.Holder;

            if (previousVertex != null && previousVertex.Element == element)
            {
                if (element is LinearNetworkElement path)
                {
                    var previousVertexNumber = path.GetAnchorNumber(previousVertex.AnchorUid);
                    var currentVertexNumber = path.GetAnchorNumber(vertex.AnchorUid);

                    if (Mathf.Abs(previousVertexNumber.Value - currentVertexNumber.Value) == 1)
                    {
                        var spline = path.Spline;
                        var segment = spline.GetSegmentBetween(previousVertexNumber, currentVertexNumber);
                    
                        var sampledPoints = segment.SamplePoints(SampledPointsGranularity, 0f, (int) segment.StartAnchorNumber);
                        sampledPoints = spline.UniformalizePoints(sampledPoints, ApproxGapBetweenPoints);
                        // Sampling always runs from the start anchor to the end anchor, so when
                        // travel starts at the end anchor the points are reversed to follow the
                        // route.
                        if (previousVertexNumber == segment.EndAnchorNumber)
                            sampledPoints = sampledPoints.Reverse();

                        var offsetSize = GetOffsetSize(path);
                        var offset = GetOffset(vertex, offsetSize);

                        var pts = sampledPoints
                                .Select(point => OffsetAndTransform(point, path, offset)).ToList();
                        yield return pts;
                    }
                }
            }
            
            previousVertex = vertex;
            // The count includes the current vertex, so with maxVertices 50 the loop stops right
            // after the 50th vertex.
            if (++ verticesCount == maxVertices)
                break;
        }
    }

    /// <summary>
    /// Samples the spline segment of the inner border and keeps only the part between
    /// InnerBorder.LocalT and the external end. Head keeps LocalT values at or below the border,
    /// Tail keeps those at or above. It reverses the points for Backward travel and offsets them
    /// sideways like the full segments.
    /// </summary>
    private List<Vector3> GetPartialSegment(RouteSegment segment)
    {
        var path = segment.InnerBorder.Path;
        var direction = segment.Direction;
        
        var splineSegment = segment.InnerBorder.SplineSegment;
        var sampledPoints = splineSegment.SamplePoints(SampledPointsGranularity, 0f, (int) splineSegment.StartAnchorNumber);
        sampledPoints = splineSegment.Spline.UniformalizePoints(sampledPoints, ApproxGapBetweenPoints);

        if (segment.ExternalBorder == LinearNetworkElement.LinearEnd.Head)
            sampledPoints = sampledPoints.Where(point => point.LocalT <= segment.InnerBorder.LocalT);
        else if (segment.ExternalBorder == LinearNetworkElement.LinearEnd.Tail)
            sampledPoints = sampledPoints.Where(point => point.LocalT >= segment.InnerBorder.LocalT);
        else throw new ArgumentException("Impossible exception.");
        
        if (direction == LinearNetworkElement.LinearDirection.Backward)
            sampledPoints = sampledPoints.Reverse();

        var offsetSize = GetOffsetSize(segment.InnerBorder.Path);
        var offset = GetOffset(direction, offsetSize);

        var segmentVertices = sampledPoints
                .Select(point => OffsetAndTransform(point, path, offset)).ToList();

        return segmentVertices;
    }

    /// <summary>
    /// Concatenates the lists as they are and then collapses loops in the whole accumulated list,
    /// using a threshold of 1.6 and a lookback of 3 to 50 points.
    /// </summary>
    private void AddSegmentsSimple(List<List<Vector3>> segments)
    {
        for (var i = 0; i < segments.Count; i++)
            points.AddRange(segments[i]);
        
        PolylineUtils.ApplyDecrossing(points, 1.6f, 3, 50);
    }

    /// <summary>
    /// Trims each pair of neighbouring lists at their crossing before concatenating them, instead
    /// of decrossing afterwards.
    /// </summary>
    private void AddSegments(List<List<Vector3>> segments)
    {
        for (var i = 0; i < segments.Count - 1; i++)
            SliceNeighboringSegments(segments[i], segments[i + 1]);
        for (var i = 0; i < segments.Count; i++)
            points.AddRange(segments[i]);
    }
    
    /// <summary>
    /// Reversing A makes the search start from A's tail, which meets B's head. On a hit, A loses
    /// the points after the crossing and B loses the points up to and including it. For example,
    /// idxA 2 and idxB 1 drop A's last two points and B's first two, so the meeting point is kept
    /// once. A is reversed back at the end, leaving it in its original order.
    /// </summary>
    private void SliceNeighboringSegments(List<Vector3> segmentA, List<Vector3> segmentB)
    {
        if (segmentA.Count == 0 || segmentB.Count == 0)
            return;
            
        segmentA.Reverse();
        var intersects = FindPolylinesIntersection(segmentA, segmentB, 1.6f, out var intersectionIdxA, out var intersectionIdxB);
        if (intersects)
        {
            segmentA.RemoveRange(0, intersectionIdxA);
            segmentB.RemoveRange(0, intersectionIdxB + 1);
        }
        segmentA.Reverse();
    }
    
    Vector3 OffsetAndTransform(BezierSpline.SampledPoint point, LinearNetworkElement path, float offset)
    {
        // Shifts the local spline point along RotateRight2D of its unit tangent by offset, then
        // maps it to world space through the path holder's Transform.
        var localPoint = point.Point + VectorUtils.RotateRight2D(point.Tangent().normalized) * offset;
        var worldPoint = ((INetworkElementHolder) path.Holder).Transform.TransformPoint(localPoint);
        var heightPoint = VectorUtils.WithY(worldPoint, LineHeight);
        return heightPoint;
    }

    /// <summary>
    /// Offset is a quarter of the road width, so a road 8 wide gives 2. Without a road the offset
    /// is 0 and the line stays on the centre line.
    /// </summary>
    private float GetOffsetSize(LinearNetworkElement element)
    {
        var holder = ((INetworkElementHolder) element.Holder).GetRoad();
        if (holder != null)
            return holder.Element.Width / 4;
        return DefaultOffset;
    }
    
    /// <summary>
    /// Only oriented vertices have a direction; any other vertex gets no sideways offset.
    /// </summary>
    private float GetOffset(IVertex vertex, float offsetSize)
    {
        if (vertex is IOrientedVertex orientedVertex)
        {
            return GetOffset(orientedVertex.Direction, offsetSize);
        }
        return DefaultOffset;
    }

    /// <summary>
    /// Forward gives +offsetSize and Backward gives -offsetSize, so the two directions sit on
    /// opposite sides of the spline. Any other value throws.
    /// </summary>
    private float GetOffset(LinearNetworkElement.LinearDirection direction, float offsetSize)
    {
        if (direction == LinearNetworkElement.LinearDirection.Forward )
            return offsetSize;
        if (direction == LinearNetworkElement.LinearDirection.Backward)
            return -offsetSize;
        throw new ArgumentException("Impossible exception.");       
    }
    
    /// <summary>
    /// Replaces the renderer's positions with a snapshot of points; later AddRoute calls show only
    /// after the next Show.
    /// </summary>
    public void Show()
    {
        this.lineRenderer.positionCount = this.points.Count;
        this.lineRenderer.SetPositions(this.points.ToArray());
    }
}
