// Plain stand-in for the loader's Harmony fork (not rebuilt): the one member src calls that Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// Removes every patch this instance made.
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
