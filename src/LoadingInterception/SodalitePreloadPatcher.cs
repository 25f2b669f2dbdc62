/*
 * Intercepts Sodalite's PreloadAllAssets so that mod bundles are inspected once and remembered
 * instead of always being preloaded. For an existing bundle file it checks the disk cache first. A
 * known non-modular bundle goes on to the normal preload. A known modular bundle is not preloaded;
 * only its group IDs and skin keys are recorded for on-demand loading. An unknown bundle is opened
 * once to read its definitions and the result is cached. If that fails, or the path cannot be
 * resolved, the original method runs.
 */
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Sodalite.Api;
using UnityEngine;
using ModularWorkshop;
using Cyneno.ModulWorkshopOptimizer.Core;

namespace Cyneno.ModulWorkshopOptimizer.LoadingInterception;

[HarmonyPatch(typeof(GameAPI))]
internal static class SodalitePreloadPatcher
{
    [HarmonyPatch(nameof(GameAPI.PreloadAllAssets))]
    [HarmonyPrefix]
    private static bool PreloadAllAssets_Prefix(string assetBundle)
    {
        if (string.IsNullOrEmpty(assetBundle))
            return true;

        // We use this function to preload important vanilla stuff, but we only want to preload mod stuff that we care about
        string fullPath;
        string bundleName;
        try
        {
            fullPath = Path.GetFullPath(assetBundle);

            // Missing files are left to the original method.
            if (!File.Exists(fullPath))
                return true;

            bundleName = Path.GetFileName(assetBundle);
        }
        catch
        {
            return true;
        }
        
        CachedBundleDto? cachedData = BundleCacheRepository.TryGetCachedBundleData(fullPath);
        if (cachedData != null)
        {
            if (!cachedData.IsModularBundle)
                return true;

            ModularBundlesMetadataRepository.SaveModularBundleMetadata(fullPath, cachedData.GroupIDs, cachedData.SkinPaths);
            Plugin.Log.LogInfo($"Registered cached metadata for modular bundle '{bundleName}': {cachedData.GroupIDs.Count} part groups, {cachedData.SkinPaths.Count} skins");
            return false; // No need to load
        }

        // No cache entry, we have to load the bundle and check its contents
        AssetBundle? bundle = null;
        ModularWorkshopPartsDefinition[] partDefinitions;
        ModularWorkshopSkinsDefinition[] skinDefinitions;
        try
        {
            // A null result from LoadFromFile makes the next call throw, which leads to the catch
            // below.
            bundle = AssetBundle.LoadFromFile(fullPath);
            partDefinitions = bundle.LoadAllAssets<ModularWorkshopPartsDefinition>();
            skinDefinitions = bundle.LoadAllAssets<ModularWorkshopSkinsDefinition>();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Failed to inspect bundle for caching '{fullPath}': {e.Message}");
            // Ensure bundle is disposed if load started but fetching failed
            if (bundle != null)
                UnloadFromRAM(bundle, bundleName);
            return true;
        }

        // Not a modular bundle
        if (partDefinitions.Length == 0 && skinDefinitions.Length == 0)
        {
            // The non-modular result is cached so later starts skip inspection. The bundle is
            // unloaded before the original preload loads it again.
            BundleCacheRepository.CacheBundle(fullPath, false, groupIds: null, skinPaths: null);
            UnloadFromRAM(bundle, bundleName);
            return true;
        }

        // Modular bundle, cache its metadata
        List<string> groupIds = new();
        foreach (var pd in partDefinitions)
        {
            // Null definitions and empty IDs are dropped, and each group ID is listed once.
            if (pd != null && !string.IsNullOrEmpty(pd.ModularPartsGroupID) && !groupIds.Contains(pd.ModularPartsGroupID))
                groupIds.Add(pd.ModularPartsGroupID);
        }

        List<string> skinPaths = new();
        foreach (var sd in skinDefinitions)
        {
            // Skin definitions marked as automatically created give no skin key.
            if (sd != null && !sd.AutomaticallyCreated)
            {
                string skinKey = sd.ModularPartsGroupID + "/" + sd.PartName;
                if (!skinPaths.Contains(skinKey))
                    skinPaths.Add(skinKey);
            }
        }
        
        // Cached before recording, so on the next start this bundle is served from the cache
        // without being loaded.
        BundleCacheRepository.CacheBundle(fullPath, true, groupIds, skinPaths);
        ModularBundlesMetadataRepository.SaveModularBundleMetadata(fullPath, groupIds, skinPaths);
        Plugin.Log.LogInfo($"Registered and cached metadata for new modular bundle '{bundleName}': {groupIds.Count} part groups, {skinPaths.Count} skins");

        // When the option is off the bundle stays loaded, although no reference to it is kept
        // here.
        if (PluginConfig.OptimizeRamAfterCaching.Value)
        {
            UnloadFromRAM(bundle, bundleName);
        }
        else
        {
            Plugin.Log.LogInfo($"RAM optimization after caching is disabled! Bundle '{bundleName}' will remain loaded in RAM.");
        }
        return false;
    }

    private static void UnloadFromRAM(AssetBundle bundle, string bundleName)
    {
        Plugin.Log.LogInfo($"Unloading bundle '{bundleName}' from RAM...");
        // This also destroys every asset loaded from the bundle, including the definitions read
        // above; only the copied ID strings survive.
        bundle.Unload(unloadAllLoadedObjects: true);
    }
}
