/*
 * Draws the co-op menu as an IMGUI panel whose height is recomputed on each Draw call, using
 * CoopMenu's state and actions. Rows are placed by a small layout cursor (x, y, w) that Next moves
 * down the panel. Buttons are plain boxes that react to a left mouse-down and consume the event,
 * rather than GUI.Button. Show and Refresh do nothing and EnsureBuilt always succeeds, so this
 * view is always available as a fallback.
 */
using System.Linq;
using UnityEngine;

namespace NestCoop.Menu;

/// The menu as a grey panel at top-left drawn with IMGUI.
internal sealed class ImguiMenuView : IMenuView
{
    /// <summary>
    /// False, so CoopMenu frees the cursor on every Update while this view is open.
    /// </summary>
    public bool UsesGameUi => false;
    public bool EnsureBuilt() => true;
    public void Show(bool show) { }
    public void Refresh() { }
    /// <summary>
    /// Updated on each Draw with the panel's screen rectangle.
    /// </summary>
    public static Rect LastWindow;

    private const float W = 420f;
    private const float Pad = 12f;
    private const float Row = 26f;
    private const float Gap = 6f;
    private const int MaxFriendsShown = 6;

    // Layout cursor
    private float x, y, w;

    /// <summary>
    /// Returns a full-width row at the cursor and moves down by its height plus Gap. For example,
    /// with y=72 a default row sits at 72 and y becomes 104.
    /// </summary>
    private Rect Next(float h = Row)
    {
        var r = new Rect(x, y, w, h);
        y += h + Gap;
        return r;
    }

    private void Space(float h = 8f) => y += h;

    private static Event Ev => Event.current;
    private static bool Hover(Rect r) => Ev != null && r.Contains(Ev.mousePosition);

    /// true on the frame the button is clicked.
    private static bool Button(Rect r, string label, bool enabled = true)
    {
        if (!enabled)
        {
            GUI.Box(r, $"<color=#888888>{label}</color>");
            return false;
        }
        GUI.Box(r, label);
        if (Hover(r)) GUI.Box(r, "");
        if (Ev != null && Ev.type == EventType.MouseDown && Ev.button == 0 && r.Contains(Ev.mousePosition))
        {
            Ev.Use();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the flipped value on the click frame. Callers compare the result with the old value
    /// to see whether it changed.
    /// </summary>
    private static bool Toggle(Rect r, bool value, string label)
    {
        if (Button(r, $"{(value ? "[x]" : "[  ]")}  {label}")) return !value;
        return value;
    }

    public void Draw()
    {
        var friendsList = CoopMenu.UsingSteam ? CoopMenu.FriendsInGame : null;
        // When Steam is selected, at least one row is reserved for the "none" or error line, and
        // at most six for friends. Nine friends give 330+40+6*32 = 562; no friends give 402;
        // localhost gives 330.
        int friendRows = friendsList == null ? 0 : System.Math.Max(1, System.Math.Min(friendsList.Count, MaxFriendsShown));
        float height = 330f + (CoopMenu.UsingSteam ? 40f + friendRows * 32f : 0f);

        var rect = new Rect(40f, 60f, W, height);
        LastWindow = rect; // the overlay uses this to tell a click on the menu from one in the level
        GUI.Box(rect, "");
        GUI.Box(rect, ""); // second fill so the panel looks solid over busy backgrounds

        x = rect.x + Pad;
        y = rect.y + Pad;
        w = rect.width - Pad * 2;

        GUI.Label(Next(), $"<b>NestCoop {CoopMenu.Version}</b>   —   {CoopMenu.Status}");
        GUI.Label(Next(22f), CoopMenu.LastMessage != null ? $"<color=#f0b040>» {CoopMenu.LastMessage}</color>" : "");
        Space(2f);

        bool usingSteam = CoopMenu.UsingSteam;
        // Transport and connect controls show only while disconnected. Under Steam only Host
        // shows, since guests join from the friend list below.
        if (!CoopMenu.Connected)
        {
            bool wanted = Toggle(Next(), usingSteam, usingSteam ? "Steam (play with friends)" : "Localhost (testing with FakePeer)");
            if (wanted != usingSteam) CoopMenu.SetUseSteam(wanted);

            var half = Next(Row + 6f);
            if (CoopMenu.UsingSteam)
            {
                if (Button(half, "Host")) CoopMenu.Host();
            }
            else
            {
                // With W=420 and Pad=12, w is 396, so each half button is (396-6)/2 = 195 wide.
                float bw = (w - Gap) / 2f;
                if (Button(new Rect(half.x, half.y, bw, half.height), "Host")) CoopMenu.Host();
                if (Button(new Rect(half.x + bw + Gap, half.y, bw, half.height), "Join localhost")) CoopMenu.Join();
            }
        }
        else
        {
            if (Button(Next(Row + 6f), "Leave session")) CoopMenu.Leave();

            if (CoopMenu.Role == Role.Host && CoopMenu.UsingSteam)
            {
                if (Button(Next(), "Invite Steam friends")) CoopMenu.InviteFriends();
            }
            if (CoopMenu.Role == Role.Guest)
            {
                if (Button(Next(), "Resync from host")) CoopMenu.Resync();
            }
        }

        Space(8f);
        GUI.Label(Next(), CoopMenu.Role == Role.Host ? "<b>Connected guests</b>" : "<b>Connected to</b>");
        int rows = 0;
        // Empty unless this side is the host, so a guest sees every peer as a plain label.
        var kickable = CoopMenu.Kickable.ToDictionary(k => k.id, k => k.name);
        foreach (var (id, name) in CoopMenu.Peers)
        {
            var r = Next(22f);
            rows++;
            if (kickable.TryGetValue(id, out _))
            {
                // The name is narrowed to leave 190 px plus Gap for the Kick button at the row's
                // right edge.
                GUI.Label(new Rect(r.x, r.y, r.width - 190f - Gap, r.height), $"   • {name}");
                if (Button(new Rect(r.xMax - 190f, r.y, 190f, r.height), CoopMenu.KickArmed(id) ? "Click again to kick" : "Kick"))
                    CoopMenu.Kick(id);
            }
            else
            {
                GUI.Label(r, $"   • {name}");
            }
        }
        // Only when no peer rows were drawn; the text depends on whether a session is connected.
        if (rows == 0) GUI.Label(Next(22f), CoopMenu.Connected ? "   (nobody yet)" : "   (not connected)");

        Space(8f);
        if (friendsList != null)
        {
            GUI.Label(Next(), "<b>Steam friends playing IRON NEST</b>");
            if (CoopMenu.SteamProblem != null)
            {
                GUI.Label(Next(), "   Steam unavailable: " + CoopMenu.SteamProblem);
            }
            else if (friendsList.Count == 0)
            {
                GUI.Label(Next(), "   (none right now)");
            }
            else
            {
                // At most MaxFriendsShown rows are drawn; the rest are summed up in one "and N
                // more" line.
                for (int i = 0; i < System.Math.Min(friendsList.Count, MaxFriendsShown); i++)
                {
                    var r = Next();
                    GUI.Label(new Rect(r.x + 8f, r.y, r.width - 100f, r.height), friendsList[i].name);
                    // Join is disabled while already in a session.
                    if (Button(new Rect(r.xMax - 84f, r.y, 84f, r.height), "Join", !CoopMenu.Connected))
                        CoopMenu.JoinFriend(friendsList[i].id);
                }
                if (friendsList.Count > MaxFriendsShown)
                    GUI.Label(Next(22f), $"   … and {friendsList.Count - MaxFriendsShown} more");
            }
            Space(8f);
        }

        // The setter is called only on a real change, which is when it logs and saves preferences.
        bool debugLog = Toggle(Next(), CoopMenu.DebugLog, "Debug logging (patch hits, network messages)");
        if (debugLog != CoopMenu.DebugLog) CoopMenu.DebugLog = debugLog;

        // Key hints sit just above the close button.
        GUI.Label(new Rect(rect.x + Pad, rect.yMax - Pad - 30f - Row, w, 22f),
            $"Keys: {Mod.MenuKey.Value} menu · {Mod.HostKey.Value} host · {Mod.JoinKey.Value} join · {Mod.LeaveKey.Value} leave");

        // The close button sits just above the panel's bottom edge.
        if (Button(new Rect(rect.x + Pad, rect.yMax - Pad - 30f, w, 30f), "Close"))
            CoopMenu.Close();
    }
}
