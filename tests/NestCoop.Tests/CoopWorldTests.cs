/*
 * Drives two or three started game instances through a Session and checks, from their logs and
 * "state" dumps, that combat, avatars and item placement come out the same on every machine. Each
 * step sends a text command to one Game. It then waits for a log line on another Game, which shows
 * the message has arrived before anything is asserted. The final checks read the whole state
 * block, so they see what the host kept and what a guest's own attempt left untouched.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace NestCoop.Tests;

/// <summary>Job 14: shots, entities, turret moves and valve damage are the host's.</summary>
public class CombatTests
{
    [Fact]
    public void TheHostDecidesShotsEntitiesMovesAndValves()
    {
        using var s = new Session("", Game.Debug);
        // Games are indexed in the order of the Session's config arguments, and index 0 is the one
        // the others join.
        var (host, guest) = (s.Games[0], s.Games[1]);
        host.Send("mission OP1 M1");
        // Waiting for the guest to report the mission running keeps the combat commands below from
        // racing the mission load there.
        guest.WaitFor("mission M1 running");

        host.Send("fire 0");
        guest.WaitFor("Gun: shell fired (1)");
        // The guest's own shot is skipped rather than counted, so both sides must still read
        // shots=[1, 0] at the end.
        guest.Send("fire 1");
        guest.WaitFor("Combat: guest FireShell skipped");
        host.Send("entity E1 Spotted 80 20");
        // Neither of these two guest changes may take effect: E2 must stay Hidden and Valve B must
        // stay at 0.00 on the guest.
        guest.Send("entity E2 Destroyed");
        guest.Send("valve Turret/Valves/Valve B 0.3");
        // A move asked for on the guest still shows on both sides, and the dodge flag comes back
        // as "dodging counter-battery".
        guest.Send("move 5 0 3 dodge");
        host.WaitFor("turret moved to (5.00, 0.00, 3.00) (dodging counter-battery)");
        guest.WaitFor("turret moved to (5.00, 0.00, 3.00) (dodging counter-battery)");
        // The host's valve change is sent last, so waiting for it on the guest also means every
        // earlier message has been handled.
        host.Send("valve Turret/Valves/Valve A 0.4");

        // StateWith polls the guest until its state shows Valve A at 0.40. The host's block is
        // read once, with no waiting.
        string g = guest.StateWith("Valve A = 0.40"), h = host.Block("state");
        Assert.Contains("shots=[1, 0]", h);
        Assert.Contains("shots=[1, 0]", g);
        Assert.Matches(@"entity E1 \w+ at \S+ Spotted hp=80 armour=20", g);
        Assert.Matches(@"entity E2 \w+ at \S+ Hidden", g);
        Assert.Contains("pos=(5.00, 0.00, 3.00)", g);
        Assert.Contains("valve Turret/Valves/Valve A = 0.40", g);
        Assert.Contains("valve Turret/Valves/Valve B = 0.00", g);
    }
}

/// <summary>Job 16: each player sees the others as named, coloured figures that follow them.</summary>
public class AvatarTests
{
    /// <summary>
    /// Groups: 1 player id, 2 name, 3 the four colour components, 4 the text inside the position
    /// brackets, 5 head value, 6 model name.
    /// </summary>
    static readonly Regex Line = new(@"avatar NestCoop Avatar (\d+) name=(\S+) color=(\S+ \S+ \S+ \S+) pos=\(([^)]*)\) head=(\S+) model=(\w+)");

    /// <summary>The figure for player id in a state block, or null.</summary>
    static Match Avatar(string state, int id) => Line.Matches(state).FirstOrDefault(m => m.Groups[1].Value == id.ToString());

    /// <summary>
    /// Invariant culture makes the '.' in the dumped number parse the same on any machine locale.
    /// </summary>
    static float Head(Match m) => float.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture);

    [Fact]
    public void PlayersSeeEachOtherNamedFollowingCrouchingAndGone()
    {
        using var s = new Session("PlayerName = \"Ada\"", "PlayerName = \"Bob\"", "PlayerName = \"Cy\"");
        var (host, guest, third) = (s.Games[0], s.Games[1], s.Games[2]);
        // Movement starts only after the third instance has loaded its head model, so the model
        // group reads "head" once the figures appear.
        third.WaitFor("AvatarModel: head loaded (2 parts");
        guest.Send("walk 40 0 -4");
        guest.Send("look 90 10");

        // Polls the host until player 1's figure stands at the walked-to position. Only then are
        // its name and colour checked.
        var bob = Avatar(host.StateWhen(st => Avatar(st, 1)?.Groups[4].Value == "40.00, 0.00, -4.00"), 1);
        Assert.Equal("Bob", bob.Groups[2].Value);
        Assert.Equal("RGBA(0.200, 0.600, 1.000, 1.000)", bob.Groups[3].Value);
        Assert.Equal("head", bob.Groups[6].Value);
        // Player 2 joined last, so once the guest sees that figure, every other figure is present
        // too.
        string atGuest = guest.StateWhen(st => Avatar(st, 2) != null);
        Assert.Equal("Ada", Avatar(atGuest, 0).Groups[2].Value);
        Assert.Equal("RGBA(0.950, 0.550, 0.100, 1.000)", Avatar(atGuest, 0).Groups[3].Value);
        Assert.Equal("Cy", Avatar(atGuest, 2).Groups[2].Value);
        Assert.Equal("Bob", Avatar(third.StateWhen(st => Avatar(st, 1) != null), 1).Groups[2].Value);

        guest.Send("crouch on");
        // The standing head height from the earlier match is the baseline. The host is polled
        // until crouching brings the head below it.
        Assert.True(Head(Avatar(host.StateWhen(st => Avatar(st, 1) is { } m && Head(m) < Head(bob)), 1)) < Head(bob));

        host.Send("set AvatarTimeout 1");
        host.WaitFor("set AvatarTimeout");
        // Freezing the guest for longer than the one-unit timeout makes the host drop its figure.
        // When poses resume, the figure is created again.
        guest.Freeze(2);
        host.WaitFor("Avatars: removed player 1 (timed out)");
        host.WaitFor("Avatars: created avatar for player 1");

        guest.Send("key Delete");
        host.WaitFor("Avatars: removed player 1 (left)");
        third.WaitFor("Avatars: removed player 1 (left)");
        // Leaving ends the session for the guest itself, so it drops every figure, including the
        // host's. Its state must then hold no avatar line at all.
        guest.WaitFor("Avatars: removed player 0 (session ended)");
        Assert.Null(Avatar(host.Block("state"), 1));
        Assert.Null(Avatar(third.Block("state"), 1));
        Assert.DoesNotContain("avatar NestCoop", guest.Block("state"));
    }
}

/// <summary>Job 17: items lie the same way everywhere, carried ones hidden, records left alone.</summary>
public class ItemSyncTests
{
    [Fact]
    public void ItemsLieAlikeOnEveryMachineAndCarriedOnesAreHidden()
    {
        using var s = new Session(Game.Debug, Game.Debug, Game.Debug);
        var (host, guest, third) = (s.Games[0], s.Games[1], s.Games[2]);

        // Only the host moves the Record. The final loop expects it on the Map Table there but
        // still in the Deck elsewhere, so records are never synced.
        host.Send("item Items/Card Deck/Record surface");
        host.Send("item Items/Card Deck/Range Card surface Items/Map Table 0.2 0.1");
        guest.WaitFor("ItemSync: applied msi:range-card surface");
        third.WaitFor("ItemSync: applied msi:range-card surface");
        guest.Send("item Items/Card Deck/Target Card clipboard");
        guest.WaitFor("ItemSync: sent msi:target-card carried");
        const string hidden = "item Items/Card Deck/Target Card loc=Deck container=Card Deck pos=(0.00, 0.00, 0.00) visible=False";
        // The third instance shows the carried card back in the Deck, at the origin and invisible,
        // rather than in the guest's hands.
        Assert.Contains(hidden, third.StateWith(hidden));

        // Two moves from different machines run at once; each of the three waits below confirms
        // the move that reached a machine other than its sender.
        guest.Send("item Main Camera/Player Clipboard/Target Card slot");
        third.Send("item Items/Shell Slot/Shell deck");
        host.WaitFor("ItemSync: applied msi:shell-1 deck");
        guest.WaitFor("ItemSync: applied msi:shell-1 deck");
        third.WaitFor("ItemSync: applied msi:target-card slot");
        foreach (var g in s.Games)
        {
            string st = g.Block("state");
            Assert.Contains("item Items/Map Table/Range Card loc=Surface container=Map Table pos=(0.20, 0.00, 0.10) visible=True", st);
            Assert.Contains("item Items/Shell Slot/Target Card loc=Slot container=Shell Slot pos=(0.00, 0.00, 0.00) visible=True", st);
            Assert.Contains("item Items/Card Deck/Shell loc=Deck", st);
            // Every machine must hold the same lines, except the Record, which only the host
            // moved.
            Assert.Contains(g == host ? "item Items/Map Table/Record loc=Surface" : "item Items/Card Deck/Record loc=Deck", st);
        }
    }
}
