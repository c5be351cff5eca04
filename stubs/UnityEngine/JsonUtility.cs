// Stand-in for the Unity engine (not Unity): JsonUtility with the engine's field rules, built on
// Newtonsoft.Json, and the copying of serialized fields that Instantiate uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : SerializedData.Write(obj, obj.GetType(), 0).ToString(prettyPrint ? Formatting.Indented : Formatting.None);

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type) => SerializedData.Read(JToken.Parse(json), type);
    }

    /// <summary>
    /// The engine's rules: public fields and [SerializeField] ones (backing fields included) of
    /// [Serializable] classes and structs, never [NonSerialized] ones, no properties; a null object
    /// field is written as an object with default values.
    /// </summary>
    internal static class SerializedData
    {
        private const int MaxDepth = 10;

        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            return chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized && !f.IsInitOnly);
        }

        private static bool IsList(Type type) => type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>));

        private static Type ElementType(Type type) => type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];

        private static bool IsSerializableValue(Type type) =>
            type.IsPrimitive || type.IsEnum || type == typeof(string) ||
            (IsList(type) && !IsList(ElementType(type)) && IsSerializableValue(ElementType(type))) ||
            (!type.IsAbstract && !type.IsInterface && !typeof(Object).IsAssignableFrom(type) && !IsList(type) &&
             type.IsDefined(typeof(SerializableAttribute), false) && !type.IsGenericTypeDefinition &&
             Nullable.GetUnderlyingType(type) == null);

        private static object CreateInstance(Type type) =>
            type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);

        internal static JToken Write(object value, Type type, int depth)
        {
            if (type == typeof(string)) return new JValue((string)value ?? "");
            if (type.IsEnum) return new JValue(Convert.ToInt64(value));
            if (type.IsPrimitive) return new JValue(value);
            if (IsList(type))
            {
                var array = new JArray();
                foreach (var item in (IEnumerable)value ?? Array.Empty<object>()) array.Add(Write(item, ElementType(type), depth + 1));
                return array;
            }
            var obj = new JObject();
            if (depth > MaxDepth) return obj;
            value ??= CreateInstance(type);
            (value as ISerializationCallbackReceiver)?.OnBeforeSerialize();
            foreach (var field in SerializedFields(type).Where(f => IsSerializableValue(f.FieldType)))
                obj[field.Name] = Write(field.GetValue(value), field.FieldType, depth + 1);
            return obj;
        }

        internal static object Read(JToken token, Type type)
        {
            if (type == typeof(string)) return token.Type == JTokenType.Null ? null : token.Value<string>();
            if (type.IsEnum) return Enum.ToObject(type, token.Value<long>());
            if (type.IsPrimitive) return token.ToObject(type);
            if (IsList(type))
            {
                var elementType = ElementType(type);
                var items = (token as JArray ?? new JArray()).Select(t => Read(t, elementType)).ToList();
                var list = type.IsArray ? (IList)Array.CreateInstance(elementType, items.Count) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < items.Count; i++)
                {
                    if (type.IsArray) list[i] = items[i];
                    else list.Add(items[i]);
                }
                return list;
            }
            var result = CreateInstance(type);
            if (token is JObject obj)
            {
                foreach (var field in SerializedFields(type).Where(f => IsSerializableValue(f.FieldType)))
                {
                    if (obj.TryGetValue(field.Name, out var fieldToken)) field.SetValue(result, Read(fieldToken, field.FieldType));
                }
            }
            (result as ISerializationCallbackReceiver)?.OnAfterDeserialize();
            return result;
        }

        /// <summary>Copies each serialized field; references to objects of the cloned tree point at their clones.</summary>
        internal static void CopySerializedFields(Component from, Component to, Dictionary<Object, Object> clones)
        {
            // A serialized field whose type Unity cannot serialize is shared with the clone by
            // reference here, and a null value of a serializable class stays null; Unity's
            // Instantiate leaves the first as the clone's own initializer set it and gives the
            // second a default-constructed object.
            foreach (var field in SerializedFields(from.GetType()))
            {
                var value = field.GetValue(from);
                if (value is Object reference)
                    field.SetValue(to, clones.TryGetValue(reference, out var clone) ? clone : reference);
                else if (value != null && IsSerializableValue(field.FieldType))
                    field.SetValue(to, Read(Write(value, field.FieldType, 0), field.FieldType));
                else if (!typeof(Object).IsAssignableFrom(field.FieldType))
                    field.SetValue(to, value);
            }
        }
    }
}
