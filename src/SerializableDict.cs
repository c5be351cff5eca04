/*
 * Lets Unity serialize a Dictionary by mirroring it into parallel key and value lists.
 * OnBeforeSerialize copies Data's pairs into the lists in enumeration order. OnAfterDeserialize
 * rebuilds a fresh Dictionary from the lists, index by index. All reads and writes go through
 * Data; the lists only carry the contents across serialization.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class SerializableDict<TKey, TValue> : ISerializationCallbackReceiver, IEnumerable<KeyValuePair<TKey, TValue>>
{
    [SerializeField]
    private List<TKey> KeysData = new();
    [SerializeField]
    private List<TValue> ValuesData = new();

    public Dictionary<TKey, TValue> Data
    {
        get;
        private set;
    } = new();

    public TValue this[TKey key]
    {
        get => Data[key];
        set => Data[key] = value;
    }

    public Dictionary<TKey, TValue>.KeyCollection Keys => Data.Keys;

    public Dictionary<TKey, TValue>.ValueCollection Values => Data.Values;

    public bool ContainsKey(TKey key)
    {
        return Data.ContainsKey(key);
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
        return Data.TryGetValue(key, out value);
    }

    public bool Remove(TKey key)
    {
        return Data.Remove(key);
    }

    public void Clear()
    {
        Data.Clear();
    }

    public void OnAfterDeserialize()
    {
        // Data is replaced, not refilled, so anyone still holding the old Data dictionary no
        // longer sees this object's contents.
        Data = new();
        for (int i = 0; i < KeysData.Count; i++)
        {
            // Pairs are matched by index. A repeated key makes Add throw, and fewer values than
            // keys throws out of range.
            Data.Add(KeysData[i], ValuesData[i]);
        }
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
        return Data.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return Data.GetEnumerator();
    }

    public void OnBeforeSerialize()
    {
        // The lists are cleared first, so entries removed from Data do not remain in the
        // serialized copy.
        KeysData.Clear();
        ValuesData.Clear();
        foreach (var kvp in Data)
        {
            KeysData.Add(kvp.Key);
            ValuesData.Add(kvp.Value);
        }
    }
}
