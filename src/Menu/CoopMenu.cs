/*
 * Keeps the single active co-op menu view and sits between it and the networking, Steam and
 * settings code. Each time the menu opens, it picks the view again: the game-UI clipboard view
 * when MenuStyle is "Game" and that view builds, otherwise the IMGUI view. It also grabs the
 * cursor and freezes the player. Update and OnGUI do nothing while the menu is closed; when it is
 * open they refresh and draw the view, and poll Steam for friends every three seconds. Close
 * releases the cursor and blocks world input for another 0.3 seconds. Each action logs a "Menu:
 * clicked" line and then forwards to Net, Snapshot or SteamInvite.
 */
using System.Linq;
using UnityEngine;

namespace NestCoop.Menu;

/// Holds the active menu view and mediates between it and the rest of the mod.
internal static class CoopMenu
{
    /// <summary>
    /// One IMGUI instance is reused for the whole session; PickView returns it whenever the
    /// clipboard view is not chosen or cannot be built.
    /// </summary>
    private static readonly ImguiMenuView imgui = new();
    /// The menu actually being shown. Starts as IMGUI in case a swap fails part-way.
    public static IMenuView View { get; private set; } = imgui;
    /// <summary>
    /// Built lazily on the first "Game" open. It is set back to null after an exception, so the
    /// next open builds a fresh one.
    /// </summary>
    private static ClipboardMenuView clipboard;

    /// <summary>
    /// Runs on every Open, so a change to MenuStyle takes effect the next time the menu opens. The
    /// style is compared ignoring case, so "game" also selects the clipboard view.
    /// </summary>
    private static IMenuView PickView()
    {
        // Fall back to IMGUI rather than show a menu that can't be clicked.
        if (System.String.Equals(Mod.MenuStyle.Value, "Game", System.StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                clipboard ??= new ClipboardMenuView();
                if (clipboard.EnsureBuilt())
                {
                    return clipboard;
                }
            }
            catch (System.Exception ex)
            {
                Mod.Log.Error($"Clipboard menu failed, using the IMGUI menu: {ex}");
                clipboard = null;
            }
        }
        return imgui;
    }

    public static bool IsOpen { get; private set; }

    /// <summary>
    /// Falls back to "Not connected" when Net has no status line.
    /// </summary>
    public static string Status => Net.StatusLine ?? "Not connected";
    public static Role Role => Net.Role;
    public static bool Connected => Net.Active;
    public static bool UsingSteam => Net.UseSteam;
    public static string Version => Mod.Version;

    public static System.Collections.Generic.IEnumerable<(int id, string name)> Peers => Net.Peers;

    /// Friends playing IRON NEST right now, refreshed while the menu is open.
    public static System.Collections.Generic.IReadOnlyList<(ulong id, string name)> FriendsInGame => friends;

    /// <summary>
    /// Reassigned rather than edited: on a successful poll it takes the list from SteamApi, and on
    /// a failed poll it becomes an empty list.
    /// </summary>
    private static System.Collections.Generic.List<(ulong id, string name)> friends = new();
    /// <summary>
    /// Unscaled time at which Update may poll Steam again. Open and SetUseSteam set it to 0, which
    /// forces a poll on the next Update.
    /// </summary>
    private static float nextFriendRefresh;

    /// null when Steam came up fine.
    public static string SteamProblem { get; private set; }

    public static bool DebugLog
    {
        get => Mod.DebugLog.Value;
        set
        {
            // Returning early when the value is unchanged skips the log line and the preferences
            // save.
            if (Mod.DebugLog.Value == value)
            {
                return;
            }
            Clicked("debug logging " + (value ? "on" : "off"));
            Mod.DebugLog.Value = value;
            MelonLoader.MelonPreferences.Save();
        }
    }

    // --- actions ---

    public static void Host()
    {
        Clicked("Host");
        Net.StartHost();
    }

    public static void Join()
    {
        Clicked("Join");
        // Passes no target. JoinFriend passes the Steam id as a decimal string instead.
        Net.Join(null);
    }

    public static void JoinFriend(ulong steamId)
    {
        Clicked($"Join friend {steamId}");
        Net.Join(steamId.ToString());
    }

    /// Steam overlay's invite dialog for the game.
    public static void InviteFriends()
    {
        Clicked("Invite Steam friends");
        SteamInvite.OpenDialog();
    }

    public static void Resync()
    {
        Clicked("Resync from host");
        Snapshot.RequestResync();
    }

    public static void Leave()
    {
        Clicked("Leave");
        Net.Stop("left via menu", false);
    }

    /// <summary>
    /// Empty unless this side is the host. Names come from Avatars.NameOf rather than from the
    /// names in Net.Peers.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<(int id, string name)> Kickable =>
        Net.Role == Role.Host ? Net.Peers.Select(p => (p.Id, name: Avatars.NameOf(p.Id))).ToList() : (System.Collections.Generic.IEnumerable<(int, string)>)System.Linq.Enumerable.Empty<(int, string)>();

    /// <summary>
    /// Holds -1 when no kick is armed. Only one id can be armed at a time.
    /// </summary>
    private static int armedKick = -1;
    private static float armedUntil;

    /// True while this id was armed by the first click (the second click kicks).
    public static bool KickArmed(int id) => armedKick == id && UnityEngine.Time.unscaledTime < armedUntil;

    public static string KickLabel(int id, string name) =>
        KickArmed(id) ? "Click again to kick " + name : "Kick " + name;

    /// Two clicks: the first arms, the second (within four seconds) kicks.
    public static void Kick(int id)
    {
        // If a kick is armed at t=10 for id 3, a click on id 3 at t=12 kicks it. A click at t=15
        // is past the 14-second limit, so it arms id 3 again. A click on another id moves the arm
        // to that id.
        if (KickArmed(id))
        {
            armedKick = -1;
            Clicked($"kick {id}");
            Net.Kick(id);
            return;
        }
        armedKick = id;
        armedUntil = UnityEngine.Time.unscaledTime + 4f;
        Clicked($"kick {id} (armed)");
    }

    /// The overlay's last message while it is under 15 seconds old; otherwise null.
    public static string LastMessage =>
        Overlay.LastMessage != null && UnityEngine.Time.unscaledTime - Overlay.LastMessageTime < 15f
            ? Overlay.LastMessage
            : null;

    private static void Clicked(string what) => Mod.Log.Msg("Menu: clicked " + what);
    public static void SetUseSteam(bool steam)
    {
        // The transport can only change while disconnected, and only to a different value.
        // Localhost is stored as "LiteNetLib".
        if (Net.Active || steam == UsingSteam) return;
        Clicked(steam ? "switch to Steam" : "switch to Localhost");
        Mod.TransportName.Value = steam ? "Steam" : "LiteNetLib";
        MelonLoader.MelonPreferences.Save();
        // Polls friends on the next Update so the Steam list shows at once after switching.
        nextFriendRefresh = 0f;
    }

    // --- show / hide ---

    public static void Toggle()
    {
        // If the Esc menu was open, this key press only closes it and the co-op menu stays shut.
        if (IsOpen)
        {
            Close();
            return;
        }
        if (EscMenuBridge.CloseEscMenuIfOpen())
        {
            return; // this press was just the Esc menu closing
        }
        Open();
    }

    public static void Open()
    {
        if (IsOpen) return;
        // Open can also be called directly, not only through Toggle, so it closes the Esc menu
        // here too.
        EscMenuBridge.CloseEscMenuIfOpen();
        IsOpen = true;
        nextFriendRefresh = 0f;
        View = PickView();
        // The cursor is grabbed before Show. If Show throws, the error is logged but the menu
        // stays marked open with the cursor grabbed.
        Cursor.Grab(View.UsesGameUi);
        try { View.Show(true); }
        catch (System.Exception ex) { Mod.Log.Error($"Menu view Show failed: {ex}"); }
    }

    public static void Close()
    {
        // Calling Close when already closed does nothing, so both the Esc patch and the Close
        // button can call it.
        if (!IsOpen) return;
        Clicked("Close");
        IsOpen = false;
        try { View.Show(false); }
        catch (System.Exception ex) { Mod.Log.Error($"Menu view Show(false) failed: {ex}"); }
        Cursor.Release();
        // Closing at t=20.0 keeps BlocksWorld true until t=20.3.
        BlockWorldUntil = UnityEngine.Time.unscaledTime + 0.3f;
    }

    /// Keeps the world blocked briefly after closing, so the closing click doesn't reach it.
    public static float BlockWorldUntil { get; private set; }

    public static bool BlocksWorld => IsOpen || UnityEngine.Time.unscaledTime < BlockWorldUntil;

    public static void Update()
    {
        if (!IsOpen) return;
        // For a view that does not use the game UI, the cursor is unlocked and made visible on
        // every frame while the menu is open.
        if (!View.UsesGameUi) Cursor.KeepFree();
        try { View.Refresh(); }
        catch (System.Exception ex) { Mod.Log.Error($"Menu view Refresh failed: {ex}"); }
        // Polls only while the Steam transport is selected and the menu is open. A failed
        // SteamApi.Init clears the friend list and stores the reason in SteamProblem.
        if (UsingSteam && UnityEngine.Time.unscaledTime >= nextFriendRefresh)
        {
            nextFriendRefresh = UnityEngine.Time.unscaledTime + 3f;
            if (NestCoop.Transport.SteamApi.Init(out var problem))
            {
                friends = NestCoop.Transport.SteamApi.FriendsInThisGame();
                SteamProblem = null;
                return;
            }
            friends = new();
            SteamProblem = problem;
        }
    }

    public static void OnGUI()
    {
        if (!IsOpen) return;
        // An exception in Draw closes the menu, while a failed Refresh is only logged.
        try { View.Draw(); }
        catch (System.Exception ex)
        {
            Mod.Log.Error($"Menu view failed, closing menu: {ex}");
            Close();
        }
    }

    /// Frees the mouse and freezes the player while the menu is open, and puts both back on close.
    private static class Cursor
    {
        /// <summary>
        /// The presentation mode at grab time, put back by Release. haveSaved stops Release from
        /// applying a mode that was never captured.
        /// </summary>
        private static Il2Cpp.DynamicCursorManager.PresentationMode savedMode;
        private static bool haveSaved;
        /// <summary>
        /// Set only when Grab froze an active player, so Release unfreezes only what Grab froze.
        /// </summary>
        private static bool froze;

        private static Il2Cpp.DynamicCursorManager Manager() =>
            Registry.All<Il2Cpp.DynamicCursorManager>().FirstOrDefault();

        private static Il2Cpp.FirstPersonController Player() =>
            Registry.All<Il2Cpp.FirstPersonController>().FirstOrDefault();

        /// <summary>
        /// Frees the mouse for the menu through the cursor manager: RestoreMouseForMenu for the
        /// game UI, SwitchToFreeMouse otherwise. It then sets UI blocking and freezes the player
        /// only if the player is active in the hierarchy.
        /// </summary>
        public static void Grab(bool gameUi)
        {
            try
            {
                var mgr = Manager();
                if (mgr != null)
                {
                    savedMode = mgr._currentMode;
                    haveSaved = true;
                    if (gameUi) mgr.RestoreMouseForMenu();
                    else mgr.SwitchToFreeMouse();
                    mgr.SetUIBlocking(true, gameUi);
                }
                var player = Player();
                if (player != null && player.gameObject.activeInHierarchy)
                {
                    player.SetFrozen(true);
                    froze = true;
                }
            }
            catch (System.Exception ex)
            {
                Mod.Log.Warning("Menu: couldn't free the mouse: " + ex.Message);
            }
            // Runs even when no manager is found or the block above threw, so the IMGUI menu still
            // gets a free cursor.
            if (!gameUi) KeepFree();
        }

        public static void KeepFree()
        {
            UnityEngine.Cursor.lockState = CursorLockMode.None;
            UnityEngine.Cursor.visible = true;
        }

        public static void Release()
        {
            try
            {
                var mgr = Manager();
                if (mgr != null)
                {
                    mgr.SetUIBlocking(false, false);
                    if (haveSaved) mgr.SwitchToPresentationMode(savedMode);
                }
                if (froze)
                {
                    Player()?.SetFrozen(false);
                    froze = false;
                }
            }
            catch (System.Exception ex)
            {
                Mod.Log.Warning("Menu: couldn't restore the mouse: " + ex.Message);
            }
            // Cleared even after an exception, so a stale mode is not applied on a later Release.
            haveSaved = false;
        }
    }
}
