// Stand-in for the ModularWorkshop plugin: its two dictionaries, the part and skin definitions,
// and the modular items that look their parts and skins up in those dictionaries when set up.
// CurrentPart and CurrentSkin hold what a lookup found (null: missing), in place of the part and
// skin that the real plugin puts on the model.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using FistVR;
using UnityEngine;

namespace ModularWorkshop
{
    [BepInPlugin("h3vr.cityrobo.ModularWorkshopManager", "ModularWorkshopManager", "1.0.0")]
    public class ModularWorkshopManager : BaseUnityPlugin
    {
        public static readonly Dictionary<string, ModularWorkshopPartsDefinition> ModularWorkshopPartsGroupsDictionary = new();
        public static readonly Dictionary<string, ModularWorkshopSkinsDefinition> ModularWorkshopSkinsDictionary = new();
        private static readonly List<ModularWorkshopPartsDefinition> s_foundModularPartsDefinitions = new();
        private static readonly List<ModularWorkshopSkinsDefinition> s_foundModularSkinsDefinitions = new();

        /// <summary>The display name of the default skin at the skin path, or null when it is missing.</summary>
        internal static string? FindDefaultSkin(string skinPath)
        {
            if (ModularWorkshopSkinsDictionary.TryGetValue(skinPath, out var skins))
                return skins.SkinDefinitions.FirstOrDefault()?.DisplayName;
            Console.WriteLine($"[Warning:ModularWorkshop] No skins found for '{skinPath}'");
            return null;
        }

        /// <summary>Takes the item's main object when it has none and its skin path when empty, then finds the receiver skin.</summary>
        internal static string? FindReceiverSkin(Component item, ref FVRPhysicalObject? mainObject, ref string skinPath)
        {
            mainObject ??= item.GetComponent<FVRPhysicalObject>();
            if (string.IsNullOrEmpty(skinPath))
                skinPath = mainObject!.ObjectWrapper!.ItemID + "/Receiver";
            return FindDefaultSkin(skinPath);
        }
    }

    public class ModularWorkshopPartsDefinition : ScriptableObject
    {
        public string ModularPartsGroupID = "";
        public string DisplayName = "";
        public List<GameObject> ModularPrefabs = new();
    }

    public class ModularWorkshopSkinsDefinition : ScriptableObject
    {
        public string ModularPartsGroupID = "";
        public string PartName = "";
        public List<SkinDefinition> SkinDefinitions = new();
        public bool AutomaticallyCreated;

        [Serializable]
        public class SkinDefinition
        {
            public string ModularSkinID = "";
            public string DisplayName = "";
        }
    }

    [Serializable]
    public class ModularWeaponPartsAttachmentPoint
    {
        public string ModularPartsGroupID = "";
        public string SelectedModularWeaponPart = "";
        public GameObject? CurrentPart;
        public string? CurrentSkin;

        public string SkinPath => ModularPartsGroupID + "/" + SelectedModularWeaponPart;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckForDefaultSkin() => CurrentSkin = ModularWorkshopManager.FindDefaultSkin(SkinPath);

        internal void Configure(string selectedPart)
        {
            if (!ModularWorkshopManager.ModularWorkshopPartsGroupsDictionary.TryGetValue(ModularPartsGroupID, out var group))
            {
                Console.WriteLine($"[Error  :ModularWorkshop] No parts group '{ModularPartsGroupID}'");
                return;
            }
            CurrentPart = group.ModularPrefabs.FirstOrDefault(p => p.name == selectedPart);
            SelectedModularWeaponPart = selectedPart;
            CheckForDefaultSkin();
        }

        internal static Dictionary<string, ModularWeaponPartsAttachmentPoint> ByGroup(ModularWeaponPartsAttachmentPoint[] points) =>
            points.ToDictionary(p => p.ModularPartsGroupID);
    }

    public interface IModularWeapon
    {
        ModularFVRFireArm GetModularFVRFireArm();
    }

    [Serializable]
    public class ModularFVRFireArm
    {
        public string SkinPath = "";
        public ModularWeaponPartsAttachmentPoint[] ModularWeaponPartsAttachmentPoints = Array.Empty<ModularWeaponPartsAttachmentPoint>();
        public string? CurrentSkin;

        public Dictionary<string, ModularWeaponPartsAttachmentPoint> AllAttachmentPoints => ModularWeaponPartsAttachmentPoint.ByGroup(ModularWeaponPartsAttachmentPoints);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake(FVRFireArm fireArm)
        {
            if (string.IsNullOrEmpty(SkinPath))
                SkinPath = fireArm.ObjectWrapper!.ItemID + "/Receiver";
            CurrentSkin = ModularWorkshopManager.FindDefaultSkin(SkinPath);
        }

        public void ConfigureModularWeaponPart(ModularWeaponPartsAttachmentPoint point, string selectedPart) => point.Configure(selectedPart);
    }

    public class ModularClosedBoltWeapon : ClosedBoltWeapon, IModularWeapon
    {
        public ModularFVRFireArm ModularFVRFireArm = new();

        public ModularFVRFireArm GetModularFVRFireArm() => ModularFVRFireArm;

        public override void Awake()
        {
            base.Awake();
            ModularFVRFireArm.Awake(this);
            foreach (var point in ModularFVRFireArm.ModularWeaponPartsAttachmentPoints)
                ModularFVRFireArm.ConfigureModularWeaponPart(point, point.SelectedModularWeaponPart);
        }
    }

    public class ModularFVRPhysicalObject : MonoBehaviour
    {
        public FVRPhysicalObject? MainObject;
        public string SkinPath = "";
        public ModularWeaponPartsAttachmentPoint[] ModularWeaponPartsAttachmentPoints = Array.Empty<ModularWeaponPartsAttachmentPoint>();
        public string? CurrentSkin;

        public Dictionary<string, ModularWeaponPartsAttachmentPoint> AllAttachmentPoints => ModularWeaponPartsAttachmentPoint.ByGroup(ModularWeaponPartsAttachmentPoints);

        private void Awake() => CurrentSkin = ModularWorkshopManager.FindReceiverSkin(this, ref MainObject, ref SkinPath);

        private void Start()
        {
            foreach (var point in ModularWeaponPartsAttachmentPoints)
                point.Configure(point.SelectedModularWeaponPart);
        }
    }

    public class ReceiverSkinSystem : MonoBehaviour
    {
        public FVRPhysicalObject? MainObject;
        public string SkinPath = "";
        public string? CurrentSkin;

        private void Awake() => CurrentSkin = ModularWorkshopManager.FindReceiverSkin(this, ref MainObject, ref SkinPath);
    }
}
