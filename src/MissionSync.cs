using HarmonyLib;

namespace NestCoop;

// ---------------------------------------------------------------------------
// Mission verdicts. The guest doesn't decide whether a mission is complete or
// failed: it waits for the host's verdict. The host's own verdicts are
// forwarded through MissionSync.
// ---------------------------------------------------------------------------

[HarmonyPatch(typeof(Il2Cpp.MissionManager), nameof(Il2Cpp.MissionManager.MarkMissionComplete))]
internal static class MM_MarkComplete
{
    static bool Prefix()
    {
        // On the guest, the game's own verdict never takes effect.
        if (!Combat.GuestLocal) return true;
        PatchLog.Hit("MarkMissionComplete (guest: waiting for the host's verdict)");
        return false;
    }

    static void Postfix(bool forceSetState)
    {
        // A verdict applied while Net.ApplyingRemote is set is not forwarded again, so a received
        // verdict doesn't echo back.
        if (!Net.ApplyingRemote)
            MissionSync.OnHostVerdict(MissionSync.EventKind.Complete, forceSetState);
    }
}

[HarmonyPatch(typeof(Il2Cpp.MissionManager), nameof(Il2Cpp.MissionManager.MarkMissionFailed))]
internal static class MM_MarkFailed
{
    static bool Prefix()
    {
        if (!Combat.GuestLocal) return true;
        PatchLog.Hit("MarkMissionFailed (guest: waiting for the host's verdict)");
        return false;
    }

    static void Postfix(bool forceSetState)
    {
        if (!Net.ApplyingRemote)
            MissionSync.OnHostVerdict(MissionSync.EventKind.Failed, forceSetState);
    }
}
