/*
 * Lets Unity serialize a decimal by keeping the four ints from decimal.GetBits in a serialized
 * array. Before serialization the array is refreshed from Value. After deserialization Value is
 * rebuilt from the array, or set to zero when no array was stored. Equality, hashing and every
 * operator compare Value, and a decimal converts implicitly into this struct.
 */
using System;
using UnityEngine;

[Serializable]
public struct SerializableDecimal : ISerializationCallbackReceiver
{
    [SerializeField] 
    private int[] representation;

    /// <summary>
    /// Value itself is not serialized; only representation is saved.
    /// </summary>
    public decimal Value { readonly get; private set; }

    public SerializableDecimal(decimal value)
    {
        Value = value;
        representation = decimal.GetBits(value);
    }
    
    void ISerializationCallbackReceiver.OnBeforeSerialize()
    {
        representation = decimal.GetBits(Value);
    }

    void ISerializationCallbackReceiver.OnAfterDeserialize()
    {
        // A null array means nothing was stored, so Value becomes zero and the array is filled to
        // match it.
        if (representation == null)
        {
            Value = decimal.Zero;
            representation = decimal.GetBits(Value);
        }
        else
        {
            // new decimal(int[]) needs the four-int layout that GetBits produces. Any other length
            // or invalid flags make it throw.
            Value = new decimal(representation);
        }
    }

    public override bool Equals(object obj)
    {
        if (obj is SerializableDecimal d)
        {
            return this == d;
        }

        return false;
    }

    public bool Equals(SerializableDecimal other)
    {
        return this == other;
    }

    public override int GetHashCode()
    {
        // Hashing only Value keeps the hash in line with ==. For example, 1.0m and 1.00m have
        // different bits but are equal and hash alike.
        return HashCode.Combine(Value.GetHashCode());
    }

    public override string ToString()
    {
        return Value.ToString();
    }

    public static bool operator ==(SerializableDecimal lhs, SerializableDecimal rhs)
    {
        return lhs.Value == rhs.Value;
    }
    
    public static bool operator !=(SerializableDecimal lhs, SerializableDecimal rhs)
    {
        return !(lhs == rhs);
    }

    public static bool operator ==(SerializableDecimal lhs, decimal rhs)
    {
        return lhs.Value == rhs;
    }
    
    public static bool operator !=(SerializableDecimal lhs, decimal rhs)
    {
        return !(lhs == rhs);
    }

    public static bool operator ==(decimal lhs, SerializableDecimal rhs)
    {
        return lhs == rhs.Value;
    }
    
    public static bool operator !=(decimal lhs, SerializableDecimal rhs)
    {
        return !(lhs == rhs);
    }

    public static implicit operator SerializableDecimal(decimal value)
    {
        return new SerializableDecimal(value);
    }
}
