// Stand-in for the Unity engine: time, input, logging, physics queries, JSON, paths and the
// script attributes, as far as the game's scripts use them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }

        public static float unscaledTime { get; internal set; }

        public static float unscaledDeltaTime { get; internal set; }

        /// <summary>Scales time and deltaTime only.</summary>
        public static float timeScale { get; set; } = 1f;
    }

    /// <summary>Unity's key codes, at Unity's values.</summary>
    public enum KeyCode
    {
        None = 0,
        Return = 13,
        Escape = 27,
        Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        /// <summary>True only in the frame after the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) => EngineHost.KeyPressed(key);

        public static bool GetKey(KeyCode key) => EngineHost.KeyHeld(key);

        public static bool anyKey => EngineHost.AnyKey;
    }

    public static class Debug
    {
        /// <summary>
        /// The context is ignored here, and warnings and errors reach EngineHost.Write as text with
        /// a "Warning: " or "Error: " prefix, not as separate log types as in Unity.
        /// </summary>
        public static void Log(object message, Object context = null) => EngineHost.Write(message?.ToString());

        public static void LogWarning(object message, Object context = null) => EngineHost.Write("Warning: " + message);

        public static void LogError(object message, Object context = null) => EngineHost.Write("Error: " + message);
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Rigidbody : Component
    {
    }

    public static class Physics
    {
        /// <summary>Enabled colliders on active objects, on a layer in the mask, within radius.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
            EngineHost.GameObjects
                .Where(o => o.activeInHierarchy && (layerMask & (1 << o.layer)) != 0)
                .Where(o => Vector3.Distance(o.transform.position, position) <= radius)
                .SelectMany(o => o.components.OfType<Collider>())
                .Where(c => c.enabled)
                .ToArray();
    }

    public static class JsonUtility
    {
        /// <summary>
        /// System.Text.Json writes public fields and public properties here; Unity's JsonUtility
        /// writes public fields and [SerializeField] private fields, and no properties.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint) =>
            JsonSerializer.Serialize(obj, obj.GetType(), new JsonSerializerOptions { IncludeFields = true, WriteIndented = prettyPrint });

        public static T FromJson<T>(string json) =>
            JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
    }

    public static class Application
    {
        internal static readonly string DefaultPersistentDataPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Game");

        private static string persistentPath = DefaultPersistentDataPath;

        /// <summary>Made on first use, as the engine does; EngineHost can point it elsewhere.</summary>
        public static string persistentDataPath
        {
            get => Directory.CreateDirectory(persistentPath).FullName;
            internal set => persistentPath = value;
        }

        public static string dataPath { get; internal set; } = AppContext.BaseDirectory;
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 640;

        public static int height { get; internal set; } = 360;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : Attribute
    {
        public MinAttribute(float min)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type requiredType;

        public RequireComponent(Type requiredComponent)
        {
            requiredType = requiredComponent;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }
}
