// Stand-in for the Unity engine: immediate-mode GUI as a text screen. The calls of one OnGUI
// pass make lines; the screen is printed when it differs from the last one. Clicks are queued
// by button label (GUI.QueueClick, stand-in only) and taken by the next pass.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public sealed class GUIStyle { }

    public sealed class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        static readonly ConcurrentQueue<string> queuedClicks = new ConcurrentQueue<string>();
        static readonly List<string> passClicks = new List<string>();
        static readonly List<string> lines = new List<string>();
        static StringBuilder row;

        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>Stand-in only: the screen as last printed.</summary>
        public static string lastScreen { get; private set; } = string.Empty;

        /// <summary>Stand-in only: a click on the button with this label, taken by the next pass.</summary>
        public static void QueueClick(string label) => queuedClicks.Enqueue(label);

        internal static void BeginPass()
        {
            enabled = true;
            lines.Clear();
            row = null;
            while (queuedClicks.TryDequeue(out string label)) passClicks.Add(label);
        }

        internal static void EndPass()
        {
            foreach (string label in passClicks) Console.WriteLine("(no enabled button \"" + label + "\")");
            passClicks.Clear();
            string screen = string.Join("\n", lines);
            if (screen == lastScreen) return;
            lastScreen = screen;
            Console.WriteLine("-------- screen --------\n" + screen + "\n------------------------");
        }

        internal static void Add(string item)
        {
            if (row == null) lines.Add(item);
            else row.Append(row.Length > 0 ? "  " : "").Append(item);
        }

        internal static void BeginRow() => row = new StringBuilder();

        internal static void EndRow()
        {
            if (row != null && row.Length > 0) lines.Add(row.ToString());
            row = null;
        }

        internal static bool TakeClick(string label) => enabled && passClicks.Remove(label);
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUI.BeginRow();
        public static void EndHorizontal() => GUI.EndRow();
        public static GUILayoutOption Width(float width) => new GUILayoutOption();

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Add(text);

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            GUI.Add("[" + text + "]");
            return text;
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Add("<" + text + ">" + (GUI.enabled ? "" : " (disabled)"));
            return GUI.TakeClick(text);
        }
    }
}
