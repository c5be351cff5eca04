/*
 * Wraps a list of Vector3 vertices. The struct keeps the list reference it was given, so copies of
 * a Polygon share one list.
 */
using System.Collections.Generic;
using UnityEngine;

public struct Polygon
{
    public List<Vector3> Vertices { get; private set; }

    public Polygon(List<Vector3> vertices)
    {
        Vertices = vertices;
    }
}
