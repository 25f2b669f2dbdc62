/*
 * Plugin entry point for the h3vr.exe process. It requires Sodalite and the modular workshop
 * manager as hard dependencies. Awake sets up logging and then the config. Then, inside the
 * exception catcher, it loads the bundle cache before applying the three Harmony patch classes, so
 * the preload patch can use cached entries as soon as it is active.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Cyneno.ModulWorkshopOptimizer.Common;
using Cyneno.ModulWorkshopOptimizer.Core.Patches;
using Cyneno.ModulWorkshopOptimizer.LoadingInterception;

namespace Cyneno.ModulWorkshopOptimizer;

[BepInProcess("h3vr.exe")]
[BepInDependency("nrgill28.Sodalite", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("h3vr.cityrobo.ModularWorkshopManager", BepInDependency.DependencyFlags.HardDependency)]
[BepInPlugin(Id, "ModulWorkshop_Optimizer", "0.3.1")]
public class Plugin : BaseUnityPlugin
{
    internal static ManualLogSource Log = null!;
    /// <summary>
    /// Set in Awake; the bundle loader runs its synchronous loads through it.
    /// </summary>
    internal static ExceptionCatcher ExceptionCatcher = null!;

    public const string Id = "00.Cyneno.ModulWorkshopOptimizer";
    public static string Name => "ModulWorkshop_Optimizer";
    public static string Version => "0.3.1";

    private void Awake()
    {
        Log = Logger;
        ExceptionCatcher = new ExceptionCatcher(Log);

        PluginConfig.Init(Info);

        ExceptionCatcher.Run(() =>
        {
            BundleCacheRepository.Init();

            Harmony.CreateAndPatchAll(typeof(AnvilLoadingPatcher));
            Harmony.CreateAndPatchAll(typeof(SodalitePreloadPatcher));
            Harmony.CreateAndPatchAll(typeof(ModularObjectPatcher));
        });
    }
}
