/*
 * Turns a road network into meshes: each junction polygon becomes a prism with sides and top at
 * the given height, and each road becomes a strip mesh from its cached offset points.
 */
using UnityEngine;

/// <summary>
/// Controls rendering and physics of a connected road network.
/// </summary>
[ExecuteAlways]
public class RoadGroup : RenderingStripGroup<RoadHolder, Road, RoadGroup>
{
    protected override Mesh CreateJunctionMesh(
        Junction junction, Polygon junctionShape, float junctionHeight)
    {
        // Polygons with fewer than three vertices give an empty mesh.
        return StripMeshBuilder.BuildJunctionMesh(junctionShape, junctionHeight);
    }

    protected override Mesh CreateStripMeshFromOffsetPoints(Road road)
    {
        return StripMeshBuilder.BuildStripMesh(road);
    }

    public void PrintDebugInfo()
    {
        PrepareMembers();
        Debug.Log($"roads in network: {members.Count}, junctions: {junctionObjects.Count}");
    }
}
