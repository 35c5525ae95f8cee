/*
 * Starts game instances and checks the kick button, the co-op menu in its clipboard and IMGUI
 * styles, and the terminal placed on the turret. The tests read the "screen" and "state" dumps and
 * the saved MelonPreferences file. Kick is a two-click action. The menu blocks world input while
 * open and hands Escape over to the game's own menu.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace NestCoop.Tests;

/// <summary>Jobs 5, 7 and 8: kick, the co-op menu (both styles) and the terminal, through started instances.</summary>
public class MenuTests
{
    /// <summary>
    /// Fails on the first missing part.
    /// </summary>
    static void Has(string text, params string[] parts)
    {
        foreach (var p in parts) Assert.Contains(p, text);
    }

    /// <summary>
    /// The saved settings file, read to prove a menu toggle was persisted and not only shown.
    /// </summary>
    static string Cfg(Game g) => File.ReadAllText(Path.Combine(g.Dir, "UserData", "MelonPreferences.cfg"));

    /// <summary>The middle of the IMGUI box `screen` lists with this text.</summary>
    static string Spot(string screen, string text)
    {
        var m = Regex.Match(screen, @"box \((\d+),(\d+) (\d+)x(\d+)\) " + Regex.Escape(text) + "\n");
        Assert.True(m.Success, $"no box '{text}' in:\n{screen}");
        float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
        return $"mouse {F(1) + F(3) / 2} {F(2) + F(4) / 2}";
    }

    [Fact]
    public void KickArmsOnTheFirstClickAndRemovesTheGuestOnTheSecond()
    {
        // Both instances share one port, so the second can join the first.
        int port = Game.FreePort();
        using var host = new Game(port);
        using var guest = new Game(port, "PlayerName = \"Bob\"");
        host.Send("key Backquote").Send("ui Host co-op").WaitFor("Hosting on");
        guest.Send("key Backquote").Send("ui Join localhost").WaitFor("Connected to host");
        host.WaitFor("player 1 is 'Bob'");
        guest.Send("wait 20");
        Has(guest.Block("screen"), "pad Leave session", "pad Resync from host");

        // The first click only arms the kick. The pad then changes to "Click again to kick", and
        // the guest must not be removed within 0.3.
        host.Send("wait 20").Send("ui Kick Bob").WaitFor("clicked kick 1 (armed)");
        host.Send("wait 20");
        Has(host.Block("screen"), "pad Leave session", "pad Click again to kick Bob");
        Assert.True(guest.Never("removed you", 0.3));
        host.Send("ui Click again to kick Bob").WaitFor("Removed Bob from the session");
        guest.WaitFor("Host removed you from the session");
        host.Send("wait 20");
        // Once the guest is gone, its kick pad disappears from the host's menu.
        Assert.DoesNotContain("Kick Bob", host.Block("screen"));
    }

    [Fact]
    public void ClipboardMenuRunsItsPadsBlocksTheWorldAndGivesWayToTheEscMenu()
    {
        using var g = new Game(Game.FreePort());
        g.Send("key Backquote").Send("wait 2");
        Has(g.Block("screen"), "board NestCoop Clipboard", "pad Host co-op", "pad Join localhost", "pad Network: Localhost", "pad Debug log: Off", "pad Close");

        // These world inputs go in while the menu is open. The switch stays off and the dial stays
        // at 0 because input is blocked.
        g.Send("click Turret/Panel/Light Switch").Send("drag Turret/Fuse Dial 3").Send("wait 2");
        Has(g.Block("state"), "Light Switch active=False", "Fuse Dial = 0.00", "frozen=True", "cursor=None/visible mode=Menu");

        // Switching the network pad and the debug pad changes their labels and writes Transport
        // and DebugLog into the settings file.
        g.Send("ui Network: Localhost").WaitFor("clicked switch to Steam");
        g.Send("ui Debug log: Off").WaitFor("clicked debug logging on");
        g.Send("wait 20");
        Has(g.Block("screen"), "pad Network: Steam", "pad Debug log: On");
        Has(Cfg(g), "Transport = \"Steam\"", "DebugLog = true");

        // Within 0.3 s of closing a world click still does nothing; after it, it presses.
        g.Send("key Escape").Send("click Turret/Panel/Light Switch").Send("wait 30").Send("click Turret/Panel/Light Switch").Send("wait 2");
        // The first Escape closes the co-op menu and must not open the game's Esc menu.
        g.WaitFor("Esc closes the co-op menu");
        Has(g.Block("state"), "Light Switch active=True", "frozen=False", "cursor=Locked/hidden mode=Gameplay");
        Assert.DoesNotContain("Esc menu opened", g.Log);

        g.Send("key Escape").WaitFor("Esc menu opened");
        // With the Esc menu open, the menu key closes it instead of opening the clipboard, which
        // leaves no boards open.
        g.Send("key Backquote").WaitFor("Esc menu closed");
        g.Send("wait 2");
        Assert.Contains("boards=[] esc=closed", g.Block("state"));
        g.Send("key Backquote").Send("wait 2").Send("ui Close").WaitFor("clicked Close");
    }

    [Fact]
    public void ImguiPanelRunsTheSameActionsByMouse()
    {
        // In the IMGUI style there are no board objects, so pads are clicked by mouse at the
        // centres Spot reads from the screen dump.
        using var g = new Game(Game.FreePort(), "MenuStyle = \"Imgui\"");
        g.Send("key Backquote").Send("wait 2");
        var screen = g.Block("screen");
        Assert.DoesNotContain("board", screen);
        g.Send(Spot(screen, "Host")).WaitFor("Hosting on");
        g.Send("click Turret/Panel/Light Switch").Send("wait 2");
        // The world click is still blocked, but the cursor mode is FreeMouse rather than the
        // clipboard's Menu.
        Has(g.Block("state"), "Light Switch active=False", "frozen=True", "cursor=None/visible mode=FreeMouse");
        screen = g.Block("screen");
        Assert.Contains("Leave session", screen);
        g.Send(Spot(screen, "[  ]  Debug logging (patch hits, network messages)")).WaitFor("clicked debug logging on");
        g.Send(Spot(screen, "Close")).WaitFor("clicked Close");
        // A state round trip before the settings file is read, so the close has been handled
        // first.
        g.Block("state");
        Assert.Contains("DebugLog = true", Cfg(g));
    }

    [Fact]
    public void TerminalOnTheTurretOpensTheMenuAndSendsNothing()
    {
        int port = Game.FreePort();
        using var host = new Game(port);
        using var guest = new Game(port);
        host.WaitFor("Terminal: built on .Collider.008");
        // The terminal's label text is part of the state dump.
        Assert.Contains("'NESTCOOP'", host.Block("state"));
        host.Send("key Home").WaitFor("Hosting on");
        guest.Send("key End").WaitFor("Connected to host");

        // Pressing the terminal opens only the host's own clipboard. The guest's boards must stay
        // empty.
        host.Send("click Turret/Colliders/.Collider.008/NestCoop Terminal/NestCoop Terminal").WaitFor("Terminal: pressed");
        host.Send("wait 2");
        Assert.Contains("boards=[NestCoop Clipboard]", host.Block("state"));
        // A press reaching the guest would be refused there, or open its own menu.
        Assert.True(guest.Never("press", 0.5));
        Assert.Contains("boards=[] ", guest.Block("state"));

        // The Terminal setting hides and shows the terminal while the game runs.
        host.Send("key Backquote").Send("set Terminal false").Send("wait 2");
        Assert.Contains("terminal: hidden", host.Block("state"));
        host.Send("set Terminal true").Send("wait 2");
        Assert.Contains("terminal: shown", host.Block("state"));
    }
}
