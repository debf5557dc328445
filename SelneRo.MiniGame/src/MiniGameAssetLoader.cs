/*
 * Serves mini-game assets by name from the resource bundles listed in the manifest's Assets.
 * Bundles are opened lazily on the first Load and searched in list order, and the first bundle
 * that holds the name, or its file name without extension, wins. A bundle that is missing or fails
 * to open is logged and skipped, so the rest still serve. UnloadAll releases every opened bundle,
 * together with assets loaded from it, and lets the next Load reopen them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using XWorld.Framework;

namespace SelneRo.MiniGame
{
    // 统一 AB 资源加载器：
    // 资源只认 AB，清单 Assets 中列出的 AB 包（相对 LocalDir）在首次加载时全部打开，
    // 按资产名依次在各包中查找。
    public sealed class MiniGameAssetLoader : IAssetLoader
    {
        private readonly string _localDir;
        private readonly List<string> _abNames;
        /// <summary>
        /// Set before opening, so bundles that failed are not retried until UnloadAll resets the
        /// flag.
        /// </summary>
        private bool _openedAll;
        private readonly List<AssetBundle> _opened = new List<AssetBundle>();

        public MiniGameAssetLoader(string localDir, MiniGameManifest manifest)
        {
            _localDir = localDir;
            _abNames = manifest.Assets;
        }

        // path 为 AB 内资产名（不含扩展名，接入示例：Shop/Cfg/AvailableProduct）。
        public void Load(string path, Action<object> onLoaded)
        {
            EnsureOpened();
            foreach (AssetBundle ab in _opened)
            {
                UnityEngine.Object asset = ab.LoadAsset(path);
                if (asset == null)
                    asset = ab.LoadAsset(Path.GetFileNameWithoutExtension(path));
                if (asset != null)
                {
                    // The callback runs synchronously before Load returns.
                    if (onLoaded != null) onLoaded(asset);
                    return;
                }
            }
            Debug.LogError("[MiniGameAssetLoader] 资产未找到: " + path);
            // A missing asset still calls the callback, with null, so callers must handle null.
            if (onLoaded != null) onLoaded(null);
        }

        public void UnloadAll()
        {
            foreach (AssetBundle ab in _opened)
                if (ab != null) ab.Unload(true);
            _opened.Clear();
            _openedAll = false;
        }

        private void EnsureOpened()
        {
            if (_openedAll) return;
            _openedAll = true;
            foreach (string name in _abNames)
            {
                string path = _localDir + name;
                if (!File.Exists(path))
                {
                    Debug.LogError("[MiniGameAssetLoader] 资源 AB 缺失: " + path);
                    continue;
                }
                AssetBundle ab = MiniGamePlatform.LoadAssetBundle(path);
                if (ab == null)
                    Debug.LogError("[MiniGameAssetLoader] 资源 AB 打开失败: " + path);
                else
                    _opened.Add(ab);
            }
        }
    }
}
