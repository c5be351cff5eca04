/*
 * Random-number and small math helpers. Every random method draws from one static System.Random,
 * so they all advance the same sequence. The sampling helpers turn uniform doubles into
 * exponential samples by inverse transform and into normal samples with the Box–Muller formula.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class MathUtils
{
    private static Random random = new();

    public static ulong RandomUlong()
    {
        // Next() returns 0 to int.MaxValue - 1, so the top bit of each 32-bit half is always 0.
        return ((ulong) RandomUint() << 32) + RandomUint();
    }

    public static uint RandomUint()
    {
        return (uint) random.Next();
    }

    /// <summary>
    /// Generates a random integer number in the range of <paramref name="a"/> to <paramref name="b"/>.
    /// The lower bound is inclusive but upper bound is exclusive.
    /// </summary>
    /// <param name="a">Lower bound (inclusive)</param>
    /// <param name="b">Upper bound (exclusive)</param>
    public static int RandomInRange(int a, int b)
    {
        return random.Next(a, b);
    }

    public static float RandomInRange(float a, float b)
    {
        // Scales a [0,1) double onto [a,b). With a=2, b=5 and a draw of 0.5, the result is 3.5.
        return (float) (random.NextDouble() * (b - a) + a);
    }

    public static bool WithProbability(float p)
    {
        // The test uses <=, so p of 0 still returns true on a draw of exactly 0, and p of 1 or
        // more always returns true.
        return random.NextDouble() <= p;
    }

    public static int Min(int a, int b, int c)
    {
        return Mathf.Min(Mathf.Min(a, b), c);
    }

    public static int Max(int a, int b, int c)
    {
        return Mathf.Max(Mathf.Max(a, b), c);
    }

    public static decimal Abs(decimal d)
    {
        return d < 0 ? -d : d;
    }

    public static T RandomItem<T>(this IReadOnlyList<T> list)
    {
        if (list.Count == 0)
        {
            throw new ArgumentException("Cannot select value from an empty list.");
        }

        // Next(0, Count) excludes Count, so each index from 0 to Count-1 is equally likely.
        return list[random.Next(0, list.Count)];
    }

    public static void RandomCorrespondingPair<TA, TB>(IReadOnlyList<TA> listA, IReadOnlyList<TB> listB,
        out TA resultA, out TB resultB)
    {
        if (listA.Count != listB.Count)
        {
            throw new ArgumentException("List have different sizes.");
        }

        if (listA.Count == 0)
        {
            throw new ArgumentException("Cannot select pair from empty lists.");
        }

        // A single shared index keeps both picks at the same position in their lists.
        var idx = random.Next(0, listA.Count);
        resultA = listA[idx];
        resultB = listB[idx];
    }

    public static float ExponentialDistribution(float lambda, float min, float max)
    {
        // Samples an exponential limited to [min, max]. A draw of u=0 gives -ln(exp1)/λ = min, and
        // u close to 1 gives close to max.
        var exp1 = Mathf.Exp(-lambda * min);
        var exp2 = Mathf.Exp(-lambda * max);
        // Inverse sampling approach
        return -Mathf.Log(exp1 - (float) random.NextDouble() * (exp1 - exp2)) / lambda;
    }

    /// <summary>
    /// 1 - NextDouble lies in (0,1], so the log is finite, and for a positive lambda the result is
    /// zero or more.
    /// </summary>
    public static float ExponentialDistribution(float lambda)
    {
        // Inverse sampling approach
        return -Mathf.Log(1 - (float) random.NextDouble()) / lambda;
    }

    /// <summary>
    /// Box Muller aproximation
    /// </summary>
    public static float NormalDistribution(float mean, float stdDev)
    {
        // Subtracting from 1 keeps uniform1 in (0,1], so Log never receives 0.
        var uniform1 = 1f - (float) random.NextDouble();
        var uniform2 = 1f - (float) random.NextDouble();
        // Only the sine branch of the pair is used, giving one standard normal sample per call. It
        // is then scaled by stdDev and shifted by mean.
        var sample = Mathf.Sqrt(-2.0f * Mathf.Log(uniform1)) * Mathf.Sin(2.0f * Mathf.PI * uniform2);

        return mean + sample * stdDev;
    }
}
