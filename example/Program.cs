// The host's part, on the game folder given first on the command line: BepInEx starts the plugin,
// the mods preload their bundles, then the game sets up items, as the second argument says:
// "instantiate" instantiates a modular gun (twice) and a modular physical object from their
// prefabs; "spawn" loads the gun's prefab in the main menu, as a mod caching prefabs does, then
// loads another scene and spawns the gun twice in one frame through Anvil.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Cyneno.ModulWorkshopOptimizer;
using FistVR;
using ModularWorkshop;
using Sodalite.Api;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

string game = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("example", "game"));
string mode = args.Length > 1 ? args[1] : "instantiate";
Directory.SetCurrentDirectory(game);

// BepInEx
Paths.ConfigPath = Path.Combine(game, "BepInEx", "config");
Paths.CachePath = Path.Combine(game, "BepInEx", "cache");
Directory.CreateDirectory(Paths.CachePath);
new GameObject("BepInEx_Manager").AddComponent(typeof(Plugin));

// The mods' preload bundles
foreach (string bundle in Directory.GetFiles("bundles").OrderBy(f => f))
    GameAPI.PreloadAllAssets(bundle);

// The game
Dictionary<string, FVRObject> items = AssetBundle.LoadFromFile(Path.Combine("bundles", "items")).LoadAllAssets<FVRObject>().ToDictionary(o => o.ItemID);
if (mode == "spawn")
{
    AnvilManager.Run(LoadPrefab(items["ExampleGun"]));
    EngineLoop.RunUntilIdle();
    Console.WriteLine($"In {SceneManager.GetActiveScene().name}: {ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary.Count} part groups registered after loading the prefab");

    SceneManager.LoadScene("IndoorRange");
    AnvilManager.Run(Spawn(items["ExampleGun"]));
    AnvilManager.Run(Spawn(items["ExampleGun"]));
    EngineLoop.RunUntilIdle();
}
else
{
    foreach (string id in new[] { "ExampleGun", "ExampleLight", "ExampleGun" })
        Print(Object.Instantiate(items[id].GetGameObject()));
}

Console.WriteLine("ModularWorkshopManager holds:");
foreach (var (id, group) in ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary)
    Console.WriteLine($"  part group {id} \"{group.DisplayName}\": {string.Join(", ", group.ModularPrefabs.Select(p => p.name))}");
foreach (var (path, skins) in ModularWorkshopManager.ModularWorkshopSkinsDictionary)
    Console.WriteLine($"  skins {path}: {string.Join(", ", skins.SkinDefinitions.Select(s => $"{s.ModularSkinID} \"{s.DisplayName}\""))}");

static IEnumerator LoadPrefab(FVRObject item)
{
    yield return item.GetGameObjectAsync();
}

static IEnumerator Spawn(FVRObject item)
{
    yield return item.GetGameObjectAsync();
    Print(Object.Instantiate(item.GetGameObject()));
}

static void Print(GameObject item)
{
    if (item.GetComponent<IModularWeapon>()?.GetModularFVRFireArm() is { } fireArm)
        PrintPoints(item.name, fireArm.CurrentSkin, fireArm.ModularWeaponPartsAttachmentPoints);
    if (item.GetComponent<ModularFVRPhysicalObject>() is { } modularObject)
        PrintPoints(item.name, modularObject.CurrentSkin, modularObject.ModularWeaponPartsAttachmentPoints);
    if (item.GetComponent<ReceiverSkinSystem>() is { } receiverSkinSystem)
        Console.WriteLine($"{item.name}: receiver skin system skin {receiverSkinSystem.CurrentSkin ?? "missing"}");
}

static void PrintPoints(string name, string? receiverSkin, ModularWeaponPartsAttachmentPoint[] points)
{
    Console.WriteLine($"{name}: receiver skin {receiverSkin ?? "missing"}");
    foreach (var point in points)
        Console.WriteLine($"  {point.ModularPartsGroupID}: part {point.CurrentPart?.name ?? "missing"}, skin {point.CurrentSkin ?? "missing"}");
}
