using HarmonyLib;
using Il2Cpp;
using UnityEngine;

namespace NestCoop
{
    // Observation only: log presses that arrive through the manager.
    [HarmonyPatch(typeof(LookAtTarget), nameof(LookAtTarget.HandleClickDownFromManager))]
    internal static class LookAtTarget_HandleClickDownFromManager
    {
        private static void Postfix() => PatchLog.Hit("LookAtTarget.HandleClickDownFromManager", null);
    }

    // Seen live: the key/gamepad path goes through HandleClickDown -> ControllerStandardInteractable.OnClickDown,
    // NOT ControllerInteractable.TryResolveHoveredTarget's known target.OnClickDown(), which is why only
    // mouse presses used to be observed and replicated. Hook the base OnClickDown instead.
    [HarmonyPatch(typeof(LookAtTarget), nameof(LookAtTarget.OnClickDown))]
    internal static class LookAtTarget_OnClickDown
    {
        /// <summary>
        /// A terminal press opens the co-op menu and is never sent. Only local presses are recorded
        /// for DebugKeys.
        /// </summary>
        private static void Postfix(LookAtTarget __instance)
        {
            if (Terminal.Is(__instance)) { Mod.Log.Msg("Terminal: pressed"); NestCoop.Menu.CoopMenu.Open(); return; }
            if (!Net.ApplyingRemote) DebugKeys.LastPressed = __instance;
            PatchLog.Hit("LookAtTarget.OnClickDown", $"{Ids.Of(__instance)} active={__instance.isActive} malfunction={__instance.currentMalfunction}");
            Net.SendButtonPress(__instance);
        }
    }

    // EvaluateMalfunction is the single point where a press rolls its outcome. While a remote press
    // is being applied, the sender's outcome is forced so both machines agree.
    [HarmonyPatch(typeof(LookAtTarget), nameof(LookAtTarget.EvaluateMalfunction))]
    internal static class LookAtTarget_EvaluateMalfunction
    {
        // A guest's own presses never roll a malfunction; only the host's and forced remote outcomes count.
        private static bool Prefix(LookAtTarget __instance, ref LookAtTarget.MalfunctionType __result)
        {
            // Active is checked so single-player presses still roll normally.
            if (Net.Role == Role.Guest && Net.Active && !Net.ApplyingRemote)
            {
                __instance.currentMalfunction = default;
                __result = default;
                return false;
            }
            // A remote apply without a forced outcome falls through to the game's own roll.
            if (Net.ApplyingRemote && Net.ForcedMalfunction is { } forced)
            {
                __instance.currentMalfunction = forced;
                __result = forced;
                return false;
            }
            return true;
        }

        private static void Postfix(LookAtTarget __instance)
        {
            PatchLog.Hit("LookAtTarget.EvaluateMalfunction", $"{Ids.Of(__instance)} -> {__instance.currentMalfunction}");
        }
    }

    // XR drag controls (dial, linear slider) - the turret rotation dial often lives here.
    // Replicate the grab and release.
    [HarmonyPatch(typeof(DialInteractable), nameof(DialInteractable.BeginDialDrag))]
    internal static class DialInteractable_BeginDialDrag
    {
        private static void Postfix(DialInteractable __instance)
        {
            PatchLog.Hit("DialInteractable.BeginDialDrag", $"{Ids.Of(__instance)} value={__instance.AccumulatedValue:0.###}");
            // Grabs applied from the network are not reported back, which avoids an echo loop.
            if (!Net.ApplyingRemote) ControlSync.OnLocalGrab(__instance, true);
        }
    }

    [HarmonyPatch(typeof(DialInteractable), nameof(DialInteractable.EndDialDrag))]
    internal static class DialInteractable_EndDialDrag
    {
        private static void Postfix(DialInteractable __instance)
        {
            PatchLog.Hit("DialInteractable.EndDialDrag", $"{Ids.Of(__instance)} value={__instance.AccumulatedValue:0.###}");
            if (!Net.ApplyingRemote) ControlSync.OnLocalGrab(__instance, false);
        }
    }

    [HarmonyPatch(typeof(LinearSliderInteractable), nameof(LinearSliderInteractable.BeginSliderDrag))]
    internal static class LinearSliderInteractable_BeginSliderDrag
    {
        private static void Postfix(LinearSliderInteractable __instance)
        {
            PatchLog.Hit("LinearSliderInteractable.BeginSliderDrag", $"{Ids.Of(__instance)} value={__instance.Value:0.###}");
            if (!Net.ApplyingRemote) ControlSync.OnLocalGrab(__instance, true);
        }
    }

    [HarmonyPatch(typeof(LinearSliderInteractable), nameof(LinearSliderInteractable.EndSliderDrag))]
    internal static class LinearSliderInteractable_EndSliderDrag
    {
        private static void Postfix(LinearSliderInteractable __instance)
        {
            PatchLog.Hit("LinearSliderInteractable.EndSliderDrag", $"{Ids.Of(__instance)} value={__instance.Value:0.###}");
            if (!Net.ApplyingRemote) ControlSync.OnLocalGrab(__instance, false);
        }
    }

    [HarmonyPatch(typeof(TurretController), nameof(TurretController.OnBeginRotationDialDrag))]
    internal static class TurretController_OnBeginRotationDialDrag
    {
        private static void Postfix() => PatchLog.Hit("TurretController.OnBeginRotationDialDrag", "");
    }

    [HarmonyPatch(typeof(TurretController), nameof(TurretController.OnEndRotationDialDrag))]
    internal static class TurretController_OnEndRotationDialDrag
    {
        private static void Postfix() => PatchLog.Hit("TurretController.OnEndRotationDialDrag", "");
    }

    // The turret reload lever (the stove): whenever its state index changes, report it.
    // SendReloadState only goes out from the host; guests follow it in ApplyReloadState.
    [HarmonyPatch(typeof(ArtilleryReloadController), nameof(ArtilleryReloadController.SetState))]
    internal static class ArtilleryReloadController_SetState
    {
        /// <summary>
        /// Harmony passes __state from Prefix to Postfix; it holds the index from before SetState.
        /// </summary>
        private static void Prefix(ArtilleryReloadController __instance, out int __state)
        {
            __state = __instance.CurrentStateIndex;
        }

        private static void Postfix(ArtilleryReloadController __instance, int __state)
        {
            PatchLog.Hit("ArtilleryReloadController.SetState", $"{Ids.Of(__instance)} {__state} -> {__instance.CurrentStateIndex}");
            // Only a real change is reported; setting the same state again sends nothing.
            if (__instance.CurrentStateIndex != __state) Net.SendReloadState(__instance);
        }
    }

    // Observation only: log every shell fired.
    [HarmonyPatch(typeof(GunController), nameof(GunController.FireShell))]
    internal static class GunController_FireShell
    {
        private static void Postfix(GunController __instance)
        {
            PatchLog.Hit("GunController.FireShell", Ids.Of(__instance));
        }
    }

    // Mission lifecycle, observation only: LoadMission -> StartMissionRuntime -> FinishMission.
    [HarmonyPatch(typeof(MissionManager), nameof(MissionManager.LoadMission))]
    internal static class MissionManager_LoadMission
    {
        private static void Postfix() => PatchLog.Hit("MissionManager.LoadMission", "");
    }

    [HarmonyPatch(typeof(MissionManager), nameof(MissionManager.StartMissionRuntime))]
    internal static class MissionManager_StartMissionRuntime
    {
        private static void Postfix()
        {
            PatchLog.Hit("MissionManager.StartMissionRuntime", "");
        }
    }

    // And the terminal point.
    [HarmonyPatch(typeof(MissionManager), nameof(MissionManager.FinishMission))]
    internal static class MissionManager_FinishMission
    {
        private static void Postfix() => PatchLog.Hit("MissionManager.FinishMission", "");
    }
}
