// Stand-in for the one HarmonyX call that Lib.Harmony lacks: UnpatchSelf removes only the
// patches this Harmony instance owns. It sits in the global namespace because some callers do
// not import HarmonyLib, as HarmonyX's instance method needs no import.
public static class HarmonyXExtensions
{
    public static void UnpatchSelf(this HarmonyLib.Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
}
