/*
 * Opens a mini-game's code asset bundle, takes the core and client DLL bytes out of it, loads both
 * assemblies and prepares a factory for the client entry type. Load sets Error and returns false
 * on any missing file, bundle that fails to open, missing DLL asset, missing or non-IGameClient
 * entry type, or exception. On success, each CreateClient call builds a new instance through the
 * entry type's parameterless constructor.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using XWorld.Framework;

namespace SelneRo.MiniGame
{
    // 小游戏代码只支持统一 AB（codeAb）：dll 作为 TextAsset 内嵌在 AB 内，
    // 读出字节后用 Assembly.Load 加载小游戏程序集。
    // 不回退旧 .bytes 包。
    public sealed class MiniGameAssemblyLoader
    {
        public Func<IGameClient> CreateClient { get; private set; }
        public string Error { get; private set; }

        public bool Load(string localDir, MiniGameManifest manifest)
        {
            // The path is plain concatenation, so localDir must end with a separator, as the
            // downloader's LocalDir does.
            string codePath = localDir + manifest.CodeAb;
            if (!File.Exists(codePath))
            {
                Error = "缺少代码 AB: " + codePath + "（需要 codeAb 统一 AB 格式，旧 .bytes 包不再支持）";
                return false;
            }

            AssetBundle abHandle = null;
            try
            {
                abHandle = MiniGamePlatform.LoadAssetBundle(codePath);
                // A null handle is reported as a failure to open the bundle.
                if (abHandle == null)
                {
                    Error = "代码 AB 打开失败: " + codePath;
                    return false;
                }

                byte[] coreBytes = LoadDllBytes(abHandle, manifest.CoreDll);
                byte[] clientBytes = LoadDllBytes(abHandle, manifest.ClientDll);
                if (coreBytes == null || clientBytes == null)
                {
                    Error = "代码 AB 内缺少 " + manifest.CoreDll + "/" + manifest.ClientDll
                        + " 的 .bytes（AB 内资产: "
                        + string.Join(", ", abHandle.GetAllAssetNames()) + "）";
                    return false;
                }

                // 先加载核心层，再加载客户端层（保证客户端层引用的核心类型已就绪）
                Assembly.Load(coreBytes);
                Assembly assemblyClient = Assembly.Load(clientBytes);

                // 客户端入口
                Type entryType = assemblyClient.GetType(manifest.ClientEntryType);
                if (entryType == null)
                {
                    Error = "找不到入口类型 " + manifest.ClientEntryType;
                    return false;
                }
                if (!typeof(IGameClient).IsAssignableFrom(entryType))
                {
                    Error = manifest.ClientEntryType + " 未实现 IGameClient";
                    return false;
                }

                // The factory captures only entryType, so it stays usable after the bundle is
                // unloaded in finally.
                CreateClient = () => (IGameClient)Activator.CreateInstance(entryType);
                return true;
            }
            catch (Exception e)
            {
                Error = "加载小游戏程序集失败: " + e;
                Debug.LogError("[MiniGameAssemblyLoader] " + Error);
                return false;
            }
            finally
            {
                // Runs on every path, success included. Unload(false) releases the bundle but
                // keeps objects already loaded from it, and the assemblies no longer need it.
                if (abHandle != null) abHandle.Unload(false);
            }
        }

        // AB 内 dll 资产：构建时以 TextAsset（.bytes）形式内嵌，资产名不带 .bytes 扩展名
        // （如 SelneRo.Moba.Core），兼容构建端可能带 .bytes 后缀的情况。
        private static byte[] LoadDllBytes(AssetBundle ab, string dllName)
        {
            // Tries the bare asset name first, then the name with .bytes. It returns null when
            // neither exists, and Load then lists the bundle's asset names in Error.
            var ta = ab.LoadAsset<TextAsset>(dllName) ?? ab.LoadAsset<TextAsset>(dllName + ".bytes");
            return ta != null ? ta.bytes : null;
        }
    }
}
