/*
 * Checks that the plugin's config file and bundle cache persist across simulated starts. Each
 * Host.Start stands for a separate game launch. Files in the temp game folder outlive each start,
 * while in-memory state is cleared. Later assertions therefore see only what was read back from
 * disk.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using Cyneno.ModulWorkshopOptimizer.Core;
using Xunit;

namespace Cyneno.ModulWorkshopOptimizer.Tests;

public class StartupCachingTests
{
    /// <summary>
    /// Counts cache entries as occurrences of the quoted BundlePath key in the raw file text,
    /// without parsing it.
    /// </summary>
    private static int CachedBundleCount() => Regex.Matches(File.ReadAllText(Host.CacheFile), "\"BundlePath\"").Count;

    [Fact]
    public void Start_WritesDefaultConfig_AndTakesAChangedValueNextStart()
    {
        string config = Path.Combine(Paths.ConfigPath, "ModulWorkshopOptimizer.cfg");
        // Deleted first, so Start has to write the file with its defaults.
        File.Delete(config);
        Host.Start();
        string text = File.ReadAllText(config);
        Assert.Contains("Disable async loading = false", text);
        Assert.Contains("Optimize RAM after caching = true", text);
        Assert.Contains("Prevent loading modul assets while in main menu = true", text);

        File.WriteAllText(config, text.Replace("Disable async loading = false", "Disable async loading = true"));
        Host.Start();
        // Removed before the assertion, so later tests start from defaults even if this check
        // fails.
        File.Delete(config);
        Assert.True(PluginConfig.ForceSynchronousLoading.Value);
    }

    [Fact]
    public void Preload_CachesModularBundles_AndNextStartRegistersThemFromCache()
    {
        // Without a cache file, every modular bundle has to be inspected and cached anew.
        File.Delete(Host.CacheFile);
        Host.Start();
        Host.Preload();
        Assert.Equal(2, Host.Count("Registered and cached metadata for new modular bundle"));
        Assert.Contains("Preloaded 4 assets from 'items'", Host.Log);
        Assert.Equal(3, CachedBundleCount());

        Host.Start();
        Host.Preload();
        Assert.Equal(2, Host.Count("Registered cached metadata for modular bundle"));
        Assert.DoesNotContain("Unloading bundle", Host.Log); // no bundle was opened to inspect it
        Assert.Contains("Preloaded 4 assets from 'items'", Host.Log);
        // After a start from the cache, the group ID and the skin path each map to the bundle path
        // in the copied folder.
        Assert.Equal([Host.Bundle("modul_stocks")], ModularBundlesMetadataRepository.GroupIDToBundlesDic["ExampleStocks"]);
        Assert.Equal([Host.Bundle("modul_skins")], ModularBundlesMetadataRepository.SkinPathToBundlesDic["ExampleGun/Receiver"]);
    }

    [Fact]
    public void Cache_ReinspectsAChangedBundle_AndIgnoresACorruptFile()
    {
        Host.Start();
        Host.Preload();
        // An hour-later write time makes the file look changed, so only modul_stocks is inspected
        // again while modul_skins comes from the cache.
        File.SetLastWriteTimeUtc(Host.Bundle("modul_stocks"), DateTime.UtcNow.AddHours(1));
        Host.Start();
        Host.Preload();
        Assert.Contains("Registered and cached metadata for new modular bundle 'modul_stocks'", Host.Log);
        Assert.Contains("Registered cached metadata for modular bundle 'modul_skins'", Host.Log);

        // A malformed cache is reported, and then both modular bundles are inspected again and
        // three entries are written back.
        File.WriteAllText(Host.CacheFile, "{ not json");
        Host.Start();
        Assert.Contains("Failed to load cache", Host.Log);
        Host.Preload();
        Assert.Equal(2, Host.Count("Registered and cached metadata for new modular bundle"));
        Assert.Equal(3, CachedBundleCount());
    }
}
