/*
 * Describes a mini-game package: which assemblies and entry type to load, which asset bundles it
 * carries and the expected md5 and size of each file. ParseGameJson fills and validates the
 * identity and code fields from game.json using JsonMini, a small key lookup over the raw text.
 * LoadFilesList separately fills Files from a files.txt listing, and Digest turns that table into
 * a stable string.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SelneRo.MiniGame
{
    public sealed class MiniGameManifest
    {
        public string GameId;
        public int Version;
        public string ClientEntryType;
        public string CoreDll;
        public string ClientDll;
        /// <summary>统一 AB 包文件名，如 "MiniGames_Snake_64.86.ab"（内含 Code.dll + 资源）。非空时走 AB 统一格式（WebGL/通用）。</summary>
        public string CodeAb;
        /// <summary>相对 gameId/ 的资源 AB 文件名（game.json assets）</summary>
        public List<string> Assets = new List<string>();
        /// <summary>相对 gameId/ 的文件名 → md5/大小（来自 files.txt）</summary>
        public Dictionary<string, FileEntry> Files = new Dictionary<string, FileEntry>();
        /// <summary>
        /// Defaults to 0 when the key is missing; ParseGameJson does not compare it with anything.
        /// </summary>
        public int MinFrameworkVersion;

        /// <summary>
        /// One files.txt row: the expected md5 text and a size, which is 0 when the size field
        /// fails to parse.
        /// </summary>
        public sealed class FileEntry
        {
            public string Md5;
            public int Size;
        }

        /// <summary>
        /// Throws FormatException for empty input, a missing gameId, entry type, either dll name or
        /// codeAb, or a version that is not positive. Fields not checked here are simply null or 0
        /// when absent.
        /// </summary>
        public static MiniGameManifest ParseGameJson(string json)
        {
            // 无依赖的极简 JSON 解析：提取已知字段（game.json 由服务端生产，结构可控）
            if (string.IsNullOrEmpty(json)) throw new FormatException("game.json 为空");
            var m = new MiniGameManifest
            {
                GameId = JsonMini.GetString(json, "gameId"),
                Version = JsonMini.GetInt(json, "version"),
                ClientEntryType = JsonMini.GetString(json, "clientEntryType"),
                CoreDll = JsonMini.GetString(json, "coreDll"),
                ClientDll = JsonMini.GetString(json, "clientDll"),
                CodeAb = JsonMini.GetString(json, "codeAb"),
                MinFrameworkVersion = JsonMini.GetInt(json, "minFrameworkVersion"),
            };
            // Replaces the default empty list; a missing key still yields an empty list, never
            // null.
            m.Assets = JsonMini.GetStringArray(json, "assets");
            if (string.IsNullOrEmpty(m.GameId)) throw new FormatException("game.json 缺少 gameId");
            if (string.IsNullOrEmpty(m.ClientEntryType)) throw new FormatException("game.json 缺少 clientEntryType");
            if (string.IsNullOrEmpty(m.CoreDll) || string.IsNullOrEmpty(m.ClientDll)) throw new FormatException("game.json 缺少 coreDll/clientDll");
            if (string.IsNullOrEmpty(m.CodeAb)) throw new FormatException("game.json 缺少 codeAb（统一 AB 新格式；旧 .bytes 直下包不再支持，请用 XWorld/生成小游戏更新 重新发布）");
            // GetInt returns 0 for a missing or unparsable version, so this single check also
            // rejects those cases.
            if (m.Version <= 0) throw new FormatException("game.json version 必须为正");
            return m;
        }

        /// <summary>
        /// Keys are sorted ordinally so the result does not depend on dictionary order. For
        /// example, b.ab→x and a.ab→y give "a.ab=y;b.ab=x;".
        /// </summary>
        public string Digest()
        {
            var keys = new List<string>(Files.Keys);
            keys.Sort(StringComparer.Ordinal);
            var sb = new StringBuilder();
            foreach (var k in keys) sb.Append(k).Append('=').Append(Files[k].Md5).Append(';');
            return sb.ToString();
        }

        /// <summary>解析 files.txt 内容到 Files</summary>
        public void LoadFilesList(string content)
        {
            // Clearing first means the table reflects only this content, and empty content leaves
            // it empty.
            Files.Clear();
            if (string.IsNullOrEmpty(content)) return;
            // 行格式: {'1_32a.ab', 'md5字符串', 12345},
            foreach (var raw in content.Split('\n'))
            {
                var line = raw.Trim();
                // Lines shorter than five characters cannot hold a full entry and are skipped
                // without further checks.
                if (line.Length < 5) continue;
                var lb = line.IndexOf('{');
                var rb = line.LastIndexOf('}');
                if (lb < 0 || rb <= lb) continue;
                // Takes the text between the first '{' and the last '}' and strips single quotes.
                // For example, "{'a.ab', 'f00', 12}," becomes "a.ab, f00, 12".
                var body = line.Substring(lb + 1, rb - lb - 1).Replace("'", "");
                var parts = body.Split(',');
                if (parts.Length < 3) continue;
                int size;
                int.TryParse(parts[2].Trim(), out size);
                // A name that appears twice keeps the later row's values.
                Files[parts[0].Trim()] = new FileEntry { Md5 = parts[1].Trim(), Size = size };
            }
        }
    }

    /// <summary>
    /// Finds values by key in raw JSON text without building a tree. Strings are read as the text
    /// between the first two double quotes after the key's colon, with no unescaping.
    /// </summary>
    internal static class JsonMini
    {
        public static string GetString(string json, string key)
        {
            var idx = FindKey(json, key);
            if (idx < 0) return null;
            var colon = json.IndexOf(':', idx);
            if (colon < 0) return null;
            var start = json.IndexOf('"', colon + 1);
            if (start < 0) return null;
            var end = json.IndexOf('"', start + 1);
            if (end < 0) return null;
            return json.Substring(start + 1, end - start - 1);
        }
        /// <summary>
        /// Skips spaces and tabs after the colon, then reads digits and '-'. For example,
        /// `"version": 12,` yields 12, and a missing key or unparsable text yields 0.
        /// </summary>
        public static int GetInt(string json, string key)
        {
            var idx = FindKey(json, key);
            if (idx < 0) return 0;
            var colon = json.IndexOf(':', idx);
            if (colon < 0) return 0;
            var i = colon + 1;
            while (i < json.Length && (json[i] == ' ' || json[i] == '\t')) i++;
            var st = i;
            while (i < json.Length && (char.IsDigit(json[i]) || json[i] == '-')) i++;
            int v;
            int.TryParse(json.Substring(st, i - st), out v);
            return v;
        }
        /// <summary>
        /// Reads up to the first ']' after the key and keeps the text between the outer quotes of
        /// each comma-separated part, so ["a.ab", "b.ab"] gives a.ab and b.ab.
        /// </summary>
        public static List<string> GetStringArray(string json, string key)
        {
            var list = new List<string>();
            var idx = FindKey(json, key);
            if (idx < 0) return list;
            var lb = json.IndexOf('[', idx);
            if (lb < 0) return list;
            var rb = json.IndexOf(']', lb);
            if (rb <= lb) return list;
            var body = json.Substring(lb + 1, rb - lb - 1);
            foreach (var part in body.Split(','))
            {
                var q1 = part.IndexOf('"');
                var q2 = part.LastIndexOf('"');
                if (q1 >= 0 && q2 > q1) list.Add(part.Substring(q1 + 1, q2 - q1 - 1));
            }
            return list;
        }
        /// <summary>
        /// Matches the quoted key case-insensitively. A match counts only when the next
        /// non-whitespace character is ':', so {"x":"gameId","gameId":"s"} skips the first
        /// occurrence and returns the second.
        /// </summary>
        static int FindKey(string json, string key)
        {
            var needle = "\"" + key + "\"";
            int from = 0;
            while (true)
            {
                var idx = json.IndexOf(needle, from, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) return -1;
                var after = idx + needle.Length;
                var probe = after;
                // 跳过空白后必须是 ':' 才算键
                while (probe < json.Length && (json[probe] == ' ' || json[probe] == '\t' || json[probe] == '\r' || json[probe] == '\n')) probe++;
                if (probe < json.Length && json[probe] == ':') return idx;
                from = idx + 1;
            }
        }
    }
}
