using System.Collections;
using System.Collections.Generic;
using FistVR;
using HarmonyLib;
using ModularWorkshop;
using UnityEngine;

namespace Cyneno.ModulWorkshopOptimizer.Core.Patches;

/// <summary>
/// While the game spawns an item through Anvil, the spawn waits after the prefab has loaded until
/// the bundles that its modular components need are loaded and registered, so the item's setup
/// finds everything and loads nothing synchronously.
/// </summary>
[HarmonyPatch(typeof(AnvilManager))]
internal static class AnvilLoadingPatcher
{
    [HarmonyPatch(nameof(AnvilManager.Run))]
    [HarmonyPrefix]
    private static void Run_Prefix(ref IEnumerator routine)
    {
        // With async loading disabled the setup-time patches load the bundles; in the main menu
        // prefabs are only inspected, so no parts are loaded with them.
        if (PluginConfig.ForceSynchronousLoading.Value || LoadingUtils.ShouldSkipAsyncPartLoadingBecauseOfMainMenu())
            return;

        routine = WaitForModularBundles(routine);
    }

    private static IEnumerator WaitForModularBundles(IEnumerator routine)
    {
        while (routine.MoveNext())
        {
            object current = routine.Current;
            yield return current;

            if (current is AnvilCallback<GameObject> callback)
                yield return ModularBundlesLoader.EnsureBundlesAreLoadedAndRegisteredAsync(GetBundlesByPrefab(callback.Result));
        }
    }

    private static List<string> GetBundlesByPrefab(GameObject prefab)
    {
        List<string> result = new();

        if (prefab.GetComponent<IModularWeapon>() is FVRFireArm fireArm and IModularWeapon modularWeapon)
        {
            ModularFVRFireArm modularFireArm = modularWeapon.GetModularFVRFireArm();
            result.AddRange(ModularBundlesMetadataRepository.GetBundlesByFireArm(modularFireArm, fireArm));
            result.AddRange(ModularBundlesMetadataRepository.GetNestedBundlesInFireArm(modularFireArm));
        }

        if (prefab.GetComponent<ModularFVRPhysicalObject>() is { } modularObject)
        {
            result.AddRange(ModularBundlesMetadataRepository.GetBundlesByObject(modularObject));
            result.AddRange(ModularBundlesMetadataRepository.GetNestedBundlesInObject(modularObject));
        }

        if (prefab.GetComponent<ReceiverSkinSystem>() is { } receiverSkinSystem)
            result.AddRange(ModularBundlesMetadataRepository.GetBundlesByReceiverSkinSystem(receiverSkinSystem));

        return result;
    }
}
