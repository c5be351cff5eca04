/*
 * Checks the level's road network: what it holds, its layers and bounds, the D key's printout, and
 * how editing splines, detaching ends and deleting elements keep junctions, attachments and meshes
 * in step. Elements are reached through their holder components under the "Network" object, and
 * paths through a holder's Element.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class NetworkJobTests : GameTest
{
    private static T Holder<T>(string path) => HostCommands.Find("Network/" + path).GetComponent<T>();

    /// <summary>
    /// The far X edge of the collider's world bounds.
    /// </summary>
    private static float MaxX(Collider collider) => collider.bounds.center.x + collider.bounds.extents.x;

    /// <summary>
    /// The junction at the anchor with that index, or null when the end is free.
    /// </summary>
    private static Junction JunctionAt(LinearNetworkElement path, int anchor) => path.GetJunction(new BezierSpline.AnchorNumber(anchor));

    [Fact]
    public void TheLevelHoldsRoadsSidewalksJunctionsAndHousesThatTheDKeyPrints()
    {
        StartLevel();
        Assert.Equal(2, Find<RoadGroup>().Members.Count);
        Assert.Equal(4, Find<SidewalkGroup>().Members.Count);
        Assert.Equal(4, Find<PersonHubGroup>().Members.Count);
        var junctions = UnityEngine.Object.FindObjectsOfType<JunctionHolder>();
        Assert.Equal(3, junctions.Length);
        // Each junction mesh has at least three vertices, enough for a triangle.
        Assert.All(junctions, j => Assert.True(j.GetComponent<MeshCollider>().sharedMesh.vertices.Length >= 3));
        // Two of the three junctions are on the Walkable layer.
        Assert.Equal(2, junctions.Count(j => j.gameObject.layer == LayerMask.NameToLayer("Walkable")));
        Assert.Equal(8, Holder<SidewalkHolder>("Road2/SidewalkLeft").gameObject.layer);
        // Road2's far end lies near X 200.
        Assert.InRange(MaxX(Holder<MeshCollider>("Road2")), 199, 201);
        Assert.Equal(-7, Holder<MeshCollider>("Road1/SidewalkRight").bounds.center.z, 3);

        var printed = new StringWriter();
        var console = Console.Out;
        // Output is caught by swapping Console.Out, and the finally puts it back even if the
        // command throws, so later tests print normally.
        Console.SetOut(printed);
        try { Run("key D 0.1"); }
        finally { Console.SetOut(console); }
        Assert.Contains("!! elements in network (10):", printed.ToString());
    }

    [Fact]
    public void EditingTheNetworkKeepsJunctionsAttachmentsAndMeshesConsistent()
    {
        StartLevel();
        var road2 = Holder<RoadHolder>("Road2");
        var path1 = Holder<RoadHolder>("Road1").Element.Path;
        var path2 = road2.Element.Path;
        var spline = path2.Spline;

        // The new straight segment ends at local X 200, with control points at thirds of the way
        // from 100; after the change event the road's mesh and its left sidewalk reach about X
        // 300.
        spline.AppendSegment(new Vector3(200, 0, 0), new Vector3(133, 0, 0), new Vector3(167, 0, 0));
        spline.RaiseSplineChangeEvent();
        Assert.Equal(3, path2.Anchors.Count);
        Assert.InRange(MaxX(road2.MeshCollider), 299, 301);
        Assert.InRange(MaxX(Holder<MeshCollider>("Road2/SidewalkLeft")), 299, 301);
        // The junction between Road1's end and Road2's start survives the edit.
        Assert.Same(JunctionAt(path1, 1), JunctionAt(path2, 0));

        // Removing anchor 2's segment brings the path back to two anchors and the road back to
        // about X 200.
        spline.RemoveSegment(spline.GetAnchorIdx(new BezierSpline.AnchorNumber(2)));
        spline.RaiseSplineChangeEvent();
        Assert.Equal(2, path2.Anchors.Count);
        Assert.InRange(MaxX(road2.MeshCollider), 199, 201);

        path1.Detach(path1.GetAnchorUid(new BezierSpline.AnchorNumber(1)));
        // After a frame the detached junction's holder is gone, leaving two.
        Run("wait 0.1");
        Assert.Null(JunctionAt(path1, 1));
        Assert.False(path2.IsAttached(path2.GetAnchorUid(new BezierSpline.AnchorNumber(0))));
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<JunctionHolder>().Length);

        var deleted = Holder<OffsetPathHolder>("Road1/SidewalkRight");
        var neighbour = Holder<OffsetPathHolder>("Road2/SidewalkRight").Element;
        // Deleting Road1's right sidewalk dissolves its junction with Road2's right sidewalk,
        // leaving one holder.
        deleted.HandleDeleted();
        Run("wait 0.1");
        Assert.Null(JunctionAt(neighbour, 0));
        Assert.Single(UnityEngine.Object.FindObjectsOfType<JunctionHolder>());

        // Rebuilding from the saved links restores neither the detached nor the deleted link,
        // while the two left sidewalks still share one junction with two attachments.
        Find<Network>().ReinitializeAllJunctions();
        Assert.Null(JunctionAt(path1, 1));
        Assert.Null(JunctionAt(neighbour, 0));
        var left = Holder<OffsetPathHolder>("Road1/SidewalkLeft").Element;
        Assert.Equal(2, JunctionAt(left, 1).Attachments.Count);
        Assert.Same(JunctionAt(left, 1), JunctionAt(Holder<OffsetPathHolder>("Road2/SidewalkLeft").Element, 0));
    }
}
