// The one Harmony member the plug-in calls that the Lib.Harmony package lacks: take off the
// patches this instance made.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
