using UnityEngine;

public static class GeometryUtils
{
    /// <summary>
    /// Returns the matrix of the passed in transform with respect to the reference transform.
    /// </summary>
    public static Matrix4x4 LocalToLocalMatrix(Transform from, Transform to)
    {
        // The right-hand matrix is applied first: from's local space goes to world space, then
        // world space goes to to's local space.
        return to.worldToLocalMatrix * from.localToWorldMatrix;
    }

    /// <summary>
    /// Only Left and Right are valid; any other value throws.
    /// </summary>
    public static Side OtherSide(this Side side)
    {
        return side switch
        {
            Side.Left => Side.Right,
            Side.Right => Side.Left,
            _ => throw new System.ArgumentException("Impossible exception.")
        };
    }
}

public struct Line2D
{
    private Vector2 NormalVector;
    private float ConstantTerm;
    
    /// <summary>
    /// Creates the line going through <paramref name="a"/> and <paramref name="b"/>;
    /// its normal points to the right of the direction a -> b.
    /// </summary>
    public static Line2D FromPoints(Vector2 a, Vector2 b)
    {
        // Ax + By + C = 0

        var normalVector = (b - a).normalized.RotateRight2D();
        // C is chosen so that the point a satisfies N·p + C = 0. The normal is unit length.
        var constantTerm = -(a.x * normalVector.x + a.y * normalVector.y);
        return new Line2D { NormalVector = normalVector, ConstantTerm = constantTerm };
    }

    /// <summary>
    /// Solves the two line equations by eliminating x through D, or by Cramer's rule when a line
    /// runs parallel to the x axis.
    /// </summary>
    public bool Intersection(Line2D other, out Vector2 intersection)
    {
        var A = NormalVector.x;
        var B = NormalVector.y;
        var C = ConstantTerm;
        var D = other.NormalVector.x;
        var E = other.NormalVector.y;
        var F = other.ConstantTerm;

        // Ax + By + C = 0
        // Dx + Ey + F = 0

        if (Mathf.Approximately(D, 0) || Mathf.Approximately(A, 0))
        {
            // x cannot be eliminated through D, and y not back-substituted through A.
            var determinant = A * E - B * D;
            bool intersects = !Mathf.Approximately(determinant, 0);
            intersection = intersects
                ? new Vector2((B * F - C * E) / determinant, (C * D - A * F) / determinant)
                : new Vector2();
            return intersects;
        }
        
        // y(B - AE/D) = AF/D - C

        var yMultiplier = B - A * E / D;
        // A zero y coefficient means the lines are parallel or the same line, so no single
        // intersection exists.
        if (Mathf.Approximately(yMultiplier, 0))
        {
            // This means that we have to multiply by 0 when computing y below.
            // No intersection.

            intersection = new Vector2();
            return false;
        }

        intersection.y = (A * F / D - C) / yMultiplier;
        // Back-substitution for x, which is why A must be nonzero.
        intersection.x = (-B * intersection.y - C) / A;
        return true;
    }

    // Positive distance -> to the right;
    // Negative distance -> to the left;
    public Line2D OffsetRight(float distance)
    {
        // Shifting C by distance·|N| moves the line along its normal. The normal is unit length,
        // so the square root equals 1.
        var A = NormalVector.x;
        var B = NormalVector.y;

        return new Line2D
        {
            NormalVector = NormalVector,
            ConstantTerm = ConstantTerm - distance * Mathf.Sqrt(A * A + B * B)
        };
    }

    public Vector2 UnitDirection()
    {
        return NormalVector.normalized.RotateLeft2D();
    }
}
