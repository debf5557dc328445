using UnityEngine;

namespace SelneRo.MiniGame
{
    /// <summary>
    /// 平台 AB 加载。
    /// </summary>
    public static class MiniGamePlatform
    {
        public const string Name =
#if UNITY_WEBGL && !UNITY_EDITOR
            "webgl";
#else
            "pc";
#endif

        /// <summary>直读 AB 包，返回 null 表示加载失败。</summary>
        public static AssetBundle LoadAssetBundle(string localPath)
        {
            return AssetBundle.LoadFromFile(localPath);
        }
    }
}
