// Stands in for the UnpatchSelf member that the loader's Harmony build offers and Lib.Harmony 2.4.3 lacks.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch made under this instance's Id, and no other.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
