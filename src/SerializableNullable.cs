/*
 * Takes the place of Nullable<T> in Unity serialization by keeping a serialized value and a
 * HasValue flag. Implicit conversions move between the two forms.
 */
using System;
using UnityEngine;

[Serializable]
public struct SerializableNullable<T> where T : struct
{
    [SerializeField]
    private T Value;
    [SerializeField]
    public bool HasValue;

    private SerializableNullable(T value, bool hasValue)
    {
        Value = value;
        HasValue = hasValue;
    }

    public static implicit operator SerializableNullable<T>(Nullable<T> nullable)
    {
        if (nullable.HasValue)
        {
            return new SerializableNullable<T>(nullable.Value, true);
        }

        // When the input is empty, Value is filled with T's default through
        // Activator.CreateInstance, with HasValue false.
        return new SerializableNullable<T>(Activator.CreateInstance<T>(), false);
    }

    public static implicit operator Nullable<T>(SerializableNullable<T> serializableNullable)
    {
        if (serializableNullable.HasValue)
        {
            return new Nullable<T>(serializableNullable.Value);
        }

        // Any instance with HasValue false converts to null, whatever Value holds.
        return default;
    }
}
