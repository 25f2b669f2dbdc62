/*
 * Creates the plugin's own config file in BepInEx's config folder, binds three options in the
 * General section and registers them with Sodalite's mod panel. Init must run before any option is
 * read, because the entries are null until they are bound.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Sodalite.ModPanel;

namespace Cyneno.ModulWorkshopOptimizer;

internal static class PluginConfig
{
    public static ConfigEntry<bool> ForceSynchronousLoading = null!;
    public static ConfigEntry<bool> OptimizeRamAfterCaching = null!;
    public static ConfigEntry<bool> PreventLoadingModulAssetsInMainMenu = null!;

    private const string ConfigFileName = "ModulWorkshopOptimizer.cfg";
    private static ConfigFile _configFile = null!;

    public static void Init(PluginInfo pluginInfo)
    {
        // With saveOnInit the file is written when it is created, so a fresh install gets the
        // defaults on disk.
        _configFile = new ConfigFile(Path.Combine(Paths.ConfigPath, ConfigFileName), saveOnInit: true);
        BindFields();
        UniversalModPanel.RegisterPluginSettings(pluginInfo, _configFile);
    }

    private static void BindFields()
    {
        ForceSynchronousLoading = _configFile.Bind(
            "General",
            "Disable async loading",
            defaultValue: false,
            "(!) Forces the mod to always use synchronous loading, which is less invasive, but will FREEZE THE GAME whenever modular parts are loading in! You should only enable this setting if you're having issues with spawning.");

        // Read by the preload patch after a new modular bundle is cached; when false, the
        // inspected bundle stays loaded.
        OptimizeRamAfterCaching = _configFile.Bind(
            "General",
            "Optimize RAM after caching",
            defaultValue: true,
            "(!) Having this enabled can cause instability on Linux/Proton! When enabled, modular parts will be unloaded from memory after being cached. Caching is done during game startup and only needs to be done once for every installed mod.");

        // Read by LoadingUtils together with the active scene name to decide whether async part
        // loading is skipped.
        PreventLoadingModulAssetsInMainMenu = _configFile.Bind(
            "General",
            "Prevent loading modul assets while in main menu",
            defaultValue: true,
            "Mods like MagazinePatcher might load objects in the main menu for caching. Having this enabled will prevent modular parts from being loaded alongside them, which saves RAM. You shouldn't need to disable this.");
    }
}
