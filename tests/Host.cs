/*
 * Sets up a throwaway game folder and simulates game starts in it. The static constructor copies
 * the example bundles from the build output into a unique temp folder and makes that folder the
 * working directory. It also points BepInEx's config and cache paths into the folder and redirects
 * console output into a buffer, which Log and Count read. Start clears the static state left by
 * the previous test, loads the main menu, clears the log and creates the plugin. Preload then
 * passes bundle paths to the game's preload API. The assembly disables test parallelization
 * because every test shares this state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using Cyneno.ModulWorkshopOptimizer.Core;
using Cyneno.ModulWorkshopOptimizer.LoadingInterception;
using FistVR;
using HarmonyLib;
using ModularWorkshop;
using Sodalite.Api;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyneno.ModulWorkshopOptimizer.Tests;

/// <summary>
/// Does the host's part as example/ does, on a copy of the example's game folder, with the console
/// log captured.
/// </summary>
internal static class Host
{
    /// <summary>
    /// Made once per test process; the GUID keeps separate runs in separate folders.
    /// </summary>
    private static readonly string Game = Path.Combine(Path.GetTempPath(), "mwo-tests-" + Guid.NewGuid());
    private static readonly StringWriter Output = new();

    static Host()
    {
        Directory.CreateDirectory(Path.Combine(Game, "bundles"));
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "game", "bundles")))
            File.Copy(file, Bundle(Path.GetFileName(file)));
        // Relative paths now resolve inside the copy.
        Directory.SetCurrentDirectory(Game);
        Paths.ConfigPath = Path.Combine(Game, "BepInEx", "config");
        Paths.CachePath = Path.Combine(Game, "BepInEx", "cache");
        Directory.CreateDirectory(Paths.CachePath);
        // From here on, everything written to Console goes into Output, which Log returns.
        Console.SetOut(Output);
    }

    public static string CacheFile => Path.Combine(Paths.CachePath, "Cyneno.ModulWorkshopOptimizer.cache");
    public static string Log => Output.ToString();

    public static string Bundle(string name) => Path.Combine(Game, "bundles", name);

    /// <summary>
    /// Regex.Escape matches the text literally, so Count("On-demand async loading") counts every
    /// message that starts that way, whatever follows.
    /// </summary>
    public static int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;

    /// <summary>A new start of the game: fresh state, then the plugin created as the chainloader does.</summary>
    public static void Start()
    {
        // With no id, UnpatchAll removes patches from every owner, so the plugin created below
        // patches methods from a clean state.
        new Harmony("tests").UnpatchAll();
        foreach (Type type in new[] { typeof(ModularBundlesLoader), typeof(ModularBundlesMetadataRepository), typeof(ModularWorkshopManager) })
        {
            // Empties each static field whose type has a public Clear method; the null-conditional
            // skips fields whose type has none.
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                field.FieldType.GetMethod("Clear")?.Invoke(field.GetValue(null), null);
        }
        // Replaces the in-memory cache with an empty CacheDto, so nothing carries over from the
        // previous start.
        typeof(BundleCacheRepository).GetField("_cache", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, new CacheDto());
        SceneManager.LoadScene("MainMenu3");
        // Cleared after the scene load, so Log holds only output from the plugin's creation
        // onward.
        Output.GetStringBuilder().Clear();
        new GameObject("BepInEx_Manager").AddComponent(typeof(Plugin));
    }

    public static void Preload(params string[] bundles)
    {
        // With no arguments, every file in the copied bundles folder is preloaded; otherwise each
        // name is mapped to its path in that folder.
        foreach (string bundle in bundles.Length > 0 ? bundles.Select(Bundle) : Directory.GetFiles(Path.Combine(Game, "bundles")))
            GameAPI.PreloadAllAssets(bundle);
    }

    /// <summary>Preloads a copy of the stocks bundle in its place, then deletes the copy's file.</summary>
    public static void PreloadWithStocksBundleGone()
    {
        // Overwrite is true, so a copy left by an earlier test is replaced.
        File.Copy(Bundle("modul_stocks"), Bundle("gone_stocks"), true);
        Preload("gone_stocks", "modul_skins", "items");
        // Deleted only after Preload, so the game knows the bundle while its file no longer
        // exists.
        File.Delete(Bundle("gone_stocks"));
    }

    /// <summary>
    /// Single throws unless exactly one item in the bundle has this ID.
    /// </summary>
    public static FVRObject Item(string itemID) =>
        AssetBundle.LoadFromFile(Bundle("items")).LoadAllAssets<FVRObject>().Single(o => o.ItemID == itemID);

    public static ModularWeaponPartsAttachmentPoint StockPoint(GameObject gun) =>
        gun.GetComponent<IModularWeapon>()!.GetModularFVRFireArm().ModularWeaponPartsAttachmentPoints[0];
}
