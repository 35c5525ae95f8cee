using System.Linq;
using Il2Cpp;
using UnityEngine;

namespace NestCoop.Menu;

/// IMGUI draws over clicks on the screen, but the game reads its buttons as 3D
/// interactables by raycast, which ignores where the mouse is on screen. So
/// while the menu is open we stop its world from reacting.
internal static class MenuBlock
{
    /// <summary>
    /// False skips the patched game method. Each skip is reported through PatchLog.
    /// </summary>
    public static bool Allow(string what)
    {
        // BlocksWorld also covers the short window after closing.
        if (!CoopMenu.BlocksWorld) return true;
        PatchLog.Hit($"MenuBlock: {what}", null);
        return false;
    }
}

[HarmonyLib.HarmonyPatch(typeof(LookAtTarget), nameof(LookAtTarget.HandleClickDownFromManager))]
internal static class Block_LookAtTarget_ClickDown
{
    private static bool Prefix() => MenuBlock.Allow("LookAtTarget click");
}

[HarmonyLib.HarmonyPatch(typeof(DialInteractable), nameof(DialInteractable.HandlePrimaryClickDown))]
internal static class Block_Dial_ClickDown
{
    private static bool Prefix() => MenuBlock.Allow("dial grab");
}

[HarmonyLib.HarmonyPatch(typeof(LinearSliderInteractable), nameof(LinearSliderInteractable.HandlePrimaryClickDown))]
internal static class Block_Slider_ClickDown
{
    private static bool Prefix() => MenuBlock.Allow("lever grab");
}

/// The cursor manager does its own hover detection and grabbing
/// — i.e. the game reading 3D buttons by raycast, exactly what we're blocking.
[HarmonyLib.HarmonyPatch(typeof(DynamicCursorManager), nameof(DynamicCursorManager.PerformHoverDetection))]
internal static class Block_Cursor_Hover
{
    /// <summary>
    /// Skipping hover detection while blocked keeps the cursor manager from acting on world objects
    /// under the mouse.
    /// </summary>
    private static bool Prefix() => MenuBlock.Allow("hover detection");
}

[HarmonyLib.HarmonyPatch(typeof(DynamicCursorManager), "HandleGrabInput")]
internal static class Block_Cursor_Grab
{
    private static bool Prefix() => MenuBlock.Allow("grab input");
}
