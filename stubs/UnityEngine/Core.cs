// Stand-in for the Unity engine: Debug, Application, SystemInfo, Time, Mathf and the value
// types and enums the project's files use.
using System;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Application.Report(message, LogType.Log);
        public static void LogWarning(object message) => Application.Report(message, LogType.Warning);
        public static void LogError(object message) => Application.Report(message, LogType.Error);
        public static void LogException(Exception exception) => Application.Report(exception, LogType.Exception);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>The Assets folder; its parent is the project folder. A run or a test may set it.</summary>
        public static string dataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "Assets");

        /// <summary>
        /// Settable in this stub, while Unity's persistentDataPath is read-only; here the path is
        /// the local application data folder, then unity3d, then the entry assembly's name, or
        /// Player when there is no entry assembly.
        /// </summary>
        public static string persistentDataPath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "unity3d",
            Assembly.GetEntryAssembly()?.GetName().Name ?? "Player");

        internal static void Report(object message, LogType type)
        {
            string text = message == null ? "Null" : message.ToString();
            Console.WriteLine(type == LogType.Log ? text : type + ": " + text);
            // Listeners always get an empty stack trace in this stub, where Unity can pass the
            // stack trace of the logging call.
            logMessageReceived?.Invoke(text, string.Empty, type);
        }
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier
        {
            get
            {
                try { return File.ReadAllText("/etc/machine-id").Trim(); }
                catch (Exception) { return "unsupported"; }
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}
