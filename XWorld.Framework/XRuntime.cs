using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEditor;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>Runs coroutines for code that is no MonoBehaviour, on a hidden runner that is never
/// destroyed.</summary>
public static class XWCoroutine
{
    sealed class Runner : MonoBehaviour { }

    static Runner _runner;

    public static Coroutine StartCo(IEnumerator routine)
    {
        if (_runner == null)
        {
            var go = new GameObject("[XWCoroutine]");
            Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<Runner>();
        }
        return _runner.StartCoroutine(routine);
    }
}

/// <summary>The game's loader by asset path (e.g. "Assets/Game/Art/UI/Prefab/X.prefab"); in the
/// editor it reads the project's assets through AssetDatabase. Results are filtered by type.</summary>
public static class XResLoader
{
    public static void LoadRes(string path, Type type, Action<Object[]> onLoaded)
    {
        onLoaded?.Invoke(Load(path, type));
    }

    /// <summary>To be yielded from a coroutine; calls back with the first asset, or null.</summary>
    public static IEnumerator coLoadRes(string path, Type type, Action<Object> onLoaded)
    {
        Object[] found = Load(path, type);
        onLoaded?.Invoke(found.Length > 0 ? found[0] : null);
        yield break;
    }

    static Object[] Load(string path, Type type) =>
        Array.FindAll(AssetDatabase.LoadAllAssetsAtPath(path), type.IsInstanceOfType);
}

/// <summary>String settings kept across runs in a file under persistentDataPath.</summary>
public static class XData
{
    static Dictionary<string, string> _values;
    static string _file;

    static Dictionary<string, string> Values
    {
        get
        {
            string file = Path.Combine(Application.persistentDataPath, "xdata.txt");
            if (_values != null && _file == file) return _values;
            _file = file;
            _values = new Dictionary<string, string>();
            if (File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    int tab = line.IndexOf('\t');
                    if (tab > 0) _values[Uri.UnescapeDataString(line.Substring(0, tab))] = Uri.UnescapeDataString(line.Substring(tab + 1));
                }
            }
            return _values;
        }
    }

    public static string GetString(string key, string fallback) =>
        Values.TryGetValue(key, out string value) ? value : fallback;

    public static void SetString(string key, string value) => Values[key] = value;

    public static void Save()
    {
        var lines = new List<string>();
        foreach (var kv in Values) lines.Add(Uri.EscapeDataString(kv.Key) + "\t" + Uri.EscapeDataString(kv.Value ?? string.Empty));
        Directory.CreateDirectory(Path.GetDirectoryName(_file));
        File.WriteAllLines(_file, lines);
    }
}
