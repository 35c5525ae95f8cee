using System;
using Il2CppHeathen.SteamworksIntegration;
using Il2CppSteamTools;
using MelonLoader;
using NestCoop.Transport;

namespace NestCoop;

/// <summary>
/// Steam invites & Join Game. The player's Steamworks presence publishes a join
/// string so Steam knows this game can be joined; a friend's "Join Game" — or
/// accepting a Steam invite in-game — lands in the game as our launch option
/// "+nestcoop_join &lt;hostSteamId&gt;" and we join that host. Needs the Steam overlay.
/// </summary>
internal static class SteamInvite
{
    /// <summary>
    /// Matched case-insensitively anywhere in a string; the first space-separated token after it
    /// must parse as the host's Steam ID.
    /// </summary>
    const string Token = "+nestcoop_join";

    static bool checkedLaunch;
    static bool subscribed;
    /// <summary>
    /// Zero means no join is pending. The value comes from a Steam callback and is read by Update
    /// on the main thread.
    /// </summary>
    static ulong pendingJoin;
    /// <summary>
    /// Frames spent waiting for the current session to stop before joining.
    /// </summary>
    static int pendingStep;

    // keep a strong reference to the subscribed delegate
    static SteamRichPresenceJoinRequestedDelegate joinRequested;

    /// <summary>
    /// For a Steam ID of 123 this gives "+nestcoop_join 123", which TryParse turns back into 123.
    /// </summary>
    public static string ConnectString => $"{Token} {SteamApi.MySteamId}";

    /// <summary>Called after we started hosting over Steam: set presence so the
    /// session is joinable (Join Game / invites) and log how friends join.</summary>
    public static void OnHostingStarted()
    {
        SteamApi.SetPresence("connect", ConnectString);
        SteamApi.SetPresence("status", "Hosting NestCoop co-op");
        Mod.Log.Msg("SteamInvite: friends can now use Join Game / invites");
    }

    public static void OnStopped()
    {
        // Errors are swallowed so stopping a session never throws because of Steam.
        try { SteamApi.ClearPresence(); } catch { }
    }

    /// <summary>Open the Steam overlay's invite dialog for this session
    /// (host only, Steam transport).</summary>
    public static void OpenDialog()
    {
        if (Net.Role != Role.Host || !Net.UseSteam)
        {
            Overlay.Toast("Host over Steam first (Network: Steam → Host)", 4f);
            return;
        }
        if (!SteamApi.Init(out string error))
        {
            Overlay.Toast("Steam unavailable: " + error, 4f);
            return;
        }
        SteamApi.OpenInviteDialog(ConnectString);
        Overlay.Toast("Steam invite dialog opened (needs the Steam overlay). Friends must start the game with r2modman.", 8f);
    }

    /// <summary>Listen for Steam join requests (invite accepted / Join Game
    /// clicked) while the game runs.</summary>
    public static void Subscribe()
    {
        if (subscribed) return;
        // Set before the attempt so a failed subscription is not retried every frame from
        // CheckLaunchJoin.
        subscribed = true;
        try
        {
            // The method group is first made an Action, which converts to the game's delegate
            // type.
            joinRequested = (SteamRichPresenceJoinRequestedDelegate)(Action<UserData, string>)OnJoinRequested;
            Events.OnRichPresenceJoinRequested += joinRequested;
            Mod.Log.Msg("SteamInvite: listening for Steam invites / Join Game while running");
        }
        catch (Exception ex)
        {
            Mod.Log.Warning("SteamInvite: couldn't listen for Steam join requests (" + ex.Message + "); use the co-op menu to join");
        }
    }

    static void OnJoinRequested(UserData friend, string connect)
    {
        try
        {
            Mod.Log.Msg("SteamInvite: Steam join request '" + connect + "'");
            if (!TryParse(connect, out ulong host)) { Mod.Log.Warning("SteamInvite: not a NestCoop join string; ignored"); return; }
            if (SteamApi.Init(out _) && host == SteamApi.MySteamId) return;   // our own host presence
            // A later request replaces an earlier pending one and restarts the leave sequence.
            pendingJoin = host;                       // join on the main thread (Update)
            pendingStep = 0;
        }
        catch (Exception ex) { Mod.Log.Error($"SteamInvite: join request failed: {ex}"); }
    }

    // ============================== deferred join ==============================

    /// <summary>Main-thread tick: leave the current session, then join the host
    /// that requested a Steam invite. Called every frame from the mod's Update.</summary>
    public static void Update()
    {
        if (pendingJoin == 0) return;

        if (Net.Active)
        {
            // Stop is requested only on the first frame; later frames just wait for Net.Active to
            // turn false.
            if (pendingStep == 0)
            {
                Overlay.Toast("Leaving this session to join the Steam invite", 4f);
                Net.Stop("joining a Steam invite", quiet: false);
            }
            pendingStep++;
            // Gives up after 120 frames of waiting.
            if (pendingStep > 120)
            {
                Mod.Log.Warning("SteamInvite: couldn't leave the current session; invite dropped");
                pendingJoin = 0;
            }
            return;
        }

        ulong host = pendingJoin;
        // Cleared before joining so the next frame does not join a second time.
        pendingJoin = 0;
        Mod.Log.Msg($"SteamInvite: joining {host} from a Steam invite");
        Mod.TransportName.Value = "Steam";
        // The Steam transport choice is saved, so it is kept across restarts.
        MelonPreferences.Save();
        Overlay.Toast("Joining from Steam invite ...", 4f);
        Net.Join(host.ToString());
    }

    static bool TryParse(string line, out ulong host)
    {
        host = 0;
        if (string.IsNullOrEmpty(line)) return false;
        int i = line.IndexOf(Token, StringComparison.OrdinalIgnoreCase);
        if (i < 0) return false;
        // Example: "x +NestCoop_Join 123 y" leaves "123 y", and the first token "123" is parsed.
        // An empty or non-numeric token returns false.
        string rest = line[(i + Token.Length)..].Trim();
        return ulong.TryParse(rest.Split(' ', 2)[0], out host);
    }

    /// <summary>Called each frame until the game is up: if the player launched
    /// (or "launched" via Steam invite) with the join argument, connect.</summary>
    public static void CheckLaunchJoin()
    {
        Subscribe();                       // make sure we're listening for Steam invites
        if (checkedLaunch || Net.Active) return;
        // Set only once no session is active, so the command line is checked at most once.
        checkedLaunch = true;

        string cmd = string.Join(" ", Environment.GetCommandLineArgs());
        // The process arguments and Steam's launch command line are both searched. Steam errors
        // leave just the process arguments.
        try { if (SteamApi.Init(out _)) cmd += " " + SteamApi.LaunchCommandLine(); } catch { }
        if (cmd.IndexOf(Token, StringComparison.OrdinalIgnoreCase) < 0) return;
        if (!TryParse(cmd, out ulong host)) { Mod.Log.Warning("SteamInvite: bad join string on the command line"); return; }

        Mod.Log.Msg($"SteamInvite: launched from an invite — joining {host}");
        Mod.TransportName.Value = "Steam";
        Net.Join(host.ToString());
    }
}
