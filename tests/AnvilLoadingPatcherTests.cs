/*
 * Spawns items through AnvilManager coroutines in the folder that Host prepares, then checks in
 * the captured console log how modular bundles were loaded. Each test restarts the host and
 * preloads bundles before it spawns anything. SpawnGunTwiceInAScene loads a scene, queues two
 * spawns of the same item and runs the engine loop until idle, so the assertions see both
 * coroutines finished.
 */
using System.Collections;
using System.Collections.Generic;
using FistVR;
using ModularWorkshop;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Cyneno.ModulWorkshopOptimizer.Tests;

public class AnvilLoadingPatcherTests
{
    /// <summary>
    /// Holds the instances Spawn creates; xUnit builds a new class instance for each Fact, so each
    /// test starts with an empty list.
    /// </summary>
    private readonly List<GameObject> _spawned = new();

    /// <summary>The game's spawn routine; with instantiate false, a mod that only loads the prefab.</summary>
    private IEnumerator Spawn(FVRObject item, bool instantiate = true)
    {
        // The async load is awaited before the synchronous GetGameObject call reads the prefab.
        yield return item.GetGameObjectAsync();
        if (instantiate)
            _spawned.Add(Object.Instantiate(item.GetGameObject()));
    }

    private void SpawnGunTwiceInAScene()
    {
        SceneManager.LoadScene("IndoorRange");
        AnvilManager.Run(Spawn(Host.Item("ExampleGun")));
        AnvilManager.Run(Spawn(Host.Item("ExampleGun")));
        // RunUntilIdle must return true within its bound of 100; only then is the count of 2
        // checked.
        Assert.True(EngineLoop.RunUntilIdle(100));
        Assert.Equal(2, _spawned.Count);
    }

    [Fact]
    public void Spawn_WaitsUntilThePartsAreLoadedAsync()
    {
        Host.Start();
        Host.Preload();
        SpawnGunTwiceInAScene();

        Assert.Equal(2, Host.Count("On-demand async loading modular bundle"));
        Assert.Equal(0, Host.Count("SYNC"));
        Assert.All(_spawned, gun => Assert.Equal("StockA", Host.StockPoint(gun).CurrentPart?.name));
    }

    [Fact]
    public void LoadingAPrefabInTheMainMenu_LoadsNoParts()
    {
        Host.Start();
        Host.Preload();
        AnvilManager.Run(Spawn(Host.Item("ExampleGun"), instantiate: false));
        Assert.True(EngineLoop.RunUntilIdle(100));

        // Start leaves the main menu scene loaded, and no instance is made here, so the parts
        // group dictionary must stay empty.
        Assert.Empty(ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary);
    }

    [Fact]
    public void Spawn_WithAsyncLoadingDisabled_LoadsAtSetup()
    {
        Host.Start();
        // Set after Start creates the plugin but before Preload, so the value is already changed
        // when bundles are preloaded and spawned.
        PluginConfig.ForceSynchronousLoading.Value = true;
        Host.Preload();
        SpawnGunTwiceInAScene();

        Assert.Equal(0, Host.Count("On-demand async loading"));
        Assert.Equal(2, Host.Count("On-demand SYNC loading modular bundle"));
    }

    [Fact]
    public void TwoSpawnsWaitingOnAMissingBundleFile_BothFinish()
    {
        Host.Start();
        Host.PreloadWithStocksBundleGone();
        SpawnGunTwiceInAScene();

        // SpawnGunTwiceInAScene has already asserted that both spawns finished; the missing file
        // shows up only in the log.
        Assert.Contains("Bundle file does not exist", Host.Log);
    }
}
