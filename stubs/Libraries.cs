// Stand-ins for what H3VR's BepInEx ships beside the served libraries: HarmonyX's
// Harmony.CreateAndPatchAll over Lib.Harmony, and Valve.Newtonsoft.Json, H3VR's renamed Json.NET,
// handing on to Newtonsoft.Json.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        extension(Harmony)
        {
            /// <summary>Makes a Harmony instance and applies the patches declared in that one class.</summary>
            public static Harmony CreateAndPatchAll(Type type, string? harmonyInstanceId = null)
            {
                var harmony = new Harmony(harmonyInstanceId ?? $"harmony-auto-{Guid.NewGuid()}");
                harmony.CreateClassProcessor(type).Patch();
                return harmony;
            }
        }
    }
}

namespace Valve.Newtonsoft.Json
{
    public enum Formatting { None, Indented }

    public static class JsonConvert
    {
        public static T? DeserializeObject<T>(string value) => global::Newtonsoft.Json.JsonConvert.DeserializeObject<T>(value);

        public static string SerializeObject(object? value, Formatting formatting) =>
            global::Newtonsoft.Json.JsonConvert.SerializeObject(value, (global::Newtonsoft.Json.Formatting)formatting);
    }
}
