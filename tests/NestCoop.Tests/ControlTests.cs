/*
 * Checks the control rules between real game instances: a host with one or two guests on one port.
 * Each game is driven through its console commands (click, drag, let, reload, key, hold, pause and
 * so on). The outcome is then read from its log through WaitFor, Never and Log, or from its state
 * block through Block and Settle. Peers see each other's actions only through the session, so most
 * checks wait on a log line in another game than the one that acted.
 */
namespace NestCoop.Tests;

/// <summary>Jobs 9, 10, 11, 15 and 21: buttons, reload levers, dials and the turret, pause, Shift+Tab.</summary>
public class ControlTests
{
    const string Scene = "Master Turret Scene:";

    /// <summary>The state line starting with the prefix, once it contains the text (within 10 s).</summary>
    static void Settle(Game g, string prefix, string text)
    {
        // Picks the first state line that starts with two spaces and the prefix, or an empty
        // string when none does, so a missing line fails the assertion instead of throwing.
        string Line(string state) => state.Split('\n').FirstOrDefault(l => l.StartsWith("  " + prefix)) ?? "";
        Assert.Contains(text, Line(g.StateWhen(s => Line(s).Contains(text))));
    }

    [Fact]
    public void ButtonPressesReachEveryoneWithThePressersOutcome()
    {
        using var s = new Session(Game.Debug, Game.Debug, Game.Debug);
        // Index 0 is the host, and 1 and 2 are guests.
        var (g, host, guest, guest2) = (s.Games, 0, 1, 2);
        g[host].Send("click Turret/Panel/Fire Button");
        string sent = g[host].WaitFor("Net: sent press " + Scene + "Turret/Panel/Fire Button");
        // The outcome is the tail from the last '(' of the host's log line, for example "(None)",
        // and each guest must log the same one.
        string outcome = sent[sent.LastIndexOf('(')..];
        g[guest].WaitFor("Net: applied press " + Scene + "Turret/Panel/Fire Button " + outcome);
        g[guest2].WaitFor("Net: applied press " + Scene + "Turret/Panel/Fire Button " + outcome);

        // A guest's press is relayed by the host, and never rolls a malfunction.
        for (int i = 0; i < 8; i++) g[guest].Send("click Turret/Panel/Fire Button");
        for (int i = 0; i < 8; i++)
            Assert.EndsWith("(None)", g[guest2].WaitFor("Net: applied press " + Scene + "Turret/Panel/Fire Button"));

        // The record player's press stays on the host: the guest never mentions it. The light
        // switch press reaches the guest with the outcome (None); #1 picks the second of the two
        // objects with that name.
        g[host].Send("click Record Player/Play Button").Send("click Turret/Panel/Light Switch#1");
        g[host].WaitFor("OnClickDown " + Scene + "Record Player/Play Button");
        g[guest].WaitFor("Net: applied press " + Scene + "Turret/Panel/Light Switch#1 (None)");
        Assert.DoesNotContain("Record Player", g[guest].Log);
        Assert.Contains("button Turret/Panel/Light Switch#1 active=True", g[guest].Block("state"));
    }

    [Fact]
    public void ReloadStatesFollowTheHostAndReachALateGuest()
    {
        int port = Game.FreePort();
        using var host = new Game(port, Game.Debug);
        using var guest = new Game(port, Game.Debug);
        // The host sets the stove to 2 before the guest's key End, and the guest then corrects its
        // stove from 0 to 2.
        host.Send("key Home").Send("reload Turret/Stove 2").WaitFor("sent reload state");
        guest.Send("key End").WaitFor("reload " + Scene + "Turret/Stove corrected 0 -> 2 (host)");
        // The guest's own lever move applies on its side only: the host logs nothing about it for
        // half a second, and then the host's 3 overrides it.
        guest.Send("reload Turret/Reload Lever 1").WaitFor("Turret/Reload Lever 0 -> 1");
        Assert.True(host.Never("Reload Lever", 0.5));
        host.Send("reload Turret/Reload Lever 3");
        guest.WaitFor("reload " + Scene + "Turret/Reload Lever corrected 1 -> 3 (host)");
        Assert.Contains("reload Turret/Stove = 2", guest.Block("state"));
    }

    [Fact]
    public void DragsFollowTheFirstGrabAndTheWheelSteersTheHostsTurret()
    {
        using var s = new Session(Game.Debug, Game.Debug, Game.Debug);
        var (g, host, guest, guest2) = (s.Games, 0, 1, 2);
        // The guest drags through 2, 4, 6 and 8, and every peer plays the grab click. Guest #2's
        // later grab is refused by the host because the dial is already held.
        g[guest].Send("drag Turret/Fuse Dial 2 4 6 8");
        g[host].WaitFor("[game] Fuse Dial: grab click");
        g[guest2].WaitFor("[game] Fuse Dial: grab click");
        g[guest2].Send("drag Turret/Fuse Dial 1");
        g[host].WaitFor("guest #2 tried to grab " + Scene + "Turret/Fuse Dial, already held");
        g[guest2].Send("let Turret/Fuse Dial").WaitFor("ControlSync: release " + Scene + "Turret/Fuse Dial");
        // Half a second later, so the refused release reaches the host while the dial is still held.
        g[guest].Send("wait 30").Send("let Turret/Fuse Dial");
        g[host].WaitFor("[game] Fuse Dial: release click");
        // 8.00 is the holder's last drag value, and the refused guest ends with it too.
        Settle(g[host], "dial Turret/Fuse Dial", "= 8.00");
        Settle(g[guest2], "dial Turret/Fuse Dial", "= 8.00");

        // The guest holds the elevation lever while it turns the traverse wheel.
        g[guest].Send("drag Turret/Elevation Lever 0.25").Send("wait 3").Send("drag Turret/Traverse Wheel 40 80 120 160 200").Send("wait 8")
            .Send("let Turret/Traverse Wheel");
        // The host and the holding guest must end on this exact line, with the angle, the desired
        // rotation and both gun elevations.
        const string turret = "angle=50.00 desired=50.00 pos=(0.00, 0.00, 0.00) elevations=[15.00, 15.00]";
        Settle(g[host], "turret:", turret);
        Settle(g[guest], "turret:", turret);

        // Leaving while holding the lever releases it everywhere.
        g[guest].Send("key Delete");
        g[host].WaitFor("[game] Elevation Lever: release click");
        g[guest2].WaitFor("[game] Elevation Lever: release click");
    }

    [Fact]
    public void InASessionPausesAreSkippedAndTheirReleasesAbsorbed()
    {
        using var s = new Session(Game.Debug, Game.Debug);
        var g = s.Games;
        // Inside a session none of pause, global pause, toggle, focus loss or the overlay changes
        // this line, and neither do the releases that follow.
        const string running = "pause: timeScale=1.00 requests=0 global=0 toggled=False focusLost=False";
        foreach (var c in new[] { "pause", "pause global", "pause toggle", "focus off", "timepause on" }) g[0].Send(c);
        Assert.Contains(running, g[0].Block("state"));
        foreach (var c in new[] { "unpause", "unpause global", "focus on", "timepause off" }) g[0].Send(c);
        Assert.Contains(running, g[0].Block("state"));

        // After key Delete ends the session, the same commands take effect: time stops, focus loss
        // is recorded, and two requests are counted.
        g[0].Send("key Delete").WaitFor("Disconnected");
        foreach (var c in new[] { "pause", "focus off", "timepause on" }) g[0].Send(c);
        Assert.Contains("pause: timeScale=0.00 requests=2 global=0 toggled=False focusLost=True", g[0].Block("state"));
    }

    [Fact]
    public void ShiftPausesTheTabActionUntilLifted()
    {
        using var g = new Game(Game.FreePort());
        // The guard logs once when Shift goes down, and while Shift is held Tab raises nothing and
        // only UI/Pause stays enabled.
        g.Send("hold LeftShift").WaitFor("ShiftTabGuard: Tab action 'Player/Clipboard' is paused while Shift is held");
        g.Send("key Tab");
        Assert.Contains("actions: UI/Pause\n", g.Block("state"));
        Assert.DoesNotContain("clipboard raised", g.Log);
        g.Send("lift LeftShift").Send("hold RightShift").Send("wait 2").Send("lift RightShift").Send("key Tab");
        g.WaitFor("[game] Player/Clipboard: clipboard raised");
        // Going from left to right Shift and back up logs the guard only once, and afterwards the
        // Clipboard action is enabled again.
        Assert.Single(g.Log.Split('\n'), l => l.Contains("ShiftTabGuard"));
        Assert.Contains("actions: UI/Pause, Player/Clipboard", g.Block("state"));
    }
}
