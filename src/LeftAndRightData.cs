/*
 * Holds one value per Side and hands out a reference to the chosen slot, so callers can read or
 * assign it in place.
 */
using System;

public class LeftAndRightData<T>
{
    private T leftData;
    private T rightData;

    public LeftAndRightData(T leftData, T rightData)
    {
        this.leftData = leftData;
        this.rightData = rightData;
    }

    /// <summary>
    /// The result is a ref, so writing through it changes the stored field. Any Side other than
    /// Left or Right throws.
    /// </summary>
    public ref T Get(Side side)
    {
        switch (side)
        {
            case Side.Left: return ref leftData;
            case Side.Right: return ref rightData;
            default: throw new ArgumentException("Impossible exception");
        }
    }

    public override string ToString()
    {
        return $"[left: {leftData}; right: {rightData}]";
    }
}
