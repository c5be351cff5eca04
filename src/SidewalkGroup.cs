/*
 * Turns a sidewalk network into meshes with the same builders roads use: junction polygons become
 * prisms with sides and top, and each sidewalk becomes a strip mesh from cached offset points.
 */
using UnityEngine;

/// <summary>
/// Controls rendering and physics of a connected sidewalk network.
/// </summary>
[ExecuteAlways]
public class SidewalkGroup : RenderingStripGroup<SidewalkHolder, Sidewalk, SidewalkGroup>
{
    protected override Mesh CreateJunctionMesh(
        Junction junction, Polygon junctionShape, float junctionHeight)
    {
        return StripMeshBuilder.BuildJunctionMesh(junctionShape, junctionHeight);
    }

    protected override Mesh CreateStripMeshFromOffsetPoints(Sidewalk sidewalk)
    {
        // The strip's Height lifts the top surface above its offset points.
        return StripMeshBuilder.BuildStripMesh(sidewalk);
    }

    public void PrintDebugInfo()
    {
        PrepareMembers();
        Debug.Log($"sidewalks in network: {members.Count}, junctions: {junctionObjects.Count}");
    }
}
