/*
 * Lets Unity serialize a Guid through its 16-byte form. Value is the working copy, ValueBytes is
 * the serialized field, and the two serialization callbacks copy one into the other. Equality,
 * hashing, ToString and the comparison operators use Value, and a Guid converts implicitly into
 * this struct. The xor operator combines the byte arrays of two instances into a new instance.
 */
using System;
using UnityEngine;

[Serializable]
public struct SerializableGuid : ISerializationCallbackReceiver
{
    /// <summary>
    /// Not serialized; it is rebuilt from ValueBytes after each load.
    /// </summary>
    private Guid Value;
    
    [SerializeField]
    private byte[] ValueBytes;

    public SerializableGuid(Guid guid)
    {
        Value = guid;
        ValueBytes = guid.ToByteArray();
    }

    /// <summary>
    /// Stores the given array itself rather than a copy.
    /// </summary>
    private SerializableGuid(byte[] valueBytes)
    {
        Value = new Guid(valueBytes);
        ValueBytes = valueBytes;
    }

    void ISerializationCallbackReceiver.OnBeforeSerialize()
    {
        // Brings the bytes in line with Value before Unity writes them.
        ValueBytes = Value.ToByteArray();
    }

    void ISerializationCallbackReceiver.OnAfterDeserialize()
    {
        // OnAfterDeserialize can be called before Guids are created,
        // creating an empty GUID results in ValueBytes being null
        if (ValueBytes == null)
        {
            Value = Guid.Empty;
            ValueBytes = Value.ToByteArray();
            return;
        }
        
        // new Guid(byte[]) throws unless the array has exactly 16 bytes.
        Value = new Guid(ValueBytes);
    }

    public override bool Equals(object obj)
    {
        if (obj is SerializableGuid g)
        {
            return this == g;
        }

        return false;
    }

    public bool Equals(SerializableGuid other)
    {
        return this == other;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Value.GetHashCode());
    }

    public override string ToString()
    {
        return Value.ToString();
    }

    public static bool operator ==(SerializableGuid lhs, SerializableGuid rhs)
    {
        return lhs.Value == rhs.Value;
    }
    
    public static bool operator !=(SerializableGuid lhs, SerializableGuid rhs)
    {
        return !(lhs == rhs);
    }

    public static bool operator ==(SerializableGuid lhs, Guid rhs)
    {
        return lhs.Value == rhs;
    }
    
    public static bool operator !=(SerializableGuid lhs, Guid rhs)
    {
        return !(lhs == rhs);
    }

    public static bool operator ==(Guid lhs, SerializableGuid rhs)
    {
        return lhs == rhs.Value;
    }
    
    public static bool operator !=(Guid lhs, SerializableGuid rhs)
    {
        return !(lhs == rhs);
    }
    
    /// <summary>
    /// Logical xor. Intended for testing purposes only.
    /// </summary>
    public static SerializableGuid operator ^(SerializableGuid lhs, SerializableGuid rhs)
    {
        // Reads ValueBytes rather than Value, so both operands need 16-byte arrays. An instance
        // with null ValueBytes, such as default, throws here.
        var xored = new byte[16];
        for (var i = 0; i < 16; i++)
        {
            xored[i] = (byte) (lhs.ValueBytes[i] ^ rhs.ValueBytes[i]);
        }

        return new SerializableGuid(xored);
    }

    public static implicit operator SerializableGuid(Guid guid)
    {
        return new SerializableGuid(guid);
    }
}
