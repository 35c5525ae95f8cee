/*
 * Carries the game's packets between players over Steam peer-to-peer messaging, tagging each
 * message with a first byte that separates control frames from data frames. A host keeps accepting
 * sessions from friends in this game. It admits a joiner whose Hello text equals the connection
 * key, unless that joiner is kicked or the player cap is reached. A joiner repeats Hello every
 * second until the host's Welcome arrives or 20 seconds pass. Poll must run regularly: it drives
 * that handshake, reads at most 256 messages per call, pings peers and drops any that have been
 * silent for over 10 seconds. Admitted Steam IDs are mapped to small game peer IDs, which Send,
 * Broadcast, Kick, PingMs and the events use.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using UnityEngine;

namespace NestCoop.Transport;

// Peer-to-peer transport over Steam's networking. Players connect by Steam ID.
// Control frames are a tag byte + control byte + text payload; data frames are a tag byte + the
// game's protocol packet.
internal sealed class SteamTransport : ITransport
{
    // Control frames are addressed to Steam IDs. Data frames use the peer IDs issued by AddPeer.
    private enum Ctl : byte { Hello = 1, Welcome = 2, Reject = 3, Ping = 4, Bye = 5, Pong = 6 }
    private const byte FrameControl = 0, FrameData = 1;

    /// <summary>
    /// Hello text must equal this key exactly, and a mismatched joiner is sent this key back in the
    /// Reject.
    /// </summary>
    private readonly string key;
    private bool running, isHost;
    private ulong target;          // joiner: host's steam id
    private float connectStarted;
    /// <summary>
    /// Times in unscaled seconds; a value of zero makes the next Poll act at once.
    /// </summary>
    private float nextHello, nextAccept, nextPing;

    /// <summary>
    /// Smoothed round-trip time in milliseconds per Steam ID, updated only from Pong replies.
    /// </summary>
    readonly Dictionary<ulong, float> rtt = new();
    readonly Dictionary<ulong, int> idOf = new();                 // steam id → game peer id
    /// <summary>
    /// Reverse of idOf; AddPeer and Drop keep the two maps in step.
    /// </summary>
    readonly Dictionary<int, ulong> steamOf = new();
    /// <summary>
    /// Any control frame from any sender refreshes this, as does data from an admitted peer.
    /// </summary>
    readonly Dictionary<ulong, float> lastHeard = new();
    readonly HashSet<ulong> kicked = new();                 // barred from this session (cleared on stop)
    /// <summary>
    /// Never reset, not even by Stop, so a player who drops and rejoins gets a new peer ID.
    /// </summary>
    int nextId = 1;
    /// <summary>
    /// Ping carries this clock's milliseconds as text and Pong echoes them back, so the difference
    /// is measured on one clock.
    /// </summary>
    static readonly Stopwatch clock = Stopwatch.StartNew();

    public event System.Action<int> PeerConnected;
    public event System.Action<int, string> PeerDisconnected;
    public event System.Action<int, byte[]> Received;
    public event System.Action<string> ConnectFailed;

    public SteamTransport(string connectionKey) => key = connectionKey;

    public bool IsRunning => running;
    static float Now => UnityEngine.Time.unscaledTime;

    bool Ready()
    {
        // On failure the reason is logged and toasted, and the caller returns false with no state
        // changed.
        if (SteamApi.Init(out var why)) return true;
        Mod.Log.Error("Steam: " + why);
        Overlay.Toast("Steam unavailable: " + why, 4f);
        return false;
    }

    public bool Host(int port) // port ignored
    {
        if (!Ready()) return false;
        isHost = running = true;
        SteamInvite.OnHostingStarted();
        Mod.Log.Msg($"Steam: hosting as {SteamApi.MyName} ({SteamApi.MySteamId}), app {SteamApi.AppId}. Friends can join from their game.");
        LogFriendsInGame();
        return true;
    }

    public bool Connect(string address, int port)
    {
        if (!Ready()) return false;
        var inGame = LogFriendsInGame();

        // Zero means no usable target was found.
        target = PickTarget(address, inGame);
        if (target == 0)
        {
            Overlay.Toast(inGame.Count == 0
                ? "No Steam friends are playing IRON NEST right now"
                : "No friend matches '" + address + "'", 4f);
            return false;
        }
        if (target == SteamApi.MySteamId) { Overlay.Toast("Can't join yourself", 4f); return false; }

        isHost = false;
        running = true;
        // nextHello of zero sends the first Hello on the next Poll; connectStarted opens the
        // 20-second window.
        connectStarted = Now; nextHello = 0;
        Mod.Log.Msg($"Steam: joining {SteamApi.NameOf(target)} ({target})");
        Overlay.Toast("Joining " + SteamApi.NameOf(target) + " via Steam ...", 4f);
        return true;
    }

    // "" or "127.0.0.1" → first friend in game; a Steam ID number → that Steam ID; else
    // case-insensitive substring match against persona names.
    static ulong PickTarget(string address, List<(ulong id, string name)> inGame)
    {
        address = (address ?? "").Trim();
        if (address == "" || address == "127.0.0.1")
            return inGame.Count > 0 ? inGame[0].id : 0;

        // Only numbers above this constant count as Steam IDs; a smaller one such as "42" falls
        // through to name matching.
        if (ulong.TryParse(address, out var id) && id > 76561190000000000UL) return id;

        foreach (var f in inGame)
            if (f.name.IndexOf(address, System.StringComparison.OrdinalIgnoreCase) >= 0) return f.id;

        return 0;
    }

    List<(ulong id, string name)> LogFriendsInGame()
    {
        var inGame = SteamApi.FriendsInThisGame();
        Mod.Log.Msg(inGame.Count == 0
            ? "Steam: no friends are playing IRON NEST right now"
            : "Steam: friends in IRON NEST: " + string.Join(", ",
                inGame.Select(f => $"{f.Name} ({f.Id})")));
        return inGame;
    }

    public void Poll()
    {
        if (!running) return;
        float now = Now;

        if (isHost && now >= nextAccept)
        {
            // Repeated every 2 seconds so friends who start the game later can still get in.
            nextAccept = now + 2f;
            // Accept sessions from friends playing this game.
            foreach (var f in SteamApi.FriendsInThisGame()) SteamApi.Accept(f.Id);
        }

        // Joiner still waiting for a Welcome from the target.
        if (!isHost && !idOf.ContainsKey(target))
        {
            if (now - connectStarted > 20f)
            {
                Mod.Log.Warning("Steam: host didn't answer in 20 s");
                ConnectFailed?.Invoke("Host didn't answer (are they hosting with NestCoop, same version?)");
                Stop();
                return;
            }
            if (now >= nextHello) { nextHello = now + 1f; SendControl(target, Ctl.Hello, key); }
        }

        // The running check ends the loop when a Reject makes HandleControl call Stop.
        for (int budget = 0; budget < 256 && running; budget++)
        {
            byte[] pkt = SteamApi.Read(out var from);
            if (pkt == null) break;
            if (pkt.Length == 0) continue;

            if (pkt[0] == FrameControl) { HandleControl(from, pkt); continue; }
            // Data from a sender that was never admitted is dropped. The tag byte is stripped, so
            // a 5-byte frame delivers a 4-byte payload.
            if (pkt[0] == FrameData && idOf.TryGetValue(from, out int pid))
            {
                lastHeard[from] = now;
                Received?.Invoke(pid, pkt.AsSpan(1).ToArray());
            }
        }

        if (now >= nextPing)
        {
            nextPing = now + 1f;
            // Copied to a list because Drop removes entries from idOf during the loop.
            foreach (var sid in idOf.Keys.ToList())
            {
                // A missing lastHeard entry reads as now, which counts as zero seconds of silence.
                if (now - lastHeard.GetValueOrDefault(sid, now) > 10f)
                    Drop(sid, "timed out");
                else
                    SendControl(sid, Ctl.Ping, clock.ElapsedMilliseconds.ToString());
            }
        }
    }

    void HandleControl(ulong from, byte[] pkt)
    {
        // Frames without a control byte are ignored.
        if (pkt.Length < 2) return;
        var ctl = (Ctl)pkt[1];
        string text = pkt.Length > 2 ? Encoding.UTF8.GetString(pkt, 2, pkt.Length - 2) : "";
        lastHeard[from] = Now;

        switch (ctl)
        {
            case Ctl.Hello:
                if (isHost)
                {
                    if (text != key)
                    {
                        Mod.Log.Warning($"Steam: rejected {SteamApi.NameOf(from)} ({from}): their version '{text}', ours '{key}'");
                        SendControl(from, Ctl.Reject, key);
                        break;
                    }
                    if (kicked.Contains(from)) { SendControl(from, Ctl.Reject, VersionCheck.Kicked); break; }
                    // The + 1 counts the host: with MaxPlayers at 4 and 3 joiners admitted, 3 + 1
                    // >= 4 rejects a new one. An already admitted sender skips this check.
                    if (!idOf.ContainsKey(from) && idOf.Count + 1 >= Mod.MaxPlayers.Value)
                    {
                        SendControl(from, Ctl.Reject, VersionCheck.Full);
                        break;
                    }
                    SendControl(from, Ctl.Welcome);
                    // A repeated Hello from an admitted peer gets another Welcome but is not added
                    // twice.
                    if (!idOf.ContainsKey(from)) AddPeer(from);
                }
                break;

            case Ctl.Welcome:
                // A Welcome counts only if it comes from the host this joiner chose.
                if (!isHost && from == target && !idOf.ContainsKey(from)) AddPeer(from);
                break;

            case Ctl.Reject:
                if (!isHost && from == target)
                {
                    Mod.Log.Warning("Steam: host rejected us: " + text);
                    ConnectFailed?.Invoke(VersionCheck.LooksLikeNestCoop(text)
                        ? VersionCheck.ExplainReject(text)
                        : "Host rejected: " + text);
                    Stop();
                }
                break;

            case Ctl.Bye:
                if (idOf.ContainsKey(from)) Drop(from, "left");
                break;

            case Ctl.Ping:
                if (idOf.ContainsKey(from)) SendControl(from, Ctl.Pong, text);
                break;

            case Ctl.Pong:
                // The text is the timestamp from our own Ping, returned unchanged.
                if (long.TryParse(text, out long sentMs))
                {
                    float sample = clock.ElapsedMilliseconds - sentMs;
                    // Exponential average: with an old value of 100 and a sample of 200, the new
                    // value is 70 + 60 = 130.
                    rtt[from] = rtt.TryGetValue(from, out var old) ? old * 0.7f + sample * 0.3f : sample;
                }
                break;
        }
    }

    void AddPeer(ulong sid)
    {
        int peer = nextId++;
        idOf[sid] = peer; steamOf[peer] = sid; lastHeard[sid] = Now;
        Mod.Log.Msg($"Steam: connected {SteamApi.NameOf(sid)} ({sid}) as peer #{peer}");
        PeerConnected?.Invoke(peer);
    }

    void Drop(ulong sid, string reason)
    {
        // Unknown Steam IDs return here, so a Bye after a timeout cannot raise PeerDisconnected
        // twice.
        if (!idOf.Remove(sid, out int pid)) return;
        steamOf.Remove(pid);
        lastHeard.Remove(sid);
        SteamApi.Close(sid);
        PeerDisconnected?.Invoke(pid, SteamApi.NameOf(sid) + " " + reason);
    }

    // Host-only: remove a connected player and refuse their Steam ID until hosting stops.
    public void Kick(int peer)
    {
        if (!isHost || !steamOf.TryGetValue(peer, out ulong sid)) return;
        // The ID stays barred until Stop clears the set, so a later Hello from it is refused.
        kicked.Add(sid);
        Mod.Log.Msg($"Steam: kicked {SteamApi.NameOf(sid)} ({sid}); refused until hosting stops");
        SendControl(sid, Ctl.Reject, VersionCheck.Kicked);
        Drop(sid, "was removed by the host");
    }

    void SendControl(ulong to, Ctl ctl, string text = "")
    {
        // Layout: FrameControl, then the Ctl byte, then UTF-8 text; an empty or null text gives a
        // 2-byte frame.
        var body = Encoding.UTF8.GetBytes(text ?? "");
        var pkt = new byte[2 + body.Length];
        pkt[0] = FrameControl;
        pkt[1] = (byte)ctl;
        body.CopyTo(pkt, 2);
        SteamApi.Send(to, pkt, true);
    }

    static byte[] Frame(byte[] data)
    {
        var pkt = new byte[data.Length + 1];
        pkt[0] = FrameData;
        data.CopyTo(pkt, 1);
        return pkt;
    }

    public void Send(int peer, byte[] data, bool reliable)
    {
        // An unknown peer ID is silently ignored.
        if (steamOf.TryGetValue(peer, out ulong sid)) SteamApi.Send(sid, Frame(data), reliable);
    }

    public void Broadcast(byte[] data, bool reliable, int exceptPeer = -1)
    {
        var pkt = Frame(data);
        // One framed buffer is built and sent to every peer except exceptPeer.
        foreach (var (pid, sid) in steamOf)
            if (pid != exceptPeer) SteamApi.Send(sid, pkt, reliable);
    }

    /// <summary>
    /// Returns -1 until at least one Pong has arrived for that peer.
    /// </summary>
    public int PingMs(int peer)
        => steamOf.TryGetValue(peer, out var sid) && rtt.TryGetValue(sid, out var v) ? (int)v : -1;

    public string DescribePeer(int peer) => steamOf.TryGetValue(peer, out var sid)
        ? SteamApi.NameOf(sid) : $"Peer #{peer}";

    public void Stop()
    {
        // A second call does nothing. Clearing running first also ends any Poll read loop in
        // progress.
        if (!running) return;
        running = false;
        if (isHost) SteamInvite.OnStopped();
        // Each admitted peer gets a Bye before its session closes, so the other side can drop it
        // at once instead of waiting for the timeout.
        foreach (var sid in idOf.Keys.ToList())
        {
            SendControl(sid, Ctl.Bye);
            SteamApi.Close(sid);
        }
        // A joiner that was never welcomed has its target outside idOf, so that session is closed
        // here.
        if (!isHost && target != 0) SteamApi.Close(target);
        idOf.Clear(); steamOf.Clear(); lastHeard.Clear(); rtt.Clear(); kicked.Clear();
    }
}
