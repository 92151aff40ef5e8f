// Stand-in for the one Harmony call the plug-in makes that Lib.Harmony names otherwise:
// UnpatchSelf() hands on to the real UnpatchAll for this instance's id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
