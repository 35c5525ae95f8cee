/*
 * Keeps mission changes on guests under the host's control. Harmony prefixes on the MissionManager
 * mission methods ask MissionGate first; a prefix returning false skips the game's method. When
 * allowed, the prefixes call MissionSync.BeforeLocalMissionLoad before the game's method runs (the
 * reload path doesn't), note a resume for checkpoint, resume and reload starts, and the postfixes
 * report the change to MissionSync.OnMissionManagerChanged.
 */
using HarmonyLib;
using Il2Cpp;
using Il2CppSleepyNodes;
using UnityEngine;

namespace NestCoop
{
    // Mission selection belongs to the host: on guests, mission changes
    // are blocked unless they were applied from the host's messages.
    internal static class MissionGate
    {
        public static bool Allow(string what)
        {
            // Passes for any role other than guest and for changes made while host messages are
            // being applied; only a guest's own local request is blocked.
            if (Net.Role != Role.Guest || Net.ApplyingRemote)
                return true;
            Mod.Log.Msg("MissionGate: blocked guest " + what + " (host decides missions)");
            Overlay.Toast("Only the host can change missions", 4f);
            return false;
        }

        // Guests can reach mission starts the host never opens: leave the
        // co-op session and let the game do it alone.
        public static bool AllowOrLeave(string what)
        {
            if (Net.Role != Role.Guest || Net.ApplyingRemote)
                return true;
            Mod.Log.Msg("MissionGate: guest " + what + " — leaving the co-op session first");
            // The session is stopped before returning true, so the game's method then runs outside
            // any session.
            Net.Stop("you left the mission", true);
            Overlay.Toast("You left the co-op session", 6f);
            return true;
        }
    }

    // Capture must run before StartOperation tears down the running mission,
    // so it happens in Prefix.

    [HarmonyPatch(typeof(MissionManager), nameof(MissionManager.StartOperation),
        new System.Type[] { typeof(OperationGraph), typeof(MissionGraph) })]
    internal static class MM_StartOperation
    {
        // Returning false here skips StartOperation itself; BeforeLocalMissionLoad is only called
        // when the change is allowed.
        private static bool Prefix()
        {
            if (!MissionGate.Allow("StartOperation"))
                return false;
            MissionSync.BeforeLocalMissionLoad();
            return true;
        }

        private static void Postfix()
        {
            PatchLog.Hit("MissionManager.StartOperation(op, mission)");
            MissionSync.OnMissionManagerChanged("StartOperation");
        }
    }

    [HarmonyPatch(typeof(MissionManager), nameof(MissionManager.StartOperation),
        new System.Type[] { typeof(OperationGraph), typeof(MissionGraph), typeof(MissionSaveData) })]
    internal static class MM_StartOperationFromCheckpoint
    {
        // Harmony binds this argument by name, so it must keep the name of the game method's
        // parameter.
        private static bool Prefix(MissionSaveData checkpoint)
        {
            if (!MissionGate.Allow("StartOperation"))
                return false;
            MissionSync.BeforeLocalMissionLoad();
            // A null checkpoint is a fresh start and isn't reported as a resume.
            if (checkpoint != null)
                MissionSync.NoteHostResuming("starting from a checkpoint");
            return true;
        }

        private static void Postfix()
        {
            PatchLog.Hit("MissionManager.StartOperation(op, mission, checkpoint)");
            MissionSync.OnMissionManagerChanged("StartOperation+checkpoint");
        }
    }

    [HarmonyPatch(typeof(MissionManager), nameof(MissionManager.ResumeOperation))]
    internal static class MM_ResumeOperation
    {
        private static bool Prefix()
        {
            if (!MissionGate.Allow("ResumeOperation"))
                return false;
            // Capture runs before the resume is noted, in the same order as the checkpoint start.
            MissionSync.BeforeLocalMissionLoad();
            MissionSync.NoteHostResuming("resuming an operation");
            return true;
        }

        private static void Postfix()
        {
            PatchLog.Hit("MissionManager.ResumeOperation");
            MissionSync.OnMissionManagerChanged("ResumeOperation");
        }
    }

    [HarmonyPatch(typeof(MissionManager), nameof(MissionManager.LoadMission))]
    internal static class MM_LoadMission_Sync
    {
        private static bool Prefix()
        {
            if (!MissionGate.Allow("LoadMission"))
                return false;
            MissionSync.BeforeLocalMissionLoad();
            return true;
        }

        private static void Postfix()
        {
            MissionSync.OnMissionManagerChanged("LoadMission");
        }
    }

    [HarmonyPatch(typeof(MissionManager), nameof(MissionManager.ReloadCurrentMission))]
    internal static class MM_ReloadCurrentMission
    {
        /// <summary>
        /// Unlike the other prefixes, reload doesn't call BeforeLocalMissionLoad; it only records
        /// that a resume is happening.
        /// </summary>
        private static bool Prefix()
        {
            if (!MissionGate.Allow("ReloadCurrentMission"))
                return false;
            MissionSync.NoteHostResuming("reloading the mission");
            return true;
        }

        private static void Postfix()
        {
            PatchLog.Hit("MissionManager.ReloadCurrentMission");
            MissionSync.OnMissionManagerChanged("ReloadCurrentMission");
        }
    }
}
