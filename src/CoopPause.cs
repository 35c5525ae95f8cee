using HarmonyLib;

namespace NestCoop;

// ---------------------------------------------------------------------------
// Pause handling for co-op. The game can pause in three ways: a pause request,
// a global pause, and a per-system TimePause. In solo play all three are left
// alone. In a co-op session they would freeze the session, so we stop them at
// the door and skip the matching releases so the game's counters stay balanced.
// ---------------------------------------------------------------------------

internal static class CoopPause
{
    /// <summary>True while a co-op session is alive. Solo play is untouched.</summary>
    public static bool Block => Net.Active;

    /// <summary>
    /// Counts of requests swallowed during a session. Each matching release consumes one of these
    /// instead of reaching PauseManager, so the game never gets a release for a request it never
    /// saw.
    /// </summary>
    public static int skippedRequests, skippedGlobal;
    /// <summary>TimePause components we skipped OnEnable for, so OnDisable's
    /// unpause (which would underflow the shared counter otherwise) is skipped too.</summary>
    public static readonly System.Collections.Generic.HashSet<nint> skippedTimePause = new();

    /// <summary>
    /// After this, every release and every TimePause OnDisable goes through to the game again.
    /// </summary>
    public static void Reset()
    {
        skippedRequests = skippedGlobal = 0;
        skippedTimePause.Clear();
    }
}

// --- Pause requests and the global pause.

[HarmonyPatch(typeof(Il2Cpp.PauseManager), nameof(Il2Cpp.PauseManager.RequestPause))]
internal static class Pause_Request
{
    static bool Prefix()
    {
        // Requests made outside a session reach the game unchanged.
        if (!CoopPause.Block) return true;
        CoopPause.skippedRequests++;
        PatchLog.Hit("PauseManager.RequestPause (skipped: co-op doesn't pause)");
        return false;
    }
}

[HarmonyPatch(typeof(Il2Cpp.PauseManager), nameof(Il2Cpp.PauseManager.ReleasePause))]
internal static class Pause_Release
{
    // A release that matches a skipped request is skipped too.
    static bool Prefix()
    {
        // This check ignores Block, so releases for requests skipped during the session are still
        // absorbed until the count reaches zero or Reset runs.
        if (CoopPause.skippedRequests <= 0) return true;
        CoopPause.skippedRequests--;
        return false;
    }
}

[HarmonyPatch(typeof(Il2Cpp.PauseManager), nameof(Il2Cpp.PauseManager.RequestGlobalPause))]
internal static class Pause_RequestGlobal
{
    static bool Prefix()
    {
        if (!CoopPause.Block) return true;
        CoopPause.skippedGlobal++;
        PatchLog.Hit("PauseManager.RequestGlobalPause (skipped: co-op doesn't pause)");
        return false;
    }
}

[HarmonyPatch(typeof(Il2Cpp.PauseManager), nameof(Il2Cpp.PauseManager.ReleaseGlobalPause))]
internal static class Pause_ReleaseGlobal
{
    static bool Prefix()
    {
        if (CoopPause.skippedGlobal <= 0) return true;
        CoopPause.skippedGlobal--;
        return false;
    }
}

[HarmonyPatch(typeof(Il2Cpp.PauseManager), nameof(Il2Cpp.PauseManager.TogglePause))]
internal static class Pause_Toggle
{
    /// <summary>
    /// TogglePause has no counter, because a skipped toggle leaves no later call to absorb.
    /// </summary>
    static bool Prefix()
    {
        if (!CoopPause.Block) return true;
        PatchLog.Hit("PauseManager.TogglePause (skipped: co-op doesn't pause)");
        return false;
    }
}

// --- Losing window focus also pauses the game (OnApplicationFocus); in co-op
// that happens on every alt-tab and would freeze the session.

[HarmonyPatch(typeof(Il2Cpp.PauseManager), nameof(Il2Cpp.PauseManager.OnApplicationFocus))]
internal static class Pause_Focus
{
    /// <summary>
    /// Focus gain is skipped as well as focus loss.
    /// </summary>
    static bool Prefix(bool hasFocus)
    {
        if (!CoopPause.Block) return true;
        PatchLog.Hit("PauseManager.OnApplicationFocus (skipped: co-op doesn't pause on focus loss)",
                     $"hasFocus={hasFocus}");
        return false;
    }
}

// --- The per-system pause: a TimePause pauses when enabled and unpauses when
// disabled.

[HarmonyPatch(typeof(Il2Cpp.TimePause), nameof(Il2Cpp.TimePause.OnEnable))]
internal static class TimePause_Enable
{
    static bool Prefix(Il2Cpp.TimePause __instance)
    {
        if (!CoopPause.Block) return true;
        // Keyed by the native pointer, so OnDisable finds the entry even if it receives a
        // different managed wrapper for the same object.
        CoopPause.skippedTimePause.Add(__instance.Pointer);
        PatchLog.Hit("TimePause.OnEnable (skipped: co-op doesn't pause)",
                     __instance.gameObject.name);
        return false;
    }
}

[HarmonyPatch(typeof(Il2Cpp.TimePause), nameof(Il2Cpp.TimePause.OnDisable))]
internal static class TimePause_Disable
{
    /// <summary>
    /// Remove returns true only for an instance whose OnEnable was skipped, so only that unpause is
    /// suppressed and the entry is dropped. Every other TimePause unpauses as usual.
    /// </summary>
    static bool Prefix(Il2Cpp.TimePause __instance)
        => !CoopPause.skippedTimePause.Remove(__instance.Pointer);
}
