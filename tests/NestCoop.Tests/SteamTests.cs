/*
 * Runs game instances on the Steam transport and checks hosting, joining, refusals, kicking,
 * invites and the case with no Steam client, through log lines and the overlay. Each instance is
 * told through environment variables which user it is, which friends it has and, optionally, its
 * launch string. Start always puts Transport = "Steam" before the other preferences and still
 * takes a free port.
 */
using System.Text.RegularExpressions;

namespace NestCoop.Tests;

/// <summary>Job 19: Steam, through started instances with the Steam client's stand-in.</summary>
public class SteamTests
{
    /// <summary>Ids unique in this run, from a random start, so runs side by side use other ports.</summary>
    static readonly ulong Base = 76561198000000000UL + (ulong)Random.Shared.Next(0, 20000);
    /// <summary>
    /// Incremented with Interlocked so players created from several threads get distinct ids; the
    /// first id is Base + 1.
    /// </summary>
    static int next;
    internal static ulong NewId() => Base + (ulong)Interlocked.Increment(ref next);

    /// <summary>
    /// ToString gives "id name", the form each user and friend takes in the environment variables;
    /// friends are joined with commas.
    /// </summary>
    sealed record Player(ulong Id, string Name) { public override string ToString() => $"{Id} {Name}"; }

    static Player New(string name) => new(NewId(), name);

    static Game Start(Player me, IEnumerable<Player> friends, string prefs = "", string args = "", string launch = null)
    {
        var env = new Dictionary<string, string> { ["STEAM_STANDIN_USER"] = me.ToString(), ["STEAM_STANDIN_FRIENDS"] = string.Join(",", friends) };
        if (launch != null) env["STEAM_STANDIN_LAUNCH"] = launch;
        return new Game(Game.FreePort(), "Transport = \"Steam\"\n" + prefs, args, env);
    }

    [Fact]
    public void FriendHostsWithPresenceAndInvitesAndTheFirstFriendJoinsWithPingAndLeaves()
    {
        Player alice = New("Alice"), bob = New("Bob");
        using var b = Start(bob, [alice], "MenuStyle = \"Imgui\"");
        using var a = Start(alice, [bob], "MenuStyle = \"Imgui\"");
        // Bob's menu must list Alice, his only friend.
        b.Send("key Backquote").Send("wait 10");
        Assert.Contains("Alice", b.Block("screen"));

        // Hosting publishes a connect string holding the host's own id, in the same token form the
        // join-string tests parse.
        a.Send("key Home").WaitFor($"[Steam] rich presence connect = \"+nestcoop_join {alice.Id}\"");
        b.Send("key Backquote").Send("key End").WaitFor($"Steam: connected Alice ({alice.Id})");
        a.WaitFor($"Steam: connected Bob ({bob.Id})");
        // The waits give time for the ping to be measured before each overlay shows it in
        // milliseconds.
        b.Send("wait 90");
        Assert.Matches(@"GUEST  \(connected, \d+ ms\)", b.Block("screen"));
        a.Send("key Backquote").Send("wait 60");
        Assert.Matches(@"Bob, \d+ ms", a.Block("screen"));
        // The click at 100,180 in the open menu must bring up the invite dialog with the same
        // connect string.
        a.Send("mouse 100 180").WaitFor($"[Steam] invite dialog: connect \"+nestcoop_join {alice.Id}\"");

        b.Send("key Delete");
        a.WaitFor("Guest #1 Bob left");
    }

    [Fact]
    public void JoinTargetPicksTheNamedFriendOrTheSteamIdGiven()
    {
        Player alice = New("Alice"), bob = New("Bob"), carol = New("Carol");
        using var a = Start(alice, [bob]);
        using var c = Start(carol, [bob]);
        // Bob's first friend is Carol, who isn't hosting, so the target ALI must pick Alice by
        // part of her name. The later join uses her numeric id instead.
        using var b = Start(bob, [carol, alice], "SteamJoinTarget = \"ALI\"");
        a.Send("key Home").WaitFor("Hosting via Steam");
        b.Send("key End").WaitFor($"Steam: connected Alice ({alice.Id})");
        b.Send("key Delete").WaitFor("Disconnected (leave key)");
        b.Send($"set SteamJoinTarget {alice.Id}").Send("key End").WaitFor($"Steam: connected Alice ({alice.Id})");
    }

    [Fact]
    public void AnotherGameBuildIsRefusedWithTheVersionExplanation()
    {
        Player alice = New("Alice"), bob = New("Bob");
        using var a = Start(alice, [bob]);
        using var b = Start(bob, [alice], args: "--version 2.0");
        a.Send("key Home").WaitFor("Hosting via Steam");
        Assert.Contains("Version mismatch — game build: host has 1.", b.Send("key End").WaitFor("Net: couldn't join:"));
    }

    [Fact]
    public void PastMaxPlayersIsFullAndAKickedFriendIsRefusedUntilHostingStops()
    {
        Player alice = New("Alice"), bob = New("Bob");
        // MaxPlayers = 1 counts only the host, so every guest is refused as full until the limit
        // is raised.
        using var a = Start(alice, [bob], "MaxPlayers = 1");
        using var b = Start(bob, [alice]);
        a.Send("key Home").WaitFor("Hosting via Steam");
        Assert.Contains("The session is full", b.Send("key End").WaitFor("Net: couldn't join:"));

        a.Send("set MaxPlayers 4");
        b.Send("key End").WaitFor("Connected to host");
        a.WaitFor("Avatars: player 1 is 'Bob'");
        // Kicking takes two clicks, the second on the confirm label, with waits between them so
        // the menu can redraw.
        a.Send("key Backquote").Send("wait 30").Send("ui Kick Bob").Send("wait 30").Send("ui Click again to kick Bob");
        Assert.Contains("removed you", b.WaitFor("Net: couldn't join:"));
        Assert.Contains("removed you", b.Send("key End").WaitFor("Net: couldn't join:"));

        // Stopping and hosting again clears the kick, so Bob is admitted.
        a.Send("key Delete").Send("key Home").WaitFor("Hosting via Steam");
        b.Send("key End").WaitFor("Connected to host");
    }

    [Fact]
    public void AJoinRequestLeavesTheSessionAndTheLaunchJoinStringJoins()
    {
        Player alice = New("Alice"), bob = New("Bob"), carol = New("Carol");
        using var a = Start(alice, [bob, carol], Game.Debug);
        a.Send("key Home").WaitFor("Hosting via Steam");
        // Bob joins from a command-line argument and Carol from the launch-string variable; both
        // must reach Alice.
        using var b = Start(bob, [alice], args: $"+nestcoop_join {alice.Id}");
        b.WaitFor($"Steam: connected Alice ({alice.Id})");
        using var c = Start(carol, [alice], launch: $"+nestcoop_join {alice.Id}");
        c.WaitFor($"Steam: connected Alice ({alice.Id})");

        a.Send("key PageUp");
        Assert.Contains($"OK as Alice ({alice.Id}), app ", a.WaitFor("Steam check:"));
        Assert.Contains($"Friends in IRON NEST: Bob ({bob.Id}), Carol ({carol.Id})", a.Log);

        // Bob becomes a host himself, and the steam-join command must drop that session before
        // joining Alice.
        b.Send("key Delete").Send("key Home").WaitFor("Hosting via Steam");
        b.Send($"steam-join \"+nestcoop_join {alice.Id}\"").WaitFor("Disconnected (joining a Steam invite)");
        b.WaitFor($"Steam: connected Alice ({alice.Id})");
    }

    [Fact]
    public void WithoutTheSteamClientHostingSaysSteamIsUnavailable()
    {
        // This instance gets none of the Steam environment variables, so hosting must fail and
        // show the reason on screen.
        using var g = new Game(Game.FreePort(), "Transport = \"Steam\"\nMenuStyle = \"Imgui\"");
        g.Send("key Backquote").Send("key Home").WaitFor("Could not host via Steam");
        Assert.Contains("Steam unavailable: Steam client not running", g.Block("screen"));
    }
}
