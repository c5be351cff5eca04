/*
 * Collects vertices, UVs and triangle indices for a Unity Mesh. AddVertex returns the new vertex
 * index, and the face methods take such indices and add triangles whose winding follows the order
 * of their arguments. ToMesh copies the three lists into a new Mesh.
 */
using System.Collections.Generic;
using UnityEngine;

internal class MeshBuilder
{
    public List<Vector3> Vertices { get; }
    public List<Vector2> UvData { get; }
    public List<int> TrianglesData { get; } = new List<int>();

    public MeshBuilder(int vertexInitCapacity)
    {
        Vertices = new List<Vector3>(vertexInitCapacity);
        UvData = new List<Vector2>(vertexInitCapacity);
    }

    public MeshBuilder()
    {
        Vertices = new List<Vector3>();
        UvData = new List<Vector2>();
    }

    /// <summary>
    /// Adds the vertex and its UV together so both lists keep the same length; the return value is
    /// the index used by the face methods.
    /// </summary>
    public int AddVertex(Vector3 vertex, Vector2 uv)
    {
        Vertices.Add(vertex);
        UvData.Add(uv);
        return Vertices.Count - 1;
    }

    public void AddTriangle(int a, int b, int c)
    {
        TrianglesData.Add(a);
        TrianglesData.Add(b);
        TrianglesData.Add(c);
    }

    /// <summary>
    /// Splits the quad along the diagonal a–c into triangles abc and acd.
    /// </summary>
    public void AddQuad(int a, int b, int c, int d)
    {
        AddTriangle(a, b, c);
        AddTriangle(a, c, d);
    }

    /// <summary>
    /// Adds the top quad plus the side walls on edges a–b and d–c; no bottom face and no b–c or d–a
    /// walls are added.
    /// </summary>
    public void AddQuadPrismTunnel(int a, int b, int c, int d, int aTop, int bTop, int cTop, int dTop)
    {
        AddQuad(aTop, bTop, cTop, dTop);
        AddQuad(a, b, bTop, aTop);
        AddQuad(d, dTop, cTop, c);
    }
    
    /// <summary>
    /// Same as AddQuadPrismTunnel, but the top is split into two quads through middleTop1 and
    /// middleTop2.
    /// </summary>
    public void AddQuadPrismTunnelWithMiddle(int a, int b, int c, int d, int aTop, int bTop, int cTop, int dTop, int middleTop1, int middleTop2)
    {
        AddQuad(aTop, bTop, middleTop2, middleTop1);
        AddQuad(middleTop1, middleTop2, cTop, dTop);
        AddQuad(a, b, bTop, aTop);
        AddQuad(d, dTop, cTop, c);
    }

    /// <summary>
    /// Fan triangulation from the first index: n indices give n−2 triangles, and fewer than three
    /// give none.
    /// </summary>
    public void AddPolygon(IList<int> pointIdxs)
    {
        for (var i = 2; i < pointIdxs.Count; i++)
            AddTriangle(pointIdxs[0], pointIdxs[i-1], pointIdxs[i]);
    }

    /// <summary>
    /// Fills both bases as fans and joins them with side quads; the modulo makes the last side
    /// close back to index 0. topBase needs at least as many entries as bottomBase.
    /// </summary>
    public void AddPrismWithoutBottom(IList<int> bottomBase, IList<int> topBase)
    {
        AddPolygon(bottomBase);
        AddPolygon(topBase);
        for (var i = 0; i < bottomBase.Count; i++)
        {
            var next = (i + 1) % bottomBase.Count;
            AddQuad(bottomBase[i], bottomBase[next], topBase[next], topBase[i]);
        }
    }
    
    public Mesh ToMesh()
    {
        var mesh = new Mesh
        {
            vertices = Vertices.ToArray(),
            triangles = TrianglesData.ToArray(),
            uv = UvData.ToArray()
        };

        return mesh;
    }
}
