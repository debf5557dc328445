// Stand-in for the Unity engine: assets. A stand-in AssetBundle is a zip file with one entry an
// asset; the editor's AssetDatabase reads files under the project folder. Either way a .prefab
// loads as a blank placeholder GameObject (engine prefabs are not written here), any other
// file as a TextAsset.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public TextAsset(byte[] bytes) { this.bytes = bytes; }
        public byte[] bytes { get; }
        public string text => Encoding.UTF8.GetString(bytes);

        internal static Object FromFile(string path, byte[] bytes)
        {
            string assetName = Path.GetFileNameWithoutExtension(path);
            if (path.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)) return new GameObject(assetName);
            return new TextAsset(bytes) { name = assetName };
        }
    }

    public sealed class Sprite : Object { }

    public sealed class Font : Object { }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    public sealed class AssetBundle : Object
    {
        readonly Dictionary<string, byte[]> _entries = new Dictionary<string, byte[]>();

        /// <summary>Returns null for a file that is not a stand-in bundle.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                var bundle = new AssetBundle { name = Path.GetFileName(path) };
                using (ZipArchive zip = ZipFile.OpenRead(path))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        if (entry.Name.Length == 0) continue;
                        using (var ms = new MemoryStream())
                        using (Stream s = entry.Open())
                        {
                            s.CopyTo(ms);
                            bundle._entries[entry.FullName] = ms.ToArray();
                        }
                    }
                }
                return bundle;
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
        }

        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        /// <summary>Matches an entry by its full path or by its file name without extension, ignoring case.</summary>
        public Object LoadAsset(string name, Type type)
        {
            foreach (var kv in _entries)
            {
                if (!string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(Path.GetFileNameWithoutExtension(kv.Key), name, StringComparison.OrdinalIgnoreCase))
                    continue;
                Object asset = TextAsset.FromFile(kv.Key, kv.Value);
                if (type.IsInstanceOfType(asset)) return asset;
            }
            return null;
        }

        public string[] GetAllAssetNames()
        {
            var names = new List<string>();
            foreach (string key in _entries.Keys) names.Add(key.ToLowerInvariant());
            return names.ToArray();
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            _entries.Clear();
            destroyed = true;
        }
    }
}

namespace UnityEditor
{
    using UnityEngine;

    public static class AssetDatabase
    {
        /// <summary>Loads the asset at a path relative to the project folder (the parent of
        /// dataPath); no file, no assets.</summary>
        public static Object[] LoadAllAssetsAtPath(string assetPath)
        {
            string projectDir = Path.GetDirectoryName(Path.GetFullPath(Application.dataPath));
            string file = Path.Combine(projectDir, assetPath);
            if (!File.Exists(file)) return new Object[0];
            return new[] { TextAsset.FromFile(file, File.ReadAllBytes(file)) };
        }
    }
}
