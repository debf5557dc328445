// Stand-in for the game's server: publishes the rps mini game package into a CDN folder in the
// layout MiniGameDownloader reads. It holds no publisher key, so it writes no files.txt.sig.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using RPS.Client;
using RPS.Core;

namespace GameServer;

public static class Publisher
{
    public const string GameId = "rps";
    public const int Version = 1;
    public const string CodeAb = "rps_code.ab";
    public const string ResAb = "rps_res.ab";
    public const string UiPrefabPath = "Assets/MiniGames/RockPaperScissors/res/UI/Prefab/UI_RockPaperScissors.prefab";

    /// <summary>Writes {cdnRoot}/rps/1/pc/ and returns that folder, with a trailing slash.</summary>
    public static string Publish(string cdnRoot)
    {
        string dir = Path.Combine(Path.GetFullPath(cdnRoot), GameId, Version.ToString(), "pc") + "/";
        Directory.CreateDirectory(dir);
        var files = new Dictionary<string, byte[]>
        {
            [CodeAb] = Bundle(("RPS.Core.bytes", File.ReadAllBytes(typeof(RpsState).Assembly.Location)),
                              ("RPS.Client.bytes", File.ReadAllBytes(typeof(RpsGameClient).Assembly.Location))),
            [ResAb] = Bundle((UiPrefabPath, Array.Empty<byte>())),
        };
        var list = new StringBuilder();
        foreach (var (name, data) in files)
        {
            string md5 = Convert.ToHexStringLower(MD5.HashData(data));
            File.WriteAllBytes(dir + name, data);
            File.WriteAllBytes(dir + Path.GetFileNameWithoutExtension(name) + "_" + md5 + Path.GetExtension(name), data);
            list.Append($"{{'{name}', '{md5}', {data.Length}}},\n");
        }
        File.WriteAllText(dir + "files.txt", list.ToString());
        File.WriteAllText(dir + "game.json",
            $"{{\"gameId\": \"{GameId}\", \"version\": {Version}, \"clientEntryType\": \"RPS.Client.RpsGameClient\", " +
            $"\"coreDll\": \"RPS.Core\", \"clientDll\": \"RPS.Client\", \"codeAb\": \"{CodeAb}\", " +
            $"\"assets\": [\"{ResAb}\"], \"minFrameworkVersion\": 1}}\n");
        return dir;
    }

    // A stand-in asset bundle: a zip file, one entry an asset.
    static byte[] Bundle(params (string Name, byte[] Data)[] assets)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        {
            foreach (var (name, data) in assets)
            {
                using Stream s = zip.CreateEntry(name).Open();
                s.Write(data);
            }
        }
        return ms.ToArray();
    }
}
