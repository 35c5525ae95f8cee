/*
 * Runs host and guest instances and checks mission sync, checkpoints and the leaderboard guard
 * from the mission, entity and leaderboard lines of their state dumps. A guest mirrors whatever
 * the host starts, finishes or reloads. Its own mission commands are refused, or make it leave the
 * session first. Comparing the filtered lines of two instances shows both hold the same mission.
 */
using System.Text.RegularExpressions;

namespace NestCoop.Tests;

/// <summary>Jobs 12, 13 and 18: mission sync, checkpoints and the leaderboard guard, through started instances.</summary>
public class MissionTests
{
    /// <summary>The mission, entity and leaderboard lines of `state`.</summary>
    static string Mission(Game g) => string.Join("\n", g.Block("state").Split('\n')
        .Where(l => l.StartsWith("  mission:") || l.StartsWith("  entity ") || l.StartsWith("  leaderboard:")));

    /// <summary>
    /// Drops the mission and leaderboard lines and keeps the entity lines, so two runs of the same
    /// mission are compared by layout alone.
    /// </summary>
    static string Layout(string mission) => Regex.Replace(mission, "  (mission|leaderboard):.*", "");

    [Fact]
    public void TheHostsMissionsAndVerdictsReachTheGuestWhoseOwnAreHeldBack()
    {
        using var s = new Session("", "");
        var (host, guest) = (s.Games[0], s.Games[1]);
        host.Send("mission OP1 M1");
        guest.WaitFor("mission M1 running");
        string first = Mission(host);
        Assert.Contains("phase=MissionActive op=OP1 mission=M1", first);
        Assert.Equal(first, Mission(guest));

        guest.Send("mission OP2 M3");
        // The refusal is checked through the on-screen text, after the screen command.
        guest.Send("screen").WaitFor("Only the host can change missions");
        host.Send("map");
        guest.WaitFor("-> ReturnToMap");
        host.Send("mission OP1 M1");
        guest.WaitFor("mission M1 running");
        string second = Mission(host);
        Assert.Equal(second, Mission(guest));
        // Starting the same mission a second time must lay out different entities.
        Assert.NotEqual(Layout(first), Layout(second));

        guest.Send("complete").Send("fail force").Send("finish");
        // None of the guest's own verdicts marks the mission finished.
        Assert.Contains("finished=False result=None", Mission(guest));
        host.Send("finish").Send("complete");
        guest.WaitFor("mission M1 finished");
        guest.WaitFor("marked Complete");
        host.Send("fail force");
        guest.WaitFor("marked Failed");
        host.Send("menu");
        guest.WaitFor("-> EndOperationAndReturnToMenu");
        host.Send("browse");
        guest.WaitFor("-> EnterBrowsingMap");

        guest.Send("menu");
        // Going to the menu as a guest leaves the session first, so the host sees it go and the
        // guest lands on the main menu.
        guest.WaitFor("leaving the co-op session first");
        host.WaitFor("left the session");
        Assert.Contains("phase=MainMenu", Mission(guest));
    }

    [Fact]
    public void GuestsGetTheHostsCheckpointOnResumeOnRequestAndOnJoining()
    {
        using var s = new Session("", "");
        var (host, guest) = (s.Games[0], s.Games[1]);
        // The save happens after E2 is destroyed and before E3 is spotted, so resuming must bring
        // back E2's loss and drop E3's sighting.
        host.Send("mission OP1 M2").Send("entity E2 Destroyed 0 0").Send("save").Send("entity E3 Spotted").Send("resume");
        guest.WaitFor("waiting for its checkpoint");
        guest.Send("screen").WaitFor("Host is loading a checkpoint");
        guest.WaitFor("checkpoint restored: M2");
        string saved = Mission(host);
        Assert.Matches("E2 .* Destroyed hp=0 armour=0", saved);
        Assert.DoesNotContain("Spotted", saved);
        Assert.Equal(saved, Mission(guest));

        // The guest changes E1 locally, and the resync pad must restore the host's saved state
        // over it.
        guest.Send("entity E1 Destroyed 0 0").Send("key Backquote").Send("ui Resync from host");
        guest.WaitFor("checkpoint restored: M2");
        Assert.Equal(saved, Mission(guest));

        // An instance joining late gets the same checkpoint when it connects.
        using var late = new Game(s.Port);
        late.Send("key End").WaitFor("checkpoint restored: M2");
        Assert.Equal(saved, Mission(late));
    }

    [Fact]
    public void ARunTouchedByASessionSubmitsNothingUntilASoloMissionStarts()
    {
        using var s = new Session("", "");
        var (host, guest) = (s.Games[0], s.Games[1]);
        host.Send("mission OP1 M1").Send("entity E1 Destroyed").Send("finish");
        guest.WaitFor("mission M1 finished");
        // A run shared by a session is marked as opted out on both sides, and nothing is
        // submitted.
        Assert.Contains("leaderboard: optOut=True submits=0", Mission(host));
        Assert.Contains("leaderboard: optOut=True submits=0", Mission(guest));

        // Leaving the session does not clear the mark. Only starting a mission solo brings a real
        // submit back.
        guest.Send("key Delete").Send("finish");
        guest.WaitFor("mission M1 finished");
        Assert.Contains("leaderboard: optOut=True submits=0", Mission(guest));
        guest.Send("mission OP1 M1").Send("finish");
        guest.WaitFor("leaderboard score");
        Assert.Contains("leaderboard: optOut=False submits=1", Mission(guest));
    }
}
