// Stand-in for the Unity engine: the player loop that Unity runs for a scene, and the
// assembly resolution of Unity's Mono. PlayerLoop is a stand-in-only class that a run or a
// test calls to drive frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>As Unity's Mono does, a reference resolves to an already loaded assembly of the
        /// same name, so an assembly loaded from bytes finds one loaded from bytes before it.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void ResolveLoadedAssemblies()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string wanted = new AssemblyName(e.Name).Name;
                Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = loaded.Length - 1; i >= 0; i--)
                    if (loaded[i].GetName().Name == wanted) return loaded[i];
                return null;
            };
        }

        internal static void Register(MonoBehaviour b) => behaviours.Add(b);

        internal static void QueueDestroy(Object obj)
        {
            if (!destroyQueue.Contains(obj)) destroyQueue.Add(obj);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            coroutines.Add(co);
            co.Step();
            return co;
        }

        /// <summary>One frame: Start once then Update on each live, active behaviour, coroutines,
        /// OnGUI, and at the end the destroys queued during the frame.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            foreach (var b in LiveBehaviours())
            {
                if (!b.started)
                {
                    b.started = true;
                    SendMessage(b, "Start");
                }
                if (IsLive(b)) SendMessage(b, "Update");
            }
            foreach (var co in coroutines.ToArray())
                if (!co.done && co.owner != null) co.Step();
            coroutines.RemoveAll(co => co.done || co.owner == null);
            GUI.BeginPass();
            foreach (var b in LiveBehaviours()) SendMessage(b, "OnGUI");
            GUI.EndPass();
            while (destroyQueue.Count > 0)
            {
                var obj = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                if (obj is GameObject go) DestroyTree(go);
                else if (obj is Component c) DestroyComponent(c);
                else obj.destroyed = true;
            }
        }

        /// <summary>Runs frames about every frameMs milliseconds until done() or the timeout;
        /// returns whether done() came true.</summary>
        public static bool RunUntil(Func<bool> done, double timeoutSeconds, int frameMs = 10)
        {
            var clock = Stopwatch.StartNew();
            var last = clock.Elapsed;
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > timeoutSeconds) return false;
                Thread.Sleep(frameMs);
                var now = clock.Elapsed;
                RunFrame((float)(now - last).TotalSeconds);
                last = now;
            }
            return true;
        }

        static bool IsLive(MonoBehaviour b) => b != null && b.enabled && b.gameObject.activeInHierarchy;

        static List<MonoBehaviour> LiveBehaviours()
        {
            behaviours.RemoveAll(b => b == null);
            return behaviours.FindAll(IsLive);
        }

        static void DestroyTree(GameObject go)
        {
            if (go.destroyed) return;
            foreach (var child in go.transform.children.ToArray()) DestroyTree(child.gameObject);
            foreach (var c in go.components.ToArray()) DestroyComponent(c);
            go.transform.SetParent(null, false);
            go.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb && mb.started) SendMessage(mb, "OnDestroy");
            c.gameObject.components.Remove(c);
            c.destroyed = true;
        }

        // Message methods are found by name, private ones too, as Unity does.
        static void SendMessage(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = key.Item1; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
