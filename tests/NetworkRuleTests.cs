/*
 * Exercises the network's building blocks on paths made in code: route search with and without
 * turning, merging and dissolving junctions, saved links after detaching and after a JSON round
 * trip, sampling and offsetting splines, and decrossing and intersecting polylines. Straight
 * builds paths along X, Join attaches two anchors and V names a search vertex by path and anchor
 * index, so most expected distances are differences of X.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class NetworkRuleTests : GameTest
{
    private static BezierSpline.AnchorNumber N(int n) => new BezierSpline.AnchorNumber(n);

    /// <summary>A straight path along X through the given anchor positions.</summary>
    private static Path Straight(params float[] xs)
    {
        var path = Path.NewPath(new BezierSpline(new Vector3(xs[0], 0, 0)));
        for (int i = 1; i < xs.Length; i++) AppendStraight(path.Spline, xs[i - 1], xs[i]);
        return path;
    }

    /// <summary>
    /// Control points at one and two thirds keep the segment straight, so its length is |to − from|
    /// and a parameter t lies t of the way along it; from 0 to 30 the controls sit at 10 and 20.
    /// </summary>
    private static void AppendStraight(BezierSpline spline, float from, float to) =>
        spline.AppendSegment(new Vector3(to, 0, 0), new Vector3(from + (to - from) / 3, 0, 0), new Vector3(from + 2 * (to - from) / 3, 0, 0));

    private static void Join(LinearNetworkElement a, int anchorA, LinearNetworkElement b, int anchorB) =>
        a.Attach(a.GetAnchorUid(N(anchorA)), b, b.GetAnchorUid(N(anchorB)));

    /// <summary>
    /// A vertex with no direction, for targets and route comparisons.
    /// </summary>
    private static NetworkSearch.Vertex V(LinearNetworkElement path, int anchor) => new(path, path.GetAnchorUid(N(anchor)));

    [Fact]
    public void SearchFindsTheShortestRouteAndItsDistanceWithPartialSegments()
    {
        // A triangle P-Q-R: A is P to Q (100), B is Q to R (50), C is P to R (300).
        var a = Straight(0, 100);
        var b = Straight(100, 150);
        var c = Straight(0, 300);
        Join(a, 0, c, 0);
        Join(a, 1, b, 0);
        Join(b, 1, c, 1);

        // From P to R, going A then B is 100 + 50 = 150, shorter than C's 300.
        var found = new NetworkSearch().Search(V(a, 0), V(b, 1), new NetworkSearch.SearchWithFreeTurning());
        Assert.Equal(150, found.Distance, 3);
        var route = NetworkSearch.ReconstructRoute(V(a, 0), found);
        // WithoutDirection lets the route's oriented vertices be compared with plain ones.
        Assert.Equal(new[] { V(a, 0), V(a, 1), V(b, 0), V(b, 1) }, route.Vertices.Select(v => v.Vertex.WithoutDirection()));

        var start = new NetworkSearch.OrientedVertex(a, a.GetAnchorUid(N(1)), LinearNetworkElement.LinearDirection.Forward);
        var toB = new NetworkSearch().Search(start, V(b, 1), new NetworkSearch.SearchWithoutTurning());
        var car = new NetworkSearch.PointInNetwork(a, a.Spline.GetSegment(N(0)), 0.25f);
        var customer = new NetworkSearch.PointInNetwork(b, b.Spline.GetSegment(N(0)), 0.5f);
        // The car is 0.25 along A, 25 units from P, and the customer is halfway along B.
        var partial = NetworkSearch.ReconstructRoute(start, toB, car, customer);
        // The expected 150 is the 50-unit search result from Q to R, plus the 75 units of A ahead
        // of the car, plus 25 units, half of B.
        Assert.Equal(50 + 75 + 25, partial.GetDistance(), 2);
        Assert.Equal(50 + 75 + 25, NetworkSearch.GetRouteDistance(start, toB, car, customer), 2);
        // A target on a path joined to nothing gives no result.
        Assert.Null(new NetworkSearch().Search(V(a, 0), V(Straight(0, 1), 0), new NetworkSearch.SearchWithFreeTurning()));
    }

    [Fact]
    public void WithoutTurningARouteCannotTurnBackOutsideAJunction()
    {
        // d has a middle anchor at X 50 that no other path joins.
        var d = Straight(0, 50, 100);
        var e = Straight(100, 200);
        Join(d, 2, e, 0);
        var middleForward = new NetworkSearch.OrientedVertex(d, d.GetAnchorUid(N(1)), LinearNetworkElement.LinearDirection.Forward);

        // With free turning the route just turns back from X 50 to X 0.
        Assert.Equal(50, new NetworkSearch().Search(middleForward, V(d, 0), new NetworkSearch.SearchWithFreeTurning()).Distance, 3);
        // Without turning the route has to keep going forward, and d's start has no junction to
        // turn at, so nothing is found.
        Assert.Null(new NetworkSearch().Search(middleForward, V(d, 0), new NetworkSearch.SearchWithoutTurning()));
        // Going forward, it is 50 to d's end plus e's 100.
        Assert.Equal(150, new NetworkSearch().Search(middleForward, V(e, 1), new NetworkSearch.SearchWithoutTurning()).Distance, 3);
    }

    [Fact]
    public void JunctionsMergeAndDissolveWhenOneAttachmentIsLeft()
    {
        // A junction needs at least one attachment.
        Assert.Throws<ArgumentException>(() => new Junction(new List<Junction.Attachment>()));
        var a = Straight(0, 10);
        var b = Straight(10, 20);
        var c = Straight(10, 30);
        var d = Straight(40, 10);
        // a's end and b's start meet at X 10; d's start and c's end form a second junction at X
        // 10, and joining d to a merges the two.
        Join(a, 1, b, 0);
        Join(d, 0, c, 1);
        Join(d, 0, a, 1);
        var junction = a.GetJunction(N(1));
        // Four attachments: a's end, b's start, c's end and d's start.
        Assert.Equal(4, junction.Attachments.Count);
        Assert.All(new LinearNetworkElement[] { b, c, d }, e => Assert.Same(junction, e.Junctions.Values.Single()));

        // With three removed, only d is left, so the junction is destroyed and d loses it.
        foreach (var element in new LinearNetworkElement[] { a, b, c }) element.RemoveFromAllJunctions();
        Assert.True(junction.Destroyed);
        Assert.Empty(d.Junctions);
        // Merging a destroyed junction with itself throws.
        Assert.Throws<InvalidOperationException>(() => Junction.Merge(junction, junction));
    }

    [Fact]
    public void DetachingKeepsTheOthersSavedLinksForReinitialization()
    {
        var networkObject = new GameObject("Network");
        var network = networkObject.AddComponent<Network>();
        networkObject.AddComponent<PathNetwork>();
        Path NewPath(float from, float to)
        {
            var holder = new GameObject("Path") { transform = { parent = networkObject.transform } }.AddComponent<PathHolder>();
            AppendStraight(holder.Element.Spline, 0, to - from);
            return holder.Element;
        }
        var a = NewPath(0, 10);
        var b = NewPath(10, 20);
        var c = NewPath(10, 30);
        // b's start and c's start both join a's end, in one junction.
        Join(b, 0, a, 1);
        Join(c, 0, a, 1);

        a.Detach(a.GetAnchorUid(N(1)));
        Assert.False(a.IsAttached(a.GetAnchorUid(N(1))));
        // Detaching a removes only a's attachment; b and c keep a junction of two.
        Assert.Equal(2, b.GetJunction(N(0)).Attachments.Count);

        // Rebuilding from the saved links does not bring back a's link.
        network.ReinitializeAllJunctions();
        Assert.Null(a.GetJunction(N(1)));
        Assert.Same(b.GetJunction(N(0)), c.GetJunction(N(0)));
        Assert.Equal(2, b.GetJunction(N(0)).Attachments.Count);
        Assert.Same(a, network.GetElement(a.ElementUid));
        // A path that is not in this network cannot be looked up.
        Assert.Throws<ArgumentException>(() => network.GetElement(Straight(0, 1).ElementUid));

        // Loaded alone, c keeps its saved link to b but has no junction to redirect.
        var loaded = JsonUtility.FromJson<Path>(JsonUtility.ToJson(c));
        loaded.SetSpline(JsonUtility.FromJson<BezierSpline>(JsonUtility.ToJson(c.Spline)));
        // The JSON copy keeps c's saved attachment, and SetSpline gives it a spline copied the
        // same way.
        Assert.True(loaded.IsAttached(loaded.GetAnchorUid(N(0))));
        // DetachAll clears the saved links even though there is no junction to update.
        loaded.DetachAll();
        Assert.False(loaded.IsAttached(loaded.GetAnchorUid(N(0))));
    }

    [Fact]
    public void SplinesGiveSegmentsClosestPointsAndEvenSamples()
    {
        var spline = Straight(0, 30, 90).Spline;
        Assert.Equal(3, spline.NumberOfAnchors);
        Assert.Equal(2, spline.Segments.Count);
        // Interpolate takes the segment index plus a local t: 1.5 is halfway along the second
        // segment, from 30 to 90, so X 60.
        Assert.Equal(new Vector3(60, 0, 0), spline.Interpolate(1.5f));
        // InterpolateBackwards counts from the last anchor, so 0.5 is again X 60.
        Assert.Equal(new Vector3(60, 0, 0), spline.InterpolateBackwards(0.5f));
        // Either anchor order gives the same segment.
        Assert.Equal(spline.Segments[1], spline.GetSegmentBetween(N(2), N(1)));
        // Anchors that are not next to each other throw, and so does a t beyond the two segments.
        Assert.Throws<ArgumentException>(() => spline.GetSegmentBetween(N(0), N(2)));
        Assert.Throws<ArgumentException>(() => spline.Interpolate(2.5f));

        // The point lies on the second segment at local t (45 − 30) / 60 = 0.25.
        var closest = spline.PointClosestTo(new Vector3(45, 0, 5), 1f);
        Assert.Equal(45, closest.Point.x, 0);
        Assert.Equal(spline.Segments[1], closest.Segment);
        Assert.InRange(closest.LocalT, 0.2f, 0.3f);
        // The direction (-1, 0) points toward −X, against the spline, so the orientation is
        // backward and the anchor ahead is anchor 1 at X 30.
        var orientation = spline.ClosestPositionAndOrientationAt(new Vector3(45, 0, 5), new Vector2(-1, 0));
        Assert.False(orientation.IsForwardOriented());
        Assert.Equal(N(1), orientation.ForwardAnchor());

        var samples = spline.SamplePoints(1f).ToList();
        // Sampling ends exactly on the last anchor, about 90 along.
        Assert.Equal(new Vector3(90, 0, 0), samples[^1].Point);
        Assert.Equal(90, samples[^1].ApproxDistFromStart, 1);
        var even = spline.UniformalizePoints(samples, 5f).ToList();
        // Consecutive resampled points are 5 apart, to one decimal place.
        Assert.All(even.Skip(1).Zip(even), pair => Assert.Equal(5, Vector3.Distance(pair.First.Point, pair.Second.Point), 1));
        // A spline with a single anchor has no segment to search and throws.
        Assert.Throws<InvalidOperationException>(() => new BezierSpline(Vector3.zero).PointClosestTo(Vector3.zero));

        // Four points form one cubic segment that turns from +X to +Z, and an offset of 2 moves
        // each to the right of travel: the start to Z -2, the corner to (12, 0, -2) and the later
        // points to X 12.
        var corner = BezierUtils.Offset2D(new BezierSpline(new List<Vector3> { new(0, 0, 0), new(10, 0, 0), new(10, 0, 10), new(10, 0, 20) }), 2);
        var expected = new[] { new Vector3(0, 0, -2), new Vector3(12, 0, -2), new Vector3(12, 0, 10), new Vector3(12, 0, 20) };
        Assert.All(expected.Zip(corner.Points), pair => Assert.True(Vector3.Distance(pair.First, pair.Second) < 1e-4f));
    }

    [Fact]
    public void DecrossingCollapsesSmallLoopsAndNearLinesIntersect()
    {
        var points = new List<Vector3>();
        for (int i = 0; i <= 10; i++) points.Add(new Vector3(i, 0, 0));
        points.AddRange(new[] { new Vector3(10, 0, 1), new Vector3(9, 0, 1), new Vector3(8.5f, 0, 0.2f), new Vector3(8, 0, -1), new Vector3(7, 0, -2) });
        var original = points.ToList();
        // The tail loops back and crosses the line between X 8 and X 9.
        PolylineUtils.ApplyDecrossing(points, 0.6f, 3, 50);
        // Decrossing keeps the number of points.
        Assert.Equal(original.Count, points.Count);
        Assert.Equal(original.Take(9), points.Take(9));
        // Points 9 to 13 of the loop all move onto original point 13, (8, 0, -1), while the first
        // nine points, up to X 8, and the last point stay where they were.
        Assert.All(points.Skip(9).Take(5), p => Assert.Equal(original[13], p));
        Assert.Equal(original[14], points[14]);

        var lineA = Enumerable.Range(0, 10).Select(i => new Vector3(i, 0, 0)).ToList();
        var lineB = Enumerable.Range(0, 10).Select(i => new Vector3(6, 0, 6 - i)).ToList();
        // lineA runs along X from 0 to 9 and lineB along X 6 from Z 6 down to Z -3, so they cross
        // at (6, 0, 0), which is index 6 in each.
        Assert.True(PolylineUtils.FindPolylinesIntersection(lineA, lineB, 1.2f, out var indexA, out var indexB));
        Assert.Equal((6, 6), (indexA, indexB));
        Assert.False(PolylineUtils.FindPolylinesIntersection(lineA, lineA.Select(p => p + Vector3.forward * 3).ToList(), 1.2f, out _, out _));
    }
}
