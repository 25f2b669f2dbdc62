/*
 * Loads modular asset bundles on demand by path and registers their part and skin definitions with
 * the modular workshop manager. The sync and async paths share two static collections: the set of
 * paths whose async load is in progress, and a map from path to loaded bundle that marks a path as
 * registered. A bundle is recorded in the map only after its definitions were registered, so
 * "registered" means the definitions are in place. Both public entry points pass an error callback
 * that logs the exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Cyneno.ModulWorkshopOptimizer.Common;
using Sodalite.Utilities;
using UnityEngine;

namespace Cyneno.ModulWorkshopOptimizer.Core;

internal static class ModularBundlesLoader
{
    private const string LogPrefix = "[BundleLoader]";

    /// <summary>
    /// A path is added here when async loading starts. It is removed again when that load ends
    /// without registering the bundle, so callers waiting on it go on.
    /// </summary>
    private static readonly HashSet<string> LoadingStartedBundlePaths = new();
    /// <summary>
    /// Maps a bundle path to its loaded bundle. A key here is what IsBundleRegistered checks, and
    /// no code in this class removes entries.
    /// </summary>
    private static readonly Dictionary<string, AssetBundle> PathToLoadedBundleDic = new();

    public static bool IsBundleRegistered(string fullPath) => PathToLoadedBundleDic.ContainsKey(fullPath);

    /// <summary>
    /// Loads the listed bundles one after another on the calling thread, in list order.
    /// </summary>
    public static void EnsureBundlesAreLoaded(List<string> bundlePaths)
    {
        Plugin.ExceptionCatcher.Run(() =>
        {
            // The whole loop runs in one callback, so a throw on one path ends the loop and later
            // paths are not tried on this call.
            foreach (string path in bundlePaths)
            {
                LoadAndRegisterBundle(path);
            }
        }, e => 
        {
            Plugin.Log.LogError($"Exception when trying to load and register modular bundles: {e.ToString()}");
        });
    }
    
    /// <summary>
    /// Coroutine that handles the paths one at a time, in order, finishing each before starting the
    /// next. Each path gets its own error callback.
    /// </summary>
    public static IEnumerator EnsureBundlesAreLoadedAndRegisteredAsync(List<string> bundlePaths)
    {
        foreach (string path in bundlePaths)
        {
            yield return SodaliteUtils.TryCatch(LoadAndRegisterBundleAsync(path), e => 
            {
                Plugin.Log.LogError($"Exception when trying to async load and register modular bundles: {e.ToString()}");
            });
        }
    }

    private static void LoadAndRegisterBundle(string bundlePath)
    {
        // Already registered paths return early, so repeated calls load a bundle once.
        if (IsBundleRegistered(bundlePath))
            return;

        // A path claimed by an async load is left to that coroutine; this call returns without
        // waiting, so the bundle may not be registered yet.
        if (LoadingStartedBundlePaths.Contains(bundlePath))
            return;
        
        Plugin.Log.LogMessage($"{LogPrefix} On-demand SYNC loading modular bundle: {bundlePath}");

        if (!File.Exists(bundlePath))
        {
            Plugin.Log.LogWarning($"{LogPrefix} Bundle file does not exist: {bundlePath}");
            return;
        }

        // A null result is logged and the path stays unregistered, so a later call tries again.
        AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
        if (bundle == null)
        {
            Plugin.Log.LogError($"{LogPrefix} Failed to load bundle from file: {bundlePath}");
            return;
        }

        // Definitions are registered before the path is recorded, so a throw during registration
        // leaves the path unregistered.
        ModularWorkshopRegisterer.RegisterDefinitionsFromBundle(bundle.LoadAllAssets());
        PathToLoadedBundleDic[bundlePath] = bundle;
    }
    
    /// <summary>
    /// Coroutine counterpart of LoadAndRegisterBundle. It claims the path in
    /// LoadingStartedBundlePaths so that concurrent coroutines for the same path wait instead of
    /// loading it twice.
    /// </summary>
    private static IEnumerator LoadAndRegisterBundleAsync(string bundlePath)
    {
        if (IsBundleRegistered(bundlePath))
            yield break;

        // Only the first caller does the load. Later callers wait each frame until the path is
        // registered, or until the first load has ended without registering it.
        bool isFirst = LoadingStartedBundlePaths.Add(bundlePath);
        if (!isFirst)
        {
            // The wait ends on success or failure alike, so a waiter must check IsBundleRegistered
            // to know which one happened.
            while (!IsBundleRegistered(bundlePath) && LoadingStartedBundlePaths.Contains(bundlePath))
            {
                yield return null;
            }
            yield break;
        }

        try
        {
            Plugin.Log.LogMessage($"{LogPrefix} On-demand async loading modular bundle: {bundlePath}");

            if (!File.Exists(bundlePath))
            {
                Plugin.Log.LogWarning($"{LogPrefix} Bundle file does not exist: {bundlePath}");
                yield break;
            }

            AssetBundleCreateRequest? bundleRequest = AssetBundle.LoadFromFileAsync(bundlePath);
            // Yielding the request suspends the coroutine until Unity has finished reading the
            // bundle.
            yield return bundleRequest;

            AssetBundle? bundle = bundleRequest?.assetBundle;
            if (bundle == null)
            {
                Plugin.Log.LogError($"{LogPrefix} Failed to async load bundle from file: {bundlePath}");
                yield break;
            }

            // The assets are loaded asynchronously too; allAssets holds them once the request
            // completes.
            AssetBundleRequest? assets = bundle.LoadAllAssetsAsync();
            yield return assets;

            ModularWorkshopRegisterer.RegisterDefinitionsFromBundle(assets?.allAssets);
            // With the path registered, the finally block keeps it in LoadingStartedBundlePaths.
            PathToLoadedBundleDic[bundlePath] = bundle;
        }
        finally
        {
            // An early exit or a throw ends the load unregistered.
            if (!IsBundleRegistered(bundlePath))
                LoadingStartedBundlePaths.Remove(bundlePath);
        }
    }
}
