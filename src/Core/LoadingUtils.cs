/*
 * Tells callers to skip async part loading only while the option is on and the MainMenu3 scene is
 * active.
 */
using UnityEngine.SceneManagement;

namespace Cyneno.ModulWorkshopOptimizer.Core;

internal static class LoadingUtils
{
    public static bool ShouldSkipAsyncPartLoadingBecauseOfMainMenu()
    {
        if (!PluginConfig.PreventLoadingModulAssetsInMainMenu.Value)
            return false;

        return SceneManager.GetActiveScene().name == "MainMenu3";
    }
}
