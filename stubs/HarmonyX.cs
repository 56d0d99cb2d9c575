// Stand-in for the one member of HarmonyX (the loader's fork of Harmony) that the plug-in calls:
// PatchAll(Type), which no registry serves. It hands on to the real Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
