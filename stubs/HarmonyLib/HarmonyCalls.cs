// Stand-in for the two Harmony calls the plug-in makes that the Harmony package does not have: patching one patch class, and removing every patch of this instance.
using System;

public static class HarmonyCalls
{
    public static void PatchAll(this HarmonyLib.Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

    public static void UnpatchSelf(this HarmonyLib.Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
