using System.Linq;

namespace NestCoop.Menu;

/// <summary>
/// SetOpenState and TrySetOpen are both patched, so either way of opening closes the co-op menu
/// first. These prefixes return void, so the game's method always runs.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Il2Cpp.EscapeMenuToggleUnityEvent), nameof(Il2Cpp.EscapeMenuToggleUnityEvent.SetOpenState))]
internal static class EscMenu_SetOpenState
{
    private static void Prefix(bool open)
    {
        PatchLog.Hit("EscapeMenuToggleUnityEvent.SetOpenState", $"open={open}");
        if (open) EscMenuBridge.BeforeEscMenuOpens();
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2Cpp.EscapeMenuToggleUnityEvent), nameof(Il2Cpp.EscapeMenuToggleUnityEvent.TrySetOpen))]
internal static class EscMenu_TrySetOpen
{
    private static void Prefix(bool open)
    {
        PatchLog.Hit("EscapeMenuToggleUnityEvent.TrySetOpen", $"open={open}");
        if (open) EscMenuBridge.BeforeEscMenuOpens();
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2Cpp.EscapeMenuToggleUnityEvent), nameof(Il2Cpp.EscapeMenuToggleUnityEvent.HandleActionStarted))]
internal static class EscMenu_HandleActionStarted
{
    /// <summary>
    /// Returning false skips the game's handler while the co-op menu is open. The Esc press then
    /// only closes the co-op menu and doesn't also open the pause menu.
    /// </summary>
    private static bool Prefix()
    {
        PatchLog.Hit("EscapeMenuToggleUnityEvent.HandleActionStarted", null);
        if (!CoopMenu.IsOpen) return true;
        Mod.Log.Msg("Menu: Esc closes the co-op menu");
        CoopMenu.Close();
        return false;
    }
}

/// The game's own Esc / pause menu and ours don't coexist: opening one
/// closes the other, and Esc closes the co-op menu when it is open.
internal static class EscMenuBridge
{
    /// The open pause menu, if any.
    private static Il2Cpp.EscapeMenuToggleUnityEvent OpenEscMenu() =>
        Registry.All<Il2Cpp.EscapeMenuToggleUnityEvent>().FirstOrDefault(m => m != null && m.IsOpen);

    /// Closes the game's menu while ours is opening. True if one was open.
    public static bool CloseEscMenuIfOpen()
    {
        var menu = OpenEscMenu();
        if (menu == null) return false;
        Mod.Log.Msg("Menu: closing the Esc menu");
        try
        {
            // TrySetOpen(false) runs the menu's own close sequence.
            if (!menu.TrySetOpen(false)) menu.ForceClose(true);
        }
        catch (System.Exception ex)
        {
            Mod.Log.Warning("Menu: couldn't close the Esc menu: " + ex.Message);
        }
        // True even if closing threw, so Toggle still treats the press as used up.
        return true;
    }

    public static void BeforeEscMenuOpens()
    {
        if (!CoopMenu.IsOpen) return;
        Mod.Log.Msg("Menu: Esc menu opening — closing the co-op menu");
        CoopMenu.Close();
    }
}
