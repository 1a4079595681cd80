// Stand-in: the two members of the Harmony fork that BepInEx ships and that Lib.Harmony lacks,
// handed on to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class BepInExHarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
