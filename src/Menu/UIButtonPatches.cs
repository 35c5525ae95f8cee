using HarmonyLib;
using UnityEngine.UI;
using Il2CppInterop.Runtime.InteropTypes;

namespace NestCoop.Menu;

// Clicks and submits on a clipboard command pad run the action registered for that pad instead of
// the button's own handler. Both paths are prefixed here.
[HarmonyPatch(typeof(UnityEngine.UI.Button), nameof(UnityEngine.UI.Button.OnPointerClick))]
static class ClipboardButton_OnPointerClick
{
    /// <summary>
    /// Returning false skips the button's own handler only when a pad action ran. All other buttons
    /// in the game behave as before.
    /// </summary>
    static bool Prefix(UnityEngine.UI.Button __instance) => !ClipboardButtons.Run(__instance, "click");
}

[HarmonyPatch(typeof(UnityEngine.UI.Button), nameof(UnityEngine.UI.Button.OnSubmit))]
static class ClipboardButton_OnSubmit
{
    // Submit runs the same action as a click
    static bool Prefix(UnityEngine.UI.Button __instance) => !ClipboardButtons.Run(__instance, "submit");
}

internal static class ClipboardButtons
{
    public static bool Run(UnityEngine.UI.Button b, string how)
    {
        if (b == null || !ClipboardMenuView.Actions.TryGetValue(b.Pointer, out var action))
            return false;
        PatchLog.Hit("Clipboard menu button " + how, null);
        // A failing action is logged, not thrown into the UI event call, and the button's own
        // handler is still skipped.
        try { action(); }
        catch (System.Exception e) { Mod.Log.Error($"Clipboard menu action failed: {e}"); }
        return true;
    }
}
