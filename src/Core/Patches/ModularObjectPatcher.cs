/*
 * Harmony prefixes on the Awake of modular fire arms, modular physical objects and receiver skin
 * systems, and on an attachment point's default-skin check, each ask
 * ModularBundlesMetadataRepository for the bundles that the component needs. They pass that list
 * to ModularBundlesLoader.EnsureBundlesAreLoaded before the original method runs its lookups. The
 * class keeps no state of its own. It covers setups that AnvilLoadingPatcher's asynchronous wait
 * skips, such as direct instantiation, forced synchronous loading or the main menu.
 */
using FistVR;
using HarmonyLib;
using ModularWorkshop;

namespace Cyneno.ModulWorkshopOptimizer.Core.Patches;

/// <summary>
/// Before ModularWorkshop looks a modular item up in its dictionaries, the bundles that the
/// metadata names for it are loaded and their definitions registered, synchronously.
/// </summary>
[HarmonyPatch]
internal static class ModularObjectPatcher
{
    /// <summary>
    /// Harmony fills the prefix's fireArm parameter with the patched method's argument of the same
    /// name, so renaming it would break the patch. Here __instance is the ModularFVRFireArm, not
    /// the fire arm component.
    /// </summary>
    [HarmonyPatch(typeof(ModularFVRFireArm), nameof(ModularFVRFireArm.Awake))]
    [HarmonyPrefix]
    private static void ModularFVRFireArm_Awake_Prefix(ModularFVRFireArm __instance, FVRFireArm fireArm)
    {
        ModularBundlesLoader.EnsureBundlesAreLoaded(ModularBundlesMetadataRepository.GetBundlesByFireArm(__instance, fireArm));
    }

    [HarmonyPatch(typeof(ModularFVRPhysicalObject), "Awake")]
    [HarmonyPrefix]
    private static void ModularFVRPhysicalObject_Awake_Prefix(ModularFVRPhysicalObject __instance)
    {
        ModularBundlesLoader.EnsureBundlesAreLoaded(ModularBundlesMetadataRepository.GetBundlesByObject(__instance));
    }

    [HarmonyPatch(typeof(ReceiverSkinSystem), "Awake")]
    [HarmonyPrefix]
    private static void ReceiverSkinSystem_Awake_Prefix(ReceiverSkinSystem __instance)
    {
        ModularBundlesLoader.EnsureBundlesAreLoaded(ModularBundlesMetadataRepository.GetBundlesByReceiverSkinSystem(__instance));
    }

    /// <summary>
    /// This prefix runs on every default-skin check, so the bundles looked up follow the part that
    /// the point has selected at that moment.
    /// </summary>
    [HarmonyPatch(typeof(ModularWeaponPartsAttachmentPoint), nameof(ModularWeaponPartsAttachmentPoint.CheckForDefaultSkin))]
    [HarmonyPrefix]
    private static void CheckForDefaultSkin_Prefix(ModularWeaponPartsAttachmentPoint __instance)
    {
        ModularBundlesLoader.EnsureBundlesAreLoaded(ModularBundlesMetadataRepository.GetBundlesByModularPart(__instance));
    }
}
