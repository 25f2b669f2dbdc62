// Stand-in for the Sodalite plugin: preloading a bundle, the TryCatch coroutine wrapper and the
// in-game settings panel (which here only keeps the registered files).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;

namespace Sodalite.Api
{
    public static class GameAPI
    {
        private static readonly List<UnityEngine.Object> PreloadedAssets = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PreloadAllAssets(string assetBundle)
        {
            UnityEngine.Object[] assets = UnityEngine.AssetBundle.LoadFromFile(assetBundle)!.LoadAllAssets();
            PreloadedAssets.AddRange(assets);
            Console.WriteLine($"[Info   :  Sodalite] Preloaded {assets.Length} assets from '{Path.GetFileName(assetBundle)}'");
        }
    }
}

namespace Sodalite.Utilities
{
    public static class SodaliteUtils
    {
        public static IEnumerator TryCatch(this IEnumerator routine, Action<Exception> handler)
        {
            while (true)
            {
                try
                {
                    if (!routine.MoveNext())
                        break;
                }
                catch (Exception e)
                {
                    handler(e);
                    break;
                }
                yield return routine.Current;
            }
        }
    }
}

namespace Sodalite.ModPanel
{
    public static class UniversalModPanel
    {
        private static readonly Dictionary<string, ConfigFile> Registered = new();

        public static void RegisterPluginSettings(PluginInfo plugin, ConfigFile file) => Registered[plugin.Metadata.GUID] = file;
    }
}
