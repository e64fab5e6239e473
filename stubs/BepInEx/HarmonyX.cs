// Stand-in for HarmonyX (the Harmony that ships with the BepInEx loader): its Harmony.UnpatchSelf(), which Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Takes out only the patches made under this Harmony's id, leaving other plugins' patches alone.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
