/*
 * Checks three things. Instantiating modular items from preloaded bundles must set up their parts
 * and skins. The registerer must merge definitions that share a group. An item must still be set
 * up when a bundle file is gone. Each test begins with Host.Start, so dictionaries and log output
 * from earlier tests are cleared.
 */
using System.Linq;
using Cyneno.ModulWorkshopOptimizer.Core;
using ModularWorkshop;
using UnityEngine;
using Xunit;

namespace Cyneno.ModulWorkshopOptimizer.Tests;

public class ModularObjectPatcherTests
{
    [Fact]
    public void Instantiate_LoadsEachNeededBundleOnce_AndTheItemFindsItsPartsAndSkins()
    {
        Host.Start();
        Host.Preload();
        GameObject gun = Object.Instantiate(Host.Item("ExampleGun").GetGameObject());
        GameObject light = Object.Instantiate(Host.Item("ExampleLight").GetGameObject());
        // A second gun after the light adds no SYNC load message: the assertion below expects 2
        // for all three instantiations.
        Object.Instantiate(Host.Item("ExampleGun").GetGameObject());

        Assert.Equal(2, Host.Count("On-demand SYNC loading modular bundle"));
        Assert.Equal("Matte black", gun.GetComponent<IModularWeapon>()!.GetModularFVRFireArm().CurrentSkin);
        Assert.Equal("StockA", Host.StockPoint(gun).CurrentPart?.name);
        Assert.Equal("Tan", Host.StockPoint(gun).CurrentSkin);
        Assert.Equal("StockB", light.GetComponent<ModularFVRPhysicalObject>()!.ModularWeaponPartsAttachmentPoints[0].CurrentPart?.name);
        Assert.Equal("Matte black", light.GetComponent<ReceiverSkinSystem>()!.CurrentSkin);
    }

    [Fact]
    public void Registerer_MergesASplitGroupAndSkins_AndFallsBackToIDsForEmptyNames()
    {
        Host.Start();
        var first = new ModularWorkshopPartsDefinition { ModularPartsGroupID = "G", ModularPrefabs = { new GameObject("A") } };
        var second = new ModularWorkshopPartsDefinition { ModularPartsGroupID = "G", DisplayName = "Other", ModularPrefabs = { new GameObject("B") } };
        var skins = new ModularWorkshopSkinsDefinition { ModularPartsGroupID = "G", PartName = "A", SkinDefinitions = { new() { ModularSkinID = "Red" } } };
        var moreSkins = new ModularWorkshopSkinsDefinition { ModularPartsGroupID = "G", PartName = "A", SkinDefinitions = { new() { ModularSkinID = "Blue", DisplayName = "Deep blue" } } };
        ModularWorkshopRegisterer.RegisterDefinitionsFromBundle([first, skins]);
        // The second call repeats first and skins and adds second and moreSkins for the same group
        // and part; the assertions below show the repeats are not added twice.
        ModularWorkshopRegisterer.RegisterDefinitionsFromBundle([second, first, moreSkins, skins]);

        ModularWorkshopPartsDefinition group = ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary["G"];
        // The first definition registered stays as the dictionary entry and later ones are merged
        // into it, so second's display name Other is not taken.
        Assert.Same(first, group);
        // first has no DisplayName, so the group ID G is used.
        Assert.Equal("G", group.DisplayName);
        Assert.Equal(["A", "B"], group.ModularPrefabs.Select(p => p.name));
        // Skins are keyed by group and part, as G/A. Red has no display name and falls back to its
        // ID, while Blue keeps Deep blue.
        Assert.Equal(["Red", "Deep blue"], ModularWorkshopManager.ModularWorkshopSkinsDictionary["G/A"].SkinDefinitions.Select(s => s.DisplayName));
    }

    [Fact]
    public void Instantiate_WithABundleFileGone_LogsItMissingAndStillSetsUpTheItem()
    {
        Host.Start();
        Host.PreloadWithStocksBundleGone();
        GameObject gun = Object.Instantiate(Host.Item("ExampleGun").GetGameObject());

        // The message carries the full path of the deleted copy.
        Assert.Contains("Bundle file does not exist: " + Host.Bundle("gone_stocks"), Host.Log);
        // No stock part is attached, yet the receiver skin is still applied.
        Assert.Null(Host.StockPoint(gun).CurrentPart);
        Assert.Equal("Matte black", gun.GetComponent<IModularWeapon>()!.GetModularFVRFireArm().CurrentSkin);
    }
}
