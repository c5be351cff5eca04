// Stand-in for the Unity engine (not Unity): time, input, the application, logging, layers,
// resources and the serialization attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>The length of this frame; inside FixedUpdate the fixed step.</summary>
        public static float deltaTime { get; internal set; }

        public static float time => (float)EngineLoop.time;
    }

    public enum KeyCode
    {
        Space,
        D,
        UpArrow,
        DownArrow,
        RightArrow,
        LeftArrow,
    }

    /// <summary>The keys that the host or a test holds down through EngineLoop.SetKey.</summary>
    public static class Input
    {
        public static bool GetKey(KeyCode key) => EngineLoop.keysDown.Contains(key);

        public static bool GetKeyDown(KeyCode key) => GetKey(key) && !EngineLoop.keysDownLastFrame.Contains(key);
    }

    public static class Application
    {
        /// <summary>
        /// Always true in this stub; Unity reports false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying => true;

        /// <summary>The folder named by UNITY_PERSISTENT_DATA_PATH, else one under the user's home.</summary>
        public static string persistentDataPath =>
            Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH") is string path && path.Length > 0
                ? path
                : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "taxi");

        /// <summary>OnApplicationQuit to every behaviour, then the loop ends.</summary>
        public static void Quit()
        {
            EngineLoop.Broadcast("OnApplicationQuit");
            EngineLoop.QuitRequested = true;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);

        internal static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    /// <summary>There is no renderer, so gizmos draw nothing.</summary>
    public static class Gizmos
    {
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }

    public enum EventType
    {
        ExecuteCommand,
    }

    /// <summary>Editor events; outside the editor there is no current one.</summary>
    public sealed class Event
    {
        public static Event current => null;
        public EventType type { get; }
        public string commandName { get; }
    }

    public static class LayerMask
    {
        private static readonly string[] builtInLayers = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        private static string[] layers;

        /// <summary>The built-in layers and the user layers of ProjectSettings/TagManager.asset; -1 when unknown.</summary>
        public static int NameToLayer(string layerName)
        {
            layers ??= ReadLayers();
            return Array.IndexOf(layers, layerName);
        }

        private static string[] ReadLayers()
        {
            var result = new string[32];
            builtInLayers.CopyTo(result, 0);
            var file = System.IO.Path.Combine(AppContext.BaseDirectory, "ProjectSettings", "TagManager.asset");
            if (!File.Exists(file)) return result;
            int index = -1;
            foreach (var line in File.ReadLines(file))
            {
                var trimmed = line.Trim();
                if (trimmed == "layers:") index = 0;
                else if (index >= 0 && trimmed.StartsWith("-"))
                {
                    var name = trimmed.Substring(1).Trim();
                    if (index < result.Length && name.Length > 0) result[index] = name;
                    index++;
                }
                else if (index >= 0) index = -1;
            }
            return result;
        }
    }

    /// <summary>Assets found by their path without extension under the Resources folder beside the program.</summary>
    public static class Resources
    {
        private static readonly Dictionary<string, Object> loaded = new();
        private static readonly Dictionary<string, Mesh> builtIn = new();

        public static T Load<T>(string path) where T : Object
        {
            if (loaded.TryGetValue(path, out var cached) && cached is T hit) return hit;
            var folder = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", System.IO.Path.GetDirectoryName(path) ?? "");
            var name = System.IO.Path.GetFileName(path);
            if (!Directory.Exists(folder) ||
                !Directory.EnumerateFiles(folder).Any(f => System.IO.Path.GetFileNameWithoutExtension(f) == name))
                return null;

            // Unity deserializes the asset file's content, but this stub only checks that a file
            // with that name exists and then makes an empty object of the requested type, so
            // nothing in the file is ever read.
            Object asset;
            if (typeof(Component).IsAssignableFrom(typeof(T)))
            {
                var prefab = new GameObject(name, true);
                asset = prefab.AddComponent(typeof(T));
            }
            else if (typeof(T) == typeof(GameObject))
                asset = new GameObject(name, true);
            else if (typeof(Texture).IsAssignableFrom(typeof(T)))
                asset = new Texture2D { name = name };
            else
                asset = (Object)Activator.CreateInstance(typeof(T), true);
            asset.name = name;
            loaded[path] = asset;
            return (T)asset;
        }

        /// <summary>The engine's unit meshes: "Cube.fbx" and "Cylinder.fbx".</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!builtIn.TryGetValue(path, out var mesh))
            {
                mesh = path switch
                {
                    "Cube.fbx" => Mesh.Prism(4, 0.5f * (float)Math.Sqrt(2), 0.5f, (float)Math.PI / 4),
                    "Cylinder.fbx" => Mesh.Prism(16, 0.5f, 1f, 0),
                    _ => throw new ArgumentException($"No built-in resource \"{path}\"."),
                };
                mesh.name = System.IO.Path.GetFileNameWithoutExtension(path);
                builtIn[path] = mesh;
            }
            return mesh as T;
        }
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public readonly float min;
        public readonly float max;

        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public readonly string tooltip;

        public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
    }
}

namespace UnityEngine.Serialization
{
    /// <summary>Keeps a field's old serialized name; no script renames a field, so nothing reads it.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { }
    }
}
