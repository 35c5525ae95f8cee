using HarmonyLib;
using Il2Cpp;
using UnityEngine;

namespace NestCoop
{
    // Cooperative runs must not feed leaderboards. Once a session is active
    // the run is tainted: the game's leaderboard opt-out reads true and
    // Steam leaderboard submits are skipped, until a mission starts again
    // without a session.
    internal static class LeaderboardGuard
    {
        public static bool Tainted { get; private set; }

        public static void Update()
        {
            // Marked once per session; it stays marked after the session ends until a solo mission
            // starts.
            if (!Net.Active || Tainted)
                return;
            Tainted = true;
            Mod.Log.Msg("Leaderboard: co-op session active — this run won't be submitted to leaderboards");
        }

        // A mission started outside a session is a solo run again.
        public static void OnMissionRuntimeStarted()
        {
            if (Net.Active)
                return;
            // A mission started during a session leaves the run marked.
            if (Tainted)
            {
                Tainted = false;
                Mod.Log.Msg("Leaderboard: solo run — leaderboard submission back to the game's own setting");
            }
        }
    }

    [HarmonyPatch(typeof(LeaderboardManager), nameof(LeaderboardManager.get_OptOut))]
    internal static class Leaderboard_OptOut
    {
        private static void Postfix(ref bool __result)
        {
            // Only ever forces opt-out on; it never clears the game's own true.
            if (!LeaderboardGuard.Tainted || __result)
                return;
            PatchLog.Hit("LeaderboardManager.OptOut (forced on for co-op)");
            __result = true;
        }
    }

    [HarmonyPatch(typeof(SteamLeaderboardScoreController), nameof(SteamLeaderboardScoreController.SubmitScoreInternal))]
    internal static class Leaderboard_SteamSubmit
    {
        private static bool Prefix()
        {
            if (!LeaderboardGuard.Tainted)
                return true;
            Mod.Log.Msg("Leaderboard: skipped a Steam leaderboard submit (co-op run)");
            // Returning false skips the game's submit entirely.
            return false;
        }
    }

    [HarmonyPatch(typeof(MissionManager), nameof(MissionManager.StartMissionRuntime))]
    internal static class Leaderboard_RunStart
    {
        private static void Postfix()
        {
            LeaderboardGuard.OnMissionRuntimeStarted();
            MissionSync.OnMissionRuntimeStarted();
        }
    }
}
