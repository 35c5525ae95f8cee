/*
 * Tests the control-sync and pause rules in process, with no second game. Peer messages are built
 * with Net.Write and handed straight to ControlSync.Handle, and ControlSync.Update is stepped one
 * frame at a time. Results are then read from the objects the stub world built. Each test runs its
 * session part between starting a host or guest and Net.Stop, then resets what it changed, so the
 * next test in the shared collection starts with the fuse and turret at zero.
 */
using System.Reflection;
using Il2Cpp;

namespace NestCoop.Tests;

/// <summary>The rules under the control jobs: glide and snap, first grab wins, the turret state's bound, the pause counters.</summary>
[Collection("InProcess")]
public class ControlRuleTests
{
    /// <summary>
    /// The registry id is the scene name, a colon, then the path from the root object; the same
    /// form appears in the other tests' log lines.
    /// </summary>
    const string Fuse = "Master Turret Scene:Turret/Fuse Dial";
    readonly DialInteractable fuse;

    public ControlRuleTests()
    {
        InProcess.Init();
        // A fixed frame time makes a step count stand for a known time: 60 Update calls are one
        // second of gliding.
        IronNest.Engine.Delta = 1f / 60f;
        fuse = Registry.Find<DialInteractable>(Fuse);
    }

    /// <summary>A message as it arrives from a peer.</summary>
    static void Receive(int from, MsgType type, Action<BinaryWriter> body)
    {
        byte[] raw = Net.Write(type, body);
        var r = new BinaryReader(new MemoryStream(raw));
        // The first byte is read off before Handle gets the reader, while raw still holds the
        // whole message.
        r.ReadByte();
        ControlSync.Handle(type, from, r, raw);
    }

    /// <summary>
    /// Body layout: the control id, then the value; a grab adds a flag (true takes, false lets go)
    /// between the id and the value.
    /// </summary>
    static void Value(int from, float v) => Receive(from, MsgType.ControlValue, w => { w.Write(Fuse); w.Write(v); });
    static void Grab(int from, bool grab, float v) => Receive(from, MsgType.ControlGrab, w => { w.Write(Fuse); w.Write(grab); w.Write(v); });

    static void Frames(int n) { for (int i = 0; i < n; i++) ControlSync.Update(); }

    /// <summary>Runs the session part as host (or as a guest that never reaches its host), then ends it.</summary>
    static void InSession(bool host, Action body)
    {
        // A fresh port for each session keeps one test's host from clashing with the next one's.
        Mod.Port.Value = Game.FreePort();
        if (host) Net.StartHost(); else Net.Join();
        try { body(); }
        finally { Net.Stop("test", quiet: true); }
    }

    [Fact]
    public void ValuesGlideSnapPastTwoTurnsAndAGrabEndsTheGlide()
    {
        fuse.SetDialValue(0);
        InSession(true, () =>
        {
            Value(7, 8);
            Frames(1);
            // After one frame the value has only moved part of the way from 0 towards 8, so a
            // value glides rather than jumps.
            Assert.InRange(fuse.AccumulatedValue, 0.5f, 7.5f);
            Frames(60);
            Assert.Equal(8f, fuse.AccumulatedValue);

            Value(7, 2);
            Frames(1);
            // The release carries 9, which overrides the glide towards 2, so the dial settles at
            // 9.
            Grab(7, false, 9);
            Frames(30);
            Assert.Equal(9f, fuse.AccumulatedValue);

            fuse.dialMode = DialInteractable.DialMode.Continuous;
            try
            {
                // A jump of 1000 from 9 lands in a single frame, but a jump of 700 from 1009 only
                // starts gliding.
                Value(7, 1009);
                Frames(1);
                Assert.Equal(1009f, fuse.AccumulatedValue);
                Value(7, 1709);
                Frames(1);
                Assert.InRange(fuse.AccumulatedValue, 1010f, 1700f);
            }
            finally { fuse.dialMode = DialInteractable.DialMode.Clamped; fuse.SetDialValue(0); }
        });
    }

    [Fact]
    public void TheFirstGrabWinsUntilItsHolderLetsGoOrLeaves()
    {
        fuse.SetDialValue(0);
        InSession(true, () =>
        {
            Grab(7, true, 3);
            // Peer 8's grab comes second, so its grab, its value and its release are all ignored,
            // and the dial stays at peer 7's 3.
            Grab(8, true, 9);
            Value(8, 9);
            Grab(8, false, 9);
            Frames(30);
            Assert.Equal(3f, fuse.AccumulatedValue);

            ControlSync.OnPeerLeft(7);
            // Once peer 7 has left, peer 8's grab wins and its value 5 applies at once, with no
            // frames stepped.
            Grab(8, true, 5);
            Assert.Equal(5f, fuse.AccumulatedValue);
        });
        fuse.SetDialValue(0);
    }

    [Fact]
    public void TurretStateClaimingMoreGunsThanItCarriesIsDropped()
    {
        var turret = Registry.All<TurretController>().First();
        void State(int guns, params float[] elevations) => Receive(0, MsgType.TurretState, w =>
        {
            // The second float is the desired rotation; the int that follows is the gun count, and
            // then one elevation for each claimed gun.
            w.Write(0f); w.Write(40f); w.Write(0f); w.Write(guns);
            foreach (var e in elevations) w.Write(e);
        });
        InSession(false, () =>
        {
            // Both are dropped: three guns with only two elevations, and a negative count; so the
            // rotation stays 0.
            State(3, 10f, 10f);
            State(-1);
            Assert.Equal(0f, turret.DesiredRotation);

            State(3, 10f, 20f, 30f);
            Assert.Equal(40f, turret.DesiredRotation);
            // The third elevation finds no gun, because the turret has only two.
            Assert.Equal(new[] { 10f, 20f }, turret.guns.Select(g => g._CurrentElevation_k__BackingField));
        });
        turret._DesiredRotation_k__BackingField = 0;
        foreach (var g in turret.guns) g._CurrentElevation_k__BackingField = 0;
    }

    /// <summary>
    /// Calls the patch's private static Prefix and returns its result; true lets the patched call
    /// run.
    /// </summary>
    static bool Reaches(Type patch, params object[] args) =>
        (bool)patch.GetMethod("Prefix", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

    [Fact]
    public void EachSkippedPauseAbsorbsExactlyOneReleaseUntilTheSessionEnds()
    {
        var overlay = Registry.All<TimePause>().First();
        // Outside a session the overlay's pause goes through, so the first Disable inside the
        // session still runs.
        Assert.True(Reaches(typeof(TimePause_Enable), overlay));
        InSession(true, () =>
        {
            Assert.True(Reaches(typeof(TimePause_Disable), overlay));
            // Two skipped requests absorb exactly two releases; the third release runs.
            Assert.False(Reaches(typeof(Pause_Request)));
            Assert.False(Reaches(typeof(Pause_Request)));
            Assert.False(Reaches(typeof(Pause_Release)));
            Assert.False(Reaches(typeof(Pause_Release)));
            Assert.True(Reaches(typeof(Pause_Release)));

            // A skipped Enable absorbs the next Disable only.
            Assert.False(Reaches(typeof(TimePause_Enable), overlay));
            Assert.False(Reaches(typeof(TimePause_Disable), overlay));
            Assert.True(Reaches(typeof(TimePause_Disable), overlay));
            Assert.False(Reaches(typeof(Pause_RequestGlobal)));
        });
        // The skipped global request is not charged once the session ends, and requests run again.
        Assert.True(Reaches(typeof(Pause_ReleaseGlobal)));
        Assert.True(Reaches(typeof(Pause_Request)));
    }
}
