/*
 * Starts real game instances through Game, drives them with text commands and waits on their log
 * lines to check loading, hosting, joining and leaving. Home hosts, End joins and Delete leaves.
 * Send returns the instance so commands can chain, WaitFor returns the first line containing the
 * text, and Block("screen") returns what the overlay shows. Each test takes its own free port so
 * that instances from different tests don't collide.
 */
using System.Net;
using System.Net.Sockets;

namespace NestCoop.Tests;

/// <summary>Jobs 1-4 and 6: load, host, join, leave and the overlay, through started instances.</summary>
public class SessionTests
{
    [Fact]
    public void LoadsWithEveryPatchAndItsPreferences()
    {
        int port = Game.FreePort();
        // The second argument is preference text for the instance's MelonPreferences.cfg. The file
        // must keep it and also gain defaults such as MenuStyle.
        using var g = new Game(port, "PlayerName = \"Ada\"");
        Assert.Contains("NestCoop 0.9.10 loaded (key NestCoop|0.9.10|", g.Log);
        Assert.Contains("Harmony patched 53 methods.", g.Log);
        string cfg = File.ReadAllText(Path.Combine(g.Dir, "UserData", "MelonPreferences.cfg"));
        Assert.Contains("PlayerName = \"Ada\"", cfg);
        Assert.Contains("MenuStyle = \"Game\"", cfg);
    }

    [Fact]
    public void HostListensOnItsPortOnceAndShowsItsStatus()
    {
        int port = Game.FreePort();
        using var g = new Game(port);
        g.Send("key Home").WaitFor($"Net: Hosting on localhost:{port}");
        // Hosting a second time must not open a second listener; it only reports the role already
        // held.
        g.Send("key Home").WaitFor("Net: Already Host");
        Assert.Contains("NestCoop: HOST  (0 guests) | Already Host", g.Block("screen"));
    }

    [Fact]
    public void HostOnAPortInUseSaysSo()
    {
        int port = Game.FreePort();
        // Binding a UDP socket on the loopback port first makes the host's own bind fail.
        using var taken = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        taken.Bind(new IPEndPoint(IPAddress.Loopback, port));
        using var g = new Game(port);
        g.Send("key Home").WaitFor($"Could not host on port {port} (in use?)");
    }

    [Fact]
    public void JoinGetsNamesMissionReloadAndControlStateFromTheHost()
    {
        int port = Game.FreePort();
        using var host = new Game(port, "PlayerName = \"Hana\"");
        host.Send("key Home").WaitFor("Hosting");
        using var guest = new Game(port, "PlayerName = \"Gil\"");
        guest.Send("key End").WaitFor("Net: Connected to host");
        host.WaitFor("Guest #1 joined");
        host.WaitFor("MissionSync: sent state to guest #1: MainMenu");
        host.WaitFor("sent snapshot to guest #1 (2 reload states)");
        host.WaitFor("ControlSync: sent 3 control values to guest #1");
        host.WaitFor("Avatars: player 1 is 'Gil'");
        guest.WaitFor("Avatars: player 0 is 'Hana'");
        Assert.Contains("NestCoop: GUEST  (connected", guest.Block("screen"));
    }

    [Fact]
    public void JoinIsRefusedForAnotherBuildAFullSessionOrNoHost()
    {
        int port = Game.FreePort();
        // MaxPlayers counts the host: with 2, the first guest fills the session and the next one
        // is refused as full.
        using var host = new Game(port, "MaxPlayers = 2");
        host.Send("key Home").WaitFor("Hosting");
        // --version changes the reported game build, so this key differs from the host's only in
        // the build part.
        using (var other = new Game(port, args: "--version 9.9.9"))
            other.Send("key End").WaitFor("Version mismatch — game build: host has 1.0.4/");
        using var first = new Game(port);
        first.Send("key End").WaitFor("Connected to host");
        using (var late = new Game(port))
            late.Send("key End").WaitFor("couldn't join: The session is full (host's MaxPlayers).");
        // A fresh free port has no host behind it, so the join cannot reach anyone.
        using var lonely = new Game(Game.FreePort());
        lonely.Send("key End").WaitFor("couldn't join: couldn't reach the host (is it hosting?)");
    }

    [Fact]
    public void LeaveEndsTheSessionOnEverySideAndSavesTheLog()
    {
        int port = Game.FreePort();
        using var host = new Game(port);
        host.Send("key Home").WaitFor("Hosting");
        using var a = new Game(port);
        a.Send("key End").WaitFor("Connected to host");
        using var b = new Game(port);
        b.Send("key End").WaitFor("Connected to host");
        host.WaitFor("Guest #2 joined");

        a.Send("key Delete").WaitFor("Net: Disconnected (leave key)");
        string saved = a.WaitFor("LogSaver: session log saved to ");
        // The saved path is everything after "saved to " (9 characters) in the line WaitFor
        // returned.
        string log = File.ReadAllText(saved[(saved.IndexOf("saved to ") + 9)..]);
        Assert.StartsWith("==== NestCoop session log ====", log);
        Assert.Contains("Role:       guest", log);
        Assert.Contains("==== MelonLoader Latest.log ====", log);
        host.WaitFor("Net: Guest #1 left the session");
        // Guest numbers match player numbers: guest #1 on the host is player 1 to the other guest.
        b.WaitFor("Net: Player 1 left");

        host.Send("key Delete").WaitFor("Net: Disconnected (leave key)");
        // When the host leaves, the remaining guest stops on its own.
        b.WaitFor("Net: stopped (lost host)");
        host.WaitFor("LogSaver: session log saved to ");
    }
}
