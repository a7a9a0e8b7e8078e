// Stand-in for the one member of BepInEx's own Harmony build (HarmonyLib) that the plug-in calls and
// Lib.Harmony lacks: UnpatchSelf, which removes just this instance's patches.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
