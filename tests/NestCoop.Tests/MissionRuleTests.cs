/*
 * Runs the mod's mission code inside the test process against the in-process engine and checks the
 * rules below mission sync. These rules cover the host's seed being pinned for one generation, the
 * guest mission gate, how a MissionState message is handled, the periodic checkpoint broadcast and
 * the leaderboard guard. The tests change static state such as Net, MissionSync and engine time,
 * so they share the "InProcess" xUnit collection, which runs them one at a time. Every session or
 * change is undone in a finally block.
 */
using HarmonyLib;
using Il2Cpp;
using Il2CppSleepyNodes;
using MelonLoader;

namespace NestCoop.Tests;

/// <summary>The rules missions, checkpoints and the leaderboard guard rest on.</summary>
[Collection("InProcess")]
public class MissionRuleTests
{
    public MissionRuleTests()
    {
        // Runs before every test. The folder replacement below happens only once, because after
        // that the root is no longer ".".
        InProcess.Init();
        if (MelonLoader.Utils.MelonEnvironment.GameRootDirectory == ".") // session logs go to a game folder, not the test's
            MelonLoader.Utils.MelonEnvironment.GameRootDirectory = Directory.CreateTempSubdirectory("nestcoop-").FullName;
    }

    /// <summary>
    /// Throws if no live MissionGraph has id M1.
    /// </summary>
    static MissionGraph M1 => IronNest.Engine.Live.OfType<MissionGraph>().First(m => m.MissionID == "M1");

    /// <summary>What the mod logs while the action runs.</summary>
    static string Logged(Action action)
    {
        var ms = new MemoryStream();
        // AutoFlush makes every log write reach the memory stream before it is read. The finally
        // block detaches the writer even when the action throws.
        MelonLogger.LatestLog = new StreamWriter(ms) { AutoFlush = true };
        try { action(); }
        finally { MelonLogger.LatestLog = null; }
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>A session of this process alone, as host or as a guest of a host that isn't there.</summary>
    static void InSession(bool host, Action action)
    {
        // A fresh port each time keeps successive sessions from colliding. As a guest, Join
        // targets a host that never answers, which is enough to take the Guest role.
        Mod.Port.Value = Game.FreePort();
        if (host) Net.StartHost(); else Net.Join();
        try { action(); }
        finally { Net.Stop("test", true); }
    }

    [Fact]
    public void TheHostsSeedIsPinnedForOneGenerateAndTheDesignersValuesComeBack()
    {
        var fm = FireMission.Instance;
        MissionManager.Instance.LoadMission(M1);
        try
        {
            (fm.useFixedSeed, fm.fixedSeed) = (false, 7);
            (MissionSync.PendingSeed, MissionSync.HasPendingSeed) = (4242, true);
            MissionSync.BeforeGenerate(fm, out var saved);
            fm.GenerateMission();
            MissionSync.AfterGenerate(fm, saved);
            // The generated seed is the host's 4242, and the designer's false and 7 are put back
            // afterwards.
            Assert.Equal((4242, false, 7), (fm.seed, fm.useFixedSeed, fm.fixedSeed));

            // On the second run the pending seed has been used up, so the designer's fixed seed 7
            // applies.
            fm.useFixedSeed = true;
            MissionSync.BeforeGenerate(fm, out saved);
            fm.GenerateMission();
            MissionSync.AfterGenerate(fm, saved);
            Assert.Equal((7, true, 7), (fm.seed, fm.useFixedSeed, fm.fixedSeed));
        }
        finally { MissionSync.Reset(); fm.useFixedSeed = false; }
    }

    [Fact]
    public void TheGateHoldsBackAGuestButNotAReplayAndLetsItLeaveForTheMap()
    {
        // With no session, nothing is held back.
        Assert.True(MissionGate.Allow("StartOperation"));
        InSession(false, () =>
        {
            Assert.False(MissionGate.Allow("StartOperation"));
            Assert.Equal("Only the host can change missions", Overlay.LastMessage);
            // A change that comes from the host is applied even on a guest, and going back to the
            // map does not make it leave.
            Net.ApplyingRemote = true;
            try { Assert.True(MissionGate.Allow("StartOperation")); Assert.True(MissionGate.AllowOrLeave("ReturnToMap")); }
            finally { Net.ApplyingRemote = false; }
            Assert.Equal(Role.Guest, Net.Role);
            // A guest's own return to the map leaves the session, so the role drops from Guest to
            // None.
            Assert.True(MissionGate.AllowOrLeave("ReturnToMap"));
            Assert.Equal(Role.None, Net.Role);
        });
    }

    /// <summary>
    /// The body of a host MissionState: phase byte, operation, mission, seed 99 and the resume
    /// flag, which is left out entirely for null. Skip(1) drops the type byte, as the receiver sees
    /// it.
    /// </summary>
    static BinaryReader StateMessage(bool? resuming) => new(new MemoryStream(Net.Write(MsgType.MissionState, w =>
    {
        w.Write((byte)MissionManager.GamePhase.MissionActive);
        w.Write("OP1");
        w.Write("M2");
        w.Write(99);
        if (resuming.HasValue) w.Write(resuming.Value);
    }).Skip(1).ToArray()));

    [Fact]
    public void AStateWithTheResumeFlagWaitsForTheCheckpointAndOneWithoutItLoads()
    {
        var mm = MissionManager.Instance;
        // Returning to the menu first leaves no current mission, so the null check below shows
        // that nothing was loaded.
        mm.EndOperationAndReturnToMenu();
        InSession(false, () =>
        {
            MissionSync.Handle(MsgType.MissionState, StateMessage(true));
            Assert.True(MissionSync.WaitingForCheckpoint);
            Assert.Null(mm.CurrentMission);
            // Without the flag, the mission loads at once and its seed becomes the pending one.
            MissionSync.Handle(MsgType.MissionState, StateMessage(null));
            Assert.Equal("M2", mm.CurrentMission?.MissionID);
            Assert.Equal(99, MissionSync.PendingSeed);
        });
        // Cleared by hand because the message without the flag did not reset it, and later tests
        // share this static.
        MissionSync.WaitingForCheckpoint = false;
    }

    [Fact]
    public void WithResyncMinutesTheHostSendsACheckpointEachCycle()
    {
        float was = IronNest.Engine.Now;
        MissionManager.Instance.LoadMission(M1);
        Mod.ResyncMinutes.Value = 1;
        try
        {
            InSession(true, () =>
            {
                // The first Update starts the cycle at 5000. 59 seconds later nothing is sent. At
                // 61 seconds the one-minute period has passed and the broadcast goes out.
                IronNest.Engine.Now = 5000f;
                Snapshot.Update();
                IronNest.Engine.Now = 5059f;
                Assert.DoesNotContain("periodic", Logged(Snapshot.Update));
                IronNest.Engine.Now = 5061f;
                Assert.Contains("broadcast 'M1' (periodic, every 1 min)", Logged(Snapshot.Update));
            });
        }
        finally { Mod.ResyncMinutes.Value = 0; IronNest.Engine.Now = was; }
    }

    [Fact]
    public void ATaintedRunReadsOptedOutAndSkipsSteamSubmitsUntilASoloStart()
    {
        // The two leaderboard patch classes are applied under their own Harmony id, so the finally
        // block can remove exactly them.
        var harmony = new Harmony("test.leaderboard");
        harmony.CreateClassProcessor(typeof(Leaderboard_OptOut)).Patch();
        harmony.CreateClassProcessor(typeof(Leaderboard_SteamSubmit)).Patch();
        var steam = SteamLeaderboardScoreController.Instance;
        try
        {
            // One Update inside a host session marks the run as touched by co-op.
            InSession(true, LeaderboardGuard.Update);
            int before = steam.Submits;
            steam.SubmitScoreInternal(100);
            Assert.True(LeaderboardManager.Instance.get_OptOut());
            Assert.Equal(before, steam.Submits);
            // Starting a mission runtime outside any session clears the mark, so the next submit
            // is counted.
            LeaderboardGuard.OnMissionRuntimeStarted();
            steam.SubmitScoreInternal(100);
            Assert.False(LeaderboardManager.Instance.get_OptOut());
            Assert.Equal(before + 1, steam.Submits);
        }
        finally { harmony.UnpatchAll("test.leaderboard"); }
    }
}
