/*
 * Exercises SteamTransport and SteamInvite in-process, calling their private members by reflection
 * so no Steam connection is needed. Transport presets the private isHost, running and target
 * fields, and Control feeds in one control packet as if it came from a given Steam id. The tests
 * then watch the PeerConnected and ConnectFailed events and the ping.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using NestCoop.Transport;

namespace NestCoop.Tests;

/// <summary>The rules the Steam job rests on: whom a join picks, the Hello/Welcome/Reject handshake,
/// the ping smoothing and the join string.</summary>
[Collection("InProcess")]
public class SteamRuleTests
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    const byte Hello = 1, Welcome = 2, Reject = 3, Pong = 6;

    public SteamRuleTests() => InProcess.Init();

    /// <summary>
    /// Finds the method by name at any visibility and invokes it; self is null for static methods.
    /// </summary>
    static object Call(object self, Type type, string method, params object[] args) => type.GetMethod(method, Any)!.Invoke(self, args);

    static SteamTransport Transport(bool isHost, ulong target = 0)
    {
        var t = new SteamTransport(VersionCheck.Key);
        foreach (var (f, v) in new (string, object)[] { ("isHost", isHost), ("running", true), ("target", target) })
            typeof(SteamTransport).GetField(f, Any)!.SetValue(t, v);
        return t;
    }

    /// <summary>
    /// The bytes passed to HandleControl are a zero byte, the control code, then the UTF-8 text.
    /// </summary>
    static void Control(SteamTransport t, ulong from, byte ctl, string text = "") =>
        Call(t, typeof(SteamTransport), "HandleControl", from, new byte[] { 0, ctl }.Concat(Encoding.UTF8.GetBytes(text)).ToArray());

    [Fact]
    public void PickTargetTakesTheFirstFriendAnIdAboveTheBoundOrAPartOfAName()
    {
        ulong carol = SteamTests.NewId(), alice = SteamTests.NewId(), other = SteamTests.NewId();
        var inGame = new List<(ulong, string)> { (carol, "Carol 12345"), (alice, "Alice") };
        ulong Pick(string address, List<(ulong, string)> list = null) => (ulong)Call(null, typeof(SteamTransport), "PickTarget", address, list ?? inGame);
        // An empty address or an IP address picks the first in-game friend. A number large enough
        // to be an id is taken even when it is not in the list, while 12345 is too small and
        // instead matches inside "Carol 12345". Names match by part and ignore case.
        Assert.Equal(carol, Pick(""));
        Assert.Equal(carol, Pick(" 127.0.0.1 "));
        Assert.Equal(0UL, Pick("", new()));
        Assert.Equal(other, Pick(other.ToString()));
        Assert.Equal(carol, Pick("12345"));
        Assert.Equal(alice, Pick("aLI"));
        Assert.Equal(0UL, Pick("Zed"));
    }

    [Fact]
    public void HostWelcomesAMatchingHelloOnceAndRefusesOtherBuildsAFullSessionAndTheKicked()
    {
        var host = Transport(isHost: true);
        var joined = new List<int>();
        host.PeerConnected += joined.Add;
        ulong a = SteamTests.NewId(), b = SteamTests.NewId(), c = SteamTests.NewId();
        // MaxPlayers counts the host, so 3 admits two guests; it is a shared preference, so
        // finally restores 4.
        Mod.MaxPlayers.Value = 3;
        try
        {
            Control(host, a, Hello, "NestCoop|0.9.9|1.0");
            Assert.Empty(joined);
            Control(host, a, Hello, VersionCheck.Key);
            Control(host, a, Hello, VersionCheck.Key);
            Control(host, b, Hello, VersionCheck.Key);
            Control(host, c, Hello, VersionCheck.Key);
            // The mismatched Hello and a's repeated Hello add nothing, and c is refused as full,
            // leaving peers 1 and 2.
            Assert.Equal([1, 2], joined);

            // After peer 2 is kicked, b stays refused while c takes the freed room, as number 3
            // rather than 2.
            host.Kick(2);
            Control(host, b, Hello, VersionCheck.Key);
            Control(host, c, Hello, VersionCheck.Key);
            Assert.Equal([1, 2, 3], joined);
        }
        finally { Mod.MaxPlayers.Value = 4; }
    }

    [Fact]
    public void JoinerTakesWelcomeAndRejectOnlyFromItsTargetAndExplainsTheReject()
    {
        ulong h = SteamTests.NewId(), stranger = SteamTests.NewId();
        var j = Transport(isHost: false, target: h);
        var joined = new List<int>();
        j.PeerConnected += joined.Add;
        // Packets from anyone but the target are ignored, and a second Welcome does not connect
        // again.
        Control(j, stranger, Welcome);
        Control(j, h, Welcome);
        Control(j, h, Welcome);
        Assert.Equal([1], joined);

        string Rejected(string text)
        {
            var t = Transport(isHost: false, target: h);
            string why = null;
            t.ConnectFailed += s => why = s;
            Control(t, stranger, Reject, text);
            Assert.Null(why);
            Control(t, h, Reject, text);
            Assert.False(t.IsRunning);
            return why;
        }
        Assert.Equal("The session is full (host's MaxPlayers).", Rejected(VersionCheck.Full));
        Assert.Equal("The host removed you from the session.", Rejected(VersionCheck.Kicked));
        Assert.StartsWith("Version mismatch — NestCoop: host has 0.9.9, you have 0.9.10; game build: host has 1.0,", Rejected("NestCoop|0.9.9|1.0"));
        // Reject text that is neither a known constant nor a version key is shown after "Host
        // rejected: ".
        Assert.Equal("Host rejected: busy", Rejected("busy"));
    }

    [Fact]
    public void PingTakesTheFirstSampleThenSmoothsSevenTenthsOldToThreeTenthsNew()
    {
        var host = Transport(isHost: true);
        ulong a = SteamTests.NewId();
        Control(host, a, Hello, VersionCheck.Key);
        // Pong stamps are built from the transport's static clock, so each round trip has a known
        // length.
        var clock = (Stopwatch)typeof(SteamTransport).GetField("clock", Any)!.GetValue(null)!;
        Assert.Equal(-1, host.PingMs(1));
        Control(host, a, Pong, (clock.ElapsedMilliseconds - 100).ToString());
        // The first sample is taken whole, about 100, with a few milliseconds allowed for the
        // calls themselves; before any sample PingMs gives -1.
        Assert.InRange(host.PingMs(1), 100, 104);
        Control(host, a, Pong, (clock.ElapsedMilliseconds - 200).ToString());
        // The second sample blends as 0.7 × 100 + 0.3 × 200 = 130.
        Assert.InRange(host.PingMs(1), 130, 134);
    }

    [Fact]
    public void TheJoinStringGivesTheIdAfterTheTokenAnywhereInAnyCase()
    {
        (bool, ulong) Parse(string line)
        {
            var args = new object[] { line, 0UL };
            // TryParse's id is an out parameter, so it is read back from the argument array after
            // Invoke.
            bool ok = (bool)Call(null, typeof(SteamInvite), "TryParse", args);
            return (ok, (ulong)args[1]);
        }
        Assert.Equal((true, 76561198000000042UL), Parse("game.exe +NestCoop_Join 76561198000000042 -windowed"));
        // The token needs a numeric id after it: a bare token, a name after it, another token and
        // null all fail.
        Assert.False(Parse("+nestcoop_join").Item1);
        Assert.False(Parse("+nestcoop_join alice").Item1);
        Assert.False(Parse("+connect 76561198000000042").Item1);
        Assert.False(Parse(null).Item1);
    }
}
