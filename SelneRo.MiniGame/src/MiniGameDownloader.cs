/*
 * Downloads one mini-game version from a CDN into a local folder for that version, as a coroutine.
 * Run fetches and checks game.json, then files.txt and its signature, then every listed file. It
 * calls onDone(false) right after each failure, with the reason in Error, and onDone(true) at the
 * end. Files already present locally with the listed MD5 are skipped, so a rerun fetches only what
 * is missing or changed. Afterwards, Manifest and LocalDir are the values the assembly and asset
 * loaders take.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace SelneRo.MiniGame
{
    // 客户端下载器：
    //   1. GET {cdn}/game.json 解析清单
    //   2. GET {cdn}/files.txt （全量文件列表及各文件 md5）
    //   3. 逐文件 GET，md5 文件名：cfg.json → cfg_e49053f....json，MD5 不符拒绝加载
    // 下载结果落到 {persistent}/minigame/{gameId}/{version}/，本地已有且 md5 相符跳过。
    public sealed class MiniGameDownloader
    {
        private readonly string _cdnBase;   // http://host:15081/（已归一为 http URL）
        private readonly string _gameId;
        private readonly int _version;

        public string LocalDir { get; private set; }
        public MiniGameManifest Manifest { get; private set; }
        public string Error { get; private set; }

        public MiniGameDownloader(string cdnBase, string gameId, int version)
        {
            _cdnBase = NormalizeCdnBase(cdnBase);
            _gameId = gameId;
            _version = version;
            // Forward slashes and a trailing slash let file names be appended directly; game g1,
            // version 3 gives {persistentDataPath}/minigame/g1/3/.
            LocalDir = string.Format("{0}/minigame/{1}/{2}/",
                Application.persistentDataPath, gameId, version);
        }

        // 下载 pc 平台目录下的全部资产。
        private string RemoteBase =>
            _cdnBase + _gameId + "/" + _version + "/pc/";

        public IEnumerator Run(Action<bool> onDone)
        {
            Error = null;
            Directory.CreateDirectory(LocalDir);

            // 1. game.json
            string gameJson = null;
            yield return GetText(RemoteBase + "game.json", t => gameJson = t);
            if (gameJson == null) { Fail("下载 game.json 失败"); onDone(false); yield break; }
            try
            {
                Manifest = MiniGameManifest.ParseGameJson(gameJson);
            }
            catch (Exception e)
            {
                Fail("game.json 解析失败: " + e.Message); onDone(false); yield break;
            }
            // Rejects a manifest naming a different game or version than the folder it is stored
            // in.
            if (Manifest.GameId != _gameId || Manifest.Version != _version)
            {
                Fail("game.json 与请求的 gameId/version 不符"); onDone(false); yield break;
            }
            // Framework version 1 is what this client supports, so a manifest requiring 2 or
            // higher is refused.
            if (Manifest.MinFrameworkVersion > 1)
            {
                Fail(string.Format("小游戏要求最小框架版本 {0}，当前框架 {1}",
                    Manifest.MinFrameworkVersion, 1));
                onDone(false); yield break;
            }

            // 2. files.txt（全量清单）
            string filesTxt = null;
            yield return GetText(RemoteBase + "files.txt", t => filesTxt = t);
            if (filesTxt == null) { Fail("下载 files.txt 失败"); onDone(false); yield break; }
            Manifest.LoadFilesList(filesTxt);

            // 2.5 验签：files.txt.sig = 清单摘要的 RSA 签名
            byte[] sig = null;
            // The signature is fetched even without a configured key; a failed fetch just leaves
            // sig null.
            yield return GetBytes(RemoteBase + "files.txt.sig", b => sig = b);
            if (ClientManifestVerifier.IsConfigured)
            {
                if (sig == null)
                {
                    Fail("缺少签名文件 files.txt.sig");
                    onDone(false); yield break;
                }
                // The digest is taken after files.txt has been loaded into the manifest, and each
                // file below is then checked against that same list.
                if (!ClientManifestVerifier.Verify(Manifest.Digest(), sig))
                {
                    Fail("清单签名验证失败，拒绝加载");
                    onDone(false); yield break;
                }
            }
            // 公钥未配置时跳过验签

            // 3. 逐文件下载（md5 去重：本地已有且一致则跳过；远端文件名按 Md5Name 拼接）
            foreach (var kv in Manifest.Files)
            {
                string name = kv.Key;
                string md5 = kv.Value.Md5;
                string localPath = LocalDir + name;
                // Rejects names that resolve outside LocalDir, such as ../x, before anything is
                // read or written.
                if (!IsUnderLocalDir(localPath))
                {
                    Fail("非法文件路径: " + name); onDone(false); yield break;
                }
                if (File.Exists(localPath) && Md5OfFile(localPath) == md5)
                    continue;

                string remote = RemoteBase + Md5Name(name, md5);
                byte[] data = null;
                yield return GetBytes(remote, b => data = b);
                if (data == null)
                {
                    Fail("下载失败: " + remote); onDone(false); yield break;
                }
                // A file is written only after its MD5 matches, so a bad download leaves any older
                // local copy untouched.
                if (Md5OfBytes(data) != md5)
                {
                    Fail("md5 不符: " + name); onDone(false); yield break;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                File.WriteAllBytes(localPath, data);
            }

            onDone(true);
        }

        private void Fail(string msg)
        {
            Error = msg;
            Debug.LogError("[MiniGameDownloader] " + msg);
        }

        private bool IsUnderLocalDir(string path)
        {
            try
            {
                string root = Path.GetFullPath(LocalDir);
                string full = Path.GetFullPath(path);
                // The path must be strictly longer than root, so LocalDir itself fails. Root ends
                // with a separator, so a sibling folder such as .../30/ does not pass as .../3/.
                return full.Length > root.Length
                    && full.StartsWith(root, StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string NormalizeCdnBase(string cdnBase)
        {
            string url = string.IsNullOrWhiteSpace(cdnBase)
                ? "http://127.0.0.1:15081/"
                : cdnBase.Trim();

            if (url.StartsWith("http://file://", StringComparison.OrdinalIgnoreCase))
            {
                url = url.Substring("http://".Length);
            }
            else if (url.StartsWith("https://file://", StringComparison.OrdinalIgnoreCase))
            {
                url = url.Substring("https://".Length);
            }

            if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                url = NormalizeFileUrl(url);
            }
            else if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                     && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "http://" + url;
            }

            return url.EndsWith("/") ? url : url + "/";
        }

        private static string NormalizeFileUrl(string url)
        {
            string path = url.Substring("file://".Length).Replace('\\', '/');
            while (path.StartsWith("/") && path.Length > 2 && path[2] == ':')
                path = path.Substring(1);

            string nativePath = Uri.UnescapeDataString(path)
                .Replace('/', Path.DirectorySeparatorChar);
            try
            {
                // Uri yields an escaped absolute file URI. If construction fails, the fallback
                // escapes only #.
                return new Uri(nativePath).AbsoluteUri;
            }
            catch
            {
                return "file:///" + path.Replace("#", "%23");
            }
        }

        // cfg.json → cfg_{md5}.json；无扩展名时直接追加 _{md5}
        private static string Md5Name(string filename, string md5)
        {
            // Uses the last dot, so a.b.json becomes a.b_{md5}.json.
            int dot = filename.LastIndexOf('.');
            return dot >= 0
                ? filename.Substring(0, dot) + "_" + md5 + filename.Substring(dot)
                : filename + "_" + md5;
        }

        private static string Md5OfBytes(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(data);
                var sb = new StringBuilder(hash.Length * 2);
                // x2 gives lowercase hex, 32 characters for an MD5, which is the form compared
                // with the list.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static string Md5OfFile(string path) => Md5OfBytes(File.ReadAllBytes(path));

        private IEnumerator GetText(string url, Action<string> onText)
        {
            using (UnityWebRequest uwr = UnityWebRequest.Get(url))
            {
                yield return uwr.SendWebRequest();
                // Any failed request passes null, which Run treats as a failed download; the
                // request is disposed after the callback.
                onText(uwr.result == UnityWebRequest.Result.Success ? uwr.downloadHandler.text : null);
                if (uwr.result != UnityWebRequest.Result.Success)
                    Debug.LogError("[MiniGameDownloader] GET 失败 " + url + ": " + uwr.error);
            }
        }

        private IEnumerator GetBytes(string url, Action<byte[]> onBytes)
        {
            using (UnityWebRequest uwr = UnityWebRequest.Get(url))
            {
                yield return uwr.SendWebRequest();
                onBytes(uwr.result == UnityWebRequest.Result.Success ? uwr.downloadHandler.data : null);
                if (uwr.result != UnityWebRequest.Result.Success)
                    Debug.LogError("[MiniGameDownloader] GET 失败 " + url + ": " + uwr.error);
            }
        }
    }
}
