/*
 * Holds a length as a float in meters, with one Unity unit counted as one meter. The
 * auto-property's backing field is serialized so Unity can store the value. The factories convert
 * into meters, and the comparison operators compare Meters.
 */
using System;
using UnityEngine;

[Serializable]
public struct Distance
{
    public static Distance Zero = new(0);

    [field: SerializeField]
    public float Meters { get; private set; }

    public float Kilometers => Meters / 1000f;

    public float Units => Meters;

    private Distance(float meters)
    {
        Meters = meters;
    }

    public static Distance FromUnits(float units)
    {
        return new Distance(units);
    }
    
    public static Distance FromMeters(float meters)
    {
        return new Distance(meters);
    }

    public static Distance FromKilometers(float kilometers)
    {
        return new Distance(kilometers * 1000f);
    }

    public static bool operator<(Distance lhs, Distance rhs) => lhs.Meters < rhs.Meters;
    public static bool operator>(Distance lhs, Distance rhs) => lhs.Meters > rhs.Meters;
    public static bool operator<=(Distance lhs, Distance rhs) => lhs.Meters <= rhs.Meters;
    public static bool operator>=(Distance lhs, Distance rhs) => lhs.Meters >= rhs.Meters;

    public override string ToString()
    {
        return $"{Meters}m";
    }

    public string PrettyToString()
    {
        // Values below 1000 print as whole meters and larger ones as kilometers with one decimal.
        // For example, 999.6 prints "1000 m" through rounding, and 1234 prints "1.2 km".
        if (Meters < 1000)
        {
            return $"{Meters:0} m";
        }

        return $"{Kilometers:0.0} km";
    }
}
