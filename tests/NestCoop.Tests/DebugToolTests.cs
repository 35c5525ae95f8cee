/*
 * Starts game instances with the Game.Debug settings and checks the debug keys and options by
 * their log lines and by the files written under UserData/NestCoop/recon. These cover first-hit
 * patch logging, button replay, mission replay, the checkpoint round trip, item replay, the UI
 * dump, scene recon and the turret probe. Each test stands alone with its own instance or session.
 */
namespace NestCoop.Tests;

/// <summary>Job 20: the debug tools (DebugLog on), through started instances. The Steam check is in SteamTests.</summary>
public class DebugToolTests
{
    /// <summary>
    /// Reading a file that was never written throws, so a missing recon file fails the test.
    /// </summary>
    static string Recon(Game g, string file) => File.ReadAllText(Path.Combine(g.Dir, "UserData", "NestCoop", "recon", file));

    [Fact]
    public void APatchsFirstHitIsLoggedOnceAndOnlyWithDebugLog()
    {
        using var g = new Game(Game.FreePort(), Game.Debug);
        using var quiet = new Game(Game.FreePort());
        // Two clicks on the same button: only the first may carry the FIRST HIT mark.
        g.Send("click Turret/Panel/Fire Button").Send("click Turret/Panel/Fire Button");
        g.WaitFor("FIRST HIT LookAtTarget.OnClickDown Master Turret Scene:Turret/Panel/Fire Button");
        Assert.DoesNotContain("FIRST HIT", g.WaitFor("LookAtTarget.OnClickDown Master Turret Scene:Turret/Panel/Fire Button"));
        // Waiting for the echo of "wait 5" makes sure the click has been handled before the quiet
        // instance's whole log is searched.
        quiet.Send("click Turret/Panel/Fire Button").Send("wait 5").WaitFor("> wait 5");
        Assert.DoesNotContain("FIRST HIT", quiet.Log);
    }

    [Fact]
    public void ReplayKeyPressesTheLastButtonAgainAsRemoteAndSendsNothing()
    {
        using var s = new Session(Game.Debug, Game.Debug);
        var (host, guest) = (s.Games[0], s.Games[1]);
        // Before any press has been made, the key only reports that there is nothing to replay.
        host.Send("key Backslash").WaitFor("Replay: press a button in-game first.");
        host.Send("click Turret/Panel/Fire Button");
        // The guest applying the real click shows the network path works. The replay below must
        // not use it.
        guest.WaitFor("Net: applied press");
        host.Send("key Backslash").WaitFor("Replay: replaying OnClickDown on Master Turret Scene:Turret/Panel/Fire Button");
        host.WaitFor("LookAtTarget.OnClickDown [remote] Master Turret Scene:Turret/Panel/Fire Button");
        // The replay runs locally, marked [remote], and the guest must see no second applied
        // press.
        Assert.True(guest.Never("Net: applied press"));
    }

    [Fact]
    public void MissionReplayKeyStartsTheLastMissionAgainThroughTheGuestPath()
    {
        using var g = new Game(Game.FreePort(), Game.Debug);
        g.Send("key Insert").WaitFor("Mission replay: start a mission first.");
        // Returning to the map first means the replay has to load the mission again, not find it
        // already running.
        g.Send("mission OP1 M1").Send("map").WaitFor("SetPhase -> OperationMap");
        g.Send("key Insert").WaitFor("MissionSync: apply (debug replay) MissionActive op='OP1' mission='M1'");
        g.WaitFor("MissionSync: -> LoadMission(M1)");
        Assert.Contains("phase=MissionActive op=OP1 mission=M1", g.StateWith("phase=MissionActive"));
    }

    [Fact]
    public void CheckpointTestKeyReloadsTheRunningMissionFromItsCapture()
    {
        using var g = new Game(Game.FreePort(), Game.Debug);
        // E2 is destroyed before the round trip, so the restored mission must still show it at
        // zero hp and armour.
        g.Send("mission OP2 M3").Send("entity E2 Destroyed 0 0").Send("key RightBracket");
        g.WaitFor("Snapshot: debug round trip");
        g.WaitFor("checkpoint restored: M3");
        Assert.Matches("entity E2 .* Destroyed hp=0 armour=0", g.Block("state"));
    }

    [Fact]
    public void ItemReplayKeyPutsTheLastItemMovedTwiceBack()
    {
        using var s = new Session(Game.Debug, Game.Debug);
        var host = s.Games[0];
        host.Send("item Items/Card Deck/Range Card surface Items/Map Table 0.2 0.1").WaitFor("ItemSync: sent msi:range-card surface");
        host.Send("item Items/Map Table/Range Card slot").WaitFor("ItemSync: sent msi:range-card slot");
        // After two moves, LeftBracket restores the state before the last one: back on the Map
        // Table surface at 0.2, 0.1.
        host.Send("key LeftBracket").WaitFor("ItemSync: replaying the previous state of msi:range-card (surface");
        Assert.Contains("item Items/Map Table/Range Card loc=Surface container=Map Table pos=(0.20, 0.00, 0.10)", host.Block("state"));
    }

    [Fact]
    public void UiDumpKeyWritesTheFourRootsWithTheirComponentsAndTexts()
    {
        using var g = new Game(Game.FreePort(), Game.Debug);
        g.Send("key PageDown").WaitFor("UI dump:");
        string dump = Recon(g, "ui-dump.txt");
        foreach (var root in new[] { "Clipboard Menu", "Clipboard Main Menu", "Table Lamp", "Requisition Console" })
            Assert.Contains("\n- " + root + "  ", dump);
        Assert.Contains("[RectTransform, TextMeshProUGUI]  text=\"Return to Game\"", dump);
    }

    [Fact]
    public void ReconWritesEachLoadedScenesComponentsValuesAndEventTargets()
    {
        // With ReconOnSceneLoad set, a recon file is written as each scene loads, with no key
        // pressed.
        using var g = new Game(Game.FreePort(), "ReconOnSceneLoad = true");
        string scene = Recon(g, "Master Turret Scene.txt");
        Assert.Contains("- Turret[1]/Fuse Dial[5]  value=0 angle=0 range=[0..10]", scene);
        Assert.Contains("- Turret[1]/Stove[7]  state=0", scene);
        Assert.Contains("m_OnClick -> GunController on 'Turret[1]/Guns[4]/Gun[0]'.FireShell()", scene);
        Assert.Contains("# Recon for scene 'Main Menu'", Recon(g, "Main Menu.txt"));
    }

    [Fact]
    public void ProbeTurretLogsTheWheelOnBothSidesOfADrag()
    {
        const string probe = Game.Debug + "\nProbeTurret = true";
        using var s = new Session(probe, probe);
        var (host, guest) = (s.Games[0], s.Games[1]);
        // The drag happens on the guest, so the guest logs the LOCAL side and the host logs the
        // REMOTE side. Both then log the end.
        guest.Send("drag Turret/Traverse Wheel 40 80 120").Send("wait 30").Send("let Turret/Traverse Wheel");
        guest.WaitFor("PROBE LOCAL start  dial acc         40");
        guest.WaitFor("PROBE local ");
        guest.WaitFor("PROBE end ");
        host.WaitFor("PROBE REMOTE start");
        host.WaitFor("PROBE end ");
    }
}
