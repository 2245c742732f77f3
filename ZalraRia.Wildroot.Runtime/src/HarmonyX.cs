// The two HarmonyX members the plug-in calls, under their Lib.Harmony names:
// UnpatchSelf is UnpatchAll of the instance's own id; MatchForward(useEnd) is
// MatchEndForward or MatchStartForward.
using HarmonyLib;

namespace ZalraRia.Wildroot.Runtime;

internal static class HarmonyX
{
    internal static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    /// <summary>
    /// With useEnd true the matcher stops on the last matched instruction; otherwise it stops on
    /// the first.
    /// </summary>
    internal static CodeMatcher MatchForward(this CodeMatcher matcher, bool useEnd, params CodeMatch[] matches)
        => useEnd ? matcher.MatchEndForward(matches) : matcher.MatchStartForward(matches);
}
