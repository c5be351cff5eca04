using UnityEngine;

public static class VectorUtils
{
    /// <summary>
    /// Computes the optimal forward direction for the given point.
    /// It might differ between null input points. For an actual forward direction,
    /// create a forward line with the computed direction.
    /// </summary>
    public static Vector3 ForwardDirection(Vector3? previousPoint, Vector3 thisPoint, Vector3? nextPoint)
    {
        // Sums the unit vectors of the incoming and outgoing segments, which gives the bisector of
        // the two. With both neighbours null, or with opposite directions, the sum is zero and the
        // result stays zero.
        Vector3 direction = Vector3.zero;
        if (previousPoint != null)
        {
            direction += (thisPoint - previousPoint.Value).normalized;
        }
        
        if (nextPoint != null)
        {
            direction += (nextPoint.Value - thisPoint).normalized;
        }

        return direction.normalized;
    }

    /// <summary>
    /// Rotates in the XZ plane and keeps y. Example: (1,0,0) becomes (0,0,1).
    /// </summary>
    public static Vector3 RotateLeft2D(this Vector3 point)
    {
        return new Vector3(-point.z, point.y, point.x);
    }
    
    public static Vector3 RotateRight2D(this Vector3 point)
    {
        return new Vector3(point.z, point.y, -point.x);
    }

    /// <summary>
    /// Maps onto the ground plane: x goes to x and z goes to y, and the height is dropped.
    /// </summary>
    public static Vector2 ToVector2(this Vector3 v)
    {
        return new Vector2(v.x, v.z);
    }
    
    /// <summary>
    /// Puts the point back on the ground plane at y = 0.
    /// </summary>
    public static Vector3 ToVector3(this Vector2 v)
    {
        return new Vector3(v.x, 0, v.y);
    }

    /// <summary>
    /// The round trip through Vector3 applies the XZ rotation to the 2D x/y components.
    /// </summary>
    public static Vector2 RotateLeft2D(this Vector2 point)
    {
        return point.ToVector3().RotateLeft2D().ToVector2();
    }
    
    public static Vector2 RotateRight2D(this Vector2 point)
    {
        return point.ToVector3().RotateRight2D().ToVector2();
    }

    /// <summary>
    /// Transforms a vector with a given transform. This is useful mainly with local vectors.
    ///
    /// Example usage:
    /// <code>
    /// new Vector3(2, 3, 5).ToGlobal(transform);
    /// </code>
    /// </summary>
    public static Vector3 ToGlobal(this Vector3 local, Transform localTransform)
    {
        return localTransform.TransformPoint(local);
    }
    
    /// <summary>
    /// Transforms a direction with a given transform. This is useful mainly with local vectors.
    ///
    /// Example usage:
    /// <code>
    /// new Vector3(2, 3, 5).DirectionToGlobal(transform);
    /// </code>
    /// </summary>
    public static Vector3 DirectionToGlobal(this Vector3 local, Transform localTransform)
    {
        return localTransform.TransformDirection(local);
    }
    
    public static Vector3 WithX(this Vector3 v, float x)
    {
        return new Vector3(x, v.y, v.z);
    }
    
    public static Vector3 WithY(this Vector3 v, float y)
    {
        return new Vector3(v.x, y, v.z);
    }
    
    public static Vector3 WithZ(this Vector3 v, float z)
    {
        return new Vector3(v.x, v.y, z);
    }

    public static Vector3 AddX(this Vector3 v, float x)
    {
        return new Vector3(v.x + x, v.y, v.z);
    }
    
    public static Vector3 AddY(this Vector3 v, float y)
    {
        return new Vector3(v.x, v.y + y, v.z);
    }
    
    public static Vector3 AddZ(this Vector3 v, float z)
    {
        return new Vector3(v.x, v.y, v.z + z);
    }

    /// <summary>
    /// The tolerance is a distance in world units, not a per-component one; the default is 1.
    /// </summary>
    public static bool RoughlyEquals(this Vector3 v, Vector3 other, float magnitudeEpsilon = 1)
    {
        return v.DistanceFrom(other) <= magnitudeEpsilon;
    }

    public static float DistanceFrom(this Vector3 u, Vector3 v)
    {
        return (u - v).magnitude;
    }

    public static float SqrDistanceFrom(this Vector3 u, Vector3 v)
    {
        return (u - v).sqrMagnitude;
    }
}
