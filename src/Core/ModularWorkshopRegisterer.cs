/*
 * Adds the part and skin definitions from a loaded bundle into the modular workshop manager's
 * static registries. Two private static lists of the manager are reached by reflection and used to
 * skip definitions already seen. A part definition either starts a new group or has its prefabs
 * appended to the group already registered under its ID. A skin definition does the same under the
 * key made of its group ID and part name joined by a slash.
 */
using System.Collections.Generic;
using ModularWorkshop;
using HarmonyLib;
using UnityEngine;

namespace Cyneno.ModulWorkshopOptimizer.Core;

internal static class ModularWorkshopRegisterer
{
    /// <summary>
    /// Each field holds the manager's list object as read when this type is initialized, so items
    /// added here land in the manager's own list.
    /// </summary>
    private static readonly List<ModularWorkshopPartsDefinition> s_foundModularPartsDefinitions = AccessTools.StaticFieldRefAccess<ModularWorkshopManager, List<ModularWorkshopPartsDefinition>>("s_foundModularPartsDefinitions");
    private static readonly List<ModularWorkshopSkinsDefinition> s_foundModularSkinsDefinitions = AccessTools.StaticFieldRefAccess<ModularWorkshopManager, List<ModularWorkshopSkinsDefinition>>("s_foundModularSkinsDefinitions");

    public static void RegisterDefinitionsFromBundle(Object[]? assets)
    {
        if (assets == null || assets.Length == 0)
            return;

        foreach (Object asset in assets)
        {
            // Assets of any other type are ignored.
            switch (asset)
            {
                case ModularWorkshopPartsDefinition partDefinition:
                    TryRegisterPart(partDefinition);
                    break;
                case ModularWorkshopSkinsDefinition skinDefinition:
                    TryRegisterSkin(skinDefinition);
                    break;
            }
        }
    }

    private static void TryRegisterPart(ModularWorkshopPartsDefinition partDefinition)
    {
        // A definition already in the manager's list is skipped, so handling the same assets twice
        // does not append their prefabs twice.
        if (s_foundModularPartsDefinitions.Contains(partDefinition))
            return ;
        
        s_foundModularPartsDefinitions.Add(partDefinition);
        
        // New group: this definition itself becomes the group's entry.
        if (!ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary.TryGetValue(partDefinition.ModularPartsGroupID, out _))
        {
            // Only the empty string is replaced; a null display name is left as it is.
            if (partDefinition.DisplayName == string.Empty)
            {
                partDefinition.DisplayName = partDefinition.ModularPartsGroupID;
            }
            ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary.Add(partDefinition.ModularPartsGroupID, partDefinition);
            
            Plugin.Log.LogInfo($"(On-demand) Loaded ModularWorkshopPartsDefinition \"{partDefinition.name}\" with ModularPartsGroupID \"{partDefinition.ModularPartsGroupID}\"");
        }
        else
        {
            // Existing group: the prefabs are appended to the list of the definition registered
            // first, which changes that definition object.
            ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary[partDefinition.ModularPartsGroupID].ModularPrefabs.AddRange(partDefinition.ModularPrefabs);
            
            Plugin.Log.LogInfo($"(On-demand) Added more parts from ModularWorkshopPartsDefinition \"{partDefinition.name}\" to ModularPartsGroupID \"{partDefinition.ModularPartsGroupID}\".");
        }
    }

    private static void TryRegisterSkin(ModularWorkshopSkinsDefinition skinDefinition)
    {
        if (s_foundModularSkinsDefinitions.Contains(skinDefinition))
            return ;
        
        s_foundModularSkinsDefinitions.Add(skinDefinition);

        // Same key format as the skin keys recorded at preload: group "G" and part "P" give "G/P".
        string skinKey = skinDefinition.ModularPartsGroupID + "/" + skinDefinition.PartName;
        
        if (ModularWorkshopManager.ModularWorkshopSkinsDictionary.TryGetValue(skinKey, out var existingSkinDef))
        {
            // Appended entries keep their display names; the empty-name fallback below runs only
            // for a new key.
            existingSkinDef.SkinDefinitions.AddRange(skinDefinition.SkinDefinitions);
            
            Plugin.Log.LogInfo($"(On-demand) Added more skins from ModularWorkshopSkinsDefinition \"{skinDefinition.name}\" to ModularSkin \"{skinKey}\".");
        }
        else
        {
            foreach (var skinDef in skinDefinition.SkinDefinitions)
            {
                // An empty display name falls back to the skin ID.
                if (skinDef.DisplayName == string.Empty)
                {
                    skinDef.DisplayName = skinDef.ModularSkinID;
                }
            }
            
            ModularWorkshopManager.ModularWorkshopSkinsDictionary.Add(skinKey, skinDefinition);
            
            Plugin.Log.LogInfo($"(On-demand) Loaded ModularWorkshopSkinsDefinition \"{skinDefinition.name}\" with ModularSkin \"{skinKey}\".");
        }
    }
}
