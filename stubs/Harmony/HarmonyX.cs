// Replaces HarmonyX's member Harmony.UnpatchSelf(), which Lib.Harmony 2.4.3 lacks: it removes every patch this instance made.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
