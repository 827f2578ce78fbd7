// Plain stand-in for HarmonyX's Harmony.UnpatchSelf() member (HarmonyX is the Harmony that MelonLoader ships; no registry
// serves it). Lib.Harmony 2.4.3 lacks the member, so this extension hands on to Lib.Harmony's UnpatchAll(Id). Not HarmonyX's code.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
