/*
 * Keeps in memory which bundle files supply which part groups and which skins, and answers which
 * bundles an object or part needs. Each bundle's full path is stored under every non-empty group
 * ID and skin key that the bundle declares. The lookups combine bundles found by an object's skin
 * path with bundles found by its attachment point keys or their skin paths. Nothing removes
 * repeats across lookups, so a result list can hold the same path more than once. When an object
 * has no skin path, its item ID plus "/Receiver" is used instead.
 */
using System.Collections.Generic;
using System.IO;
using FistVR;
using ModularWorkshop;
using Cyneno.ModulWorkshopOptimizer.Common;
using UnityEngine;

namespace Cyneno.ModulWorkshopOptimizer.Core;

internal static class ModularBundlesMetadataRepository
{
    /// <summary>
    /// Maps a group ID to the full paths of the bundles that define parts for that group.
    /// </summary>
    public static readonly Dictionary<string, List<string>> GroupIDToBundlesDic = new();
    /// <summary>
    /// Maps a skin key (group ID and part name joined by a slash, or an item ID plus "/Receiver")
    /// to the full paths of the bundles that define those skins.
    /// </summary>
    public static readonly Dictionary<string, List<string>> SkinPathToBundlesDic = new();

    /// <summary>
    /// Called by the preload patch for each modular bundle, whether its data came from the cache or
    /// from inspection. Null or empty IDs and paths are skipped.
    /// </summary>
    public static void SaveModularBundleMetadata(string bundlePath, IEnumerable<string> groupIDs, IEnumerable<string> skinPaths)
    {
        // Normalized so that stored paths have the same form as the full paths used by the cache
        // and the loader.
        string fullPath = Path.GetFullPath(bundlePath);

        foreach (string groupID in groupIDs)
        {
            if (string.IsNullOrEmpty(groupID))
                continue;

            GroupIDToBundlesDic
                .GetOrCreateDefault(groupID)
                .AddIfUnique(fullPath);
        }

        foreach (string skinPath in skinPaths)
        {
            if (string.IsNullOrEmpty(skinPath))
                continue;
            
            SkinPathToBundlesDic
                .GetOrCreateDefault(skinPath)
                .AddIfUnique(fullPath);
        }
    }

    /// <summary>
    /// Gathers bundles for the firearm's receiver skin and for the key of every attachment point.
    /// The fireArm argument only supplies the fallback item ID.
    /// </summary>
    public static List<string> GetBundlesByFireArm(ModularFVRFireArm modularFireArm, FVRFireArm fireArm)
    {
        List<string> result = new();

        string skinPath = modularFireArm.SkinPath;
        // Example: an item with ID "Rifle" and an empty skin path is looked up as
        // "Rifle/Receiver". With no ObjectWrapper the path stays empty and the skin lookup adds
        // nothing.
        if (string.IsNullOrEmpty(skinPath) && fireArm.ObjectWrapper != null)
        {
            skinPath = fireArm.ObjectWrapper.ItemID + "/Receiver";
        }
        
        result.AddRange(GetBundlesBySkinPath(skinPath));

        // Only the keys are used here, read as group IDs; the skins of attached parts come from
        // GetNestedBundlesInFireArm.
        foreach (var attachmentPoint in modularFireArm.AllAttachmentPoints)
        {
            result.AddRange(GetBundlesByGroupID(attachmentPoint.Key));
        }
        
        return result;
    }

    public static List<string> GetBundlesByObject(ModularFVRPhysicalObject modularObject)
    {
        List<string> result = new();

        string skinPath = modularObject.SkinPath;
        if (string.IsNullOrEmpty(skinPath))
        {
            // A null MainObject leaves the path empty, so the skin lookup adds nothing.
            if (modularObject.MainObject?.ObjectWrapper != null)
            {
                skinPath = modularObject.MainObject.ObjectWrapper.ItemID + "/Receiver";
            }
        }
        
        result.AddRange(GetBundlesBySkinPath(skinPath));

        foreach (var attachmentPoint in modularObject.AllAttachmentPoints)
        {
            result.AddRange(GetBundlesByGroupID(attachmentPoint.Key));
        }
        
        return result;
    }
    
    /// <summary>
    /// Only the skin path counts here; a receiver skin system adds no group IDs.
    /// </summary>
    public static List<string> GetBundlesByReceiverSkinSystem(ReceiverSkinSystem system)
    {
        List<string> result = new();
        
        string skinPath = system.SkinPath;
        if (string.IsNullOrEmpty(skinPath))
        {
            if (system.MainObject?.ObjectWrapper != null)
            {
                skinPath = system.MainObject.ObjectWrapper.ItemID + "/Receiver";
            }
        }
        
        result.AddRange(GetBundlesBySkinPath(skinPath));
        
        return result;
    }
    
    /// <summary>
    /// An attachment point needs both the bundles for its group's parts and the bundles for its
    /// skin.
    /// </summary>
    public static List<string> GetBundlesByModularPart(ModularWeaponPartsAttachmentPoint modularPart)
    {
        List<string> result = new();
        
        result.AddRange(GetBundlesByGroupID(modularPart.ModularPartsGroupID));
        result.AddRange(GetBundlesBySkinPath(modularPart.SkinPath));
        
        return result;
    }

    /// <summary>
    /// Reads each attachment point's value rather than its key, so skins of parts already attached
    /// are found. A null map or a null value is skipped.
    /// </summary>
    public static List<string> GetNestedBundlesInFireArm(ModularFVRFireArm modularFireArm)
    {
        List<string> result = new();
        
        foreach (var attachmentPoint in modularFireArm.AllAttachmentPoints ?? new())
        {
            var skinPath = attachmentPoint.Value?.SkinPath;
            if (!string.IsNullOrEmpty(skinPath))
            {
                Plugin.Log.LogDebug($"SkinPath from nested part: {skinPath}");

                result.AddRange(GetBundlesBySkinPath(skinPath));
            }
        }

        return result;
    }

    public static List<string> GetNestedBundlesInObject(ModularFVRPhysicalObject modularObject)
    {
        List<string> result = new();
        
        foreach (var attachmentPoint in modularObject.AllAttachmentPoints ?? new())
        {
            var skinPath = attachmentPoint.Value?.SkinPath;
            if (!string.IsNullOrEmpty(skinPath))
            {
                Plugin.Log.LogDebug($"SkinPath from nested part: {skinPath}");

                result.AddRange(GetBundlesBySkinPath(skinPath));
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the stored list itself, not a copy; every caller here only copies it with AddRange.
    /// </summary>
    private static List<string> GetBundlesByGroupID(string groupID)
    {
        if (string.IsNullOrEmpty(groupID))
            return new List<string>();
        
        return GroupIDToBundlesDic.GetValueOrNull(groupID) ?? new List<string>();
    }

    private static List<string> GetBundlesBySkinPath(string skinPath)
    {
        if (string.IsNullOrEmpty(skinPath))
            return new List<string>();

        return SkinPathToBundlesDic.GetValueOrNull(skinPath) ?? new List<string>();
    }
}
