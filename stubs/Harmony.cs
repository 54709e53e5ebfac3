// Stand-in for HarmonyX's PatchAll(Type), which BepInEx ships and Lib.Harmony lacks.
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();
}
