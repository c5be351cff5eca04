using System;
using UnityEngine;

/// <summary>
/// This class allows Unity to serialize multiple different types in a derived class.
/// Warning: Don't use the same fields in your class as this (may change in the future).
/// T1 and T2 have to be narrower than T.
/// 
/// Never modify the fields.
/// </summary>
[Serializable]
public abstract class SerializableUnion<T, T1, T2> : ISerializationCallbackReceiver
    where T1 : T where T2 : T
{
    public T Value;

    [SerializeField]
    internal T1 Type1;
    [SerializeField]
    internal T2 Type2;

    public delegate bool TryGetValueDelegate<O>(out O value);

    /// <summary>
    /// T1 is tried first. If both delegates fail, Value keeps its old contents before this throws.
    /// </summary>
    public void Assign(TryGetValueDelegate<T1> t1Alternative, TryGetValueDelegate<T2> t2Alternative)
    {
        if (t1Alternative(out Type1))
        {
            Value = Type1;
        }
        else if (t2Alternative(out Type2))
        {
            Value = Type2;
        }
        else
        {
            throw new ArgumentException("Couldn't retrieve value from either of the sources.");
        }
    }

    void ISerializationCallbackReceiver.OnAfterDeserialize()
    {
        // The null checks only mean something for reference types: with a value type, T1 always
        // wins.
        if (Type1 is not null)
        {
            Value = Type1;
        }
        else if (Type2 is not null)
        {
            Value = Type2;
        }
    }

    void ISerializationCallbackReceiver.OnBeforeSerialize()
    {
        // The field matching the runtime type is refreshed and the other cleared, so a stale
        // value cannot win in OnAfterDeserialize.
        Type1 = default;
        Type2 = default;
        switch (Value)
        {
            case T1 t1:
                Type1 = t1;
                break;
            case T2 t2:
                Type2 = t2;
                break;
            default:
                if (Value is not null)
                {
                    throw new ArgumentException("Unexpected type was assigned to Value.");
                }
                break;
        }
    }
}
