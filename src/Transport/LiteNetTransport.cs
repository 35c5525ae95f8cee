/*
 * Wraps a LiteNetLib NetManager behind ITransport and maps each connected NetPeer to a small
 * integer id, so callers only ever deal in ids and byte arrays. Joiners are screened by the key
 * string they send and by the player cap before they are accepted. Accepted peers get an id and
 * raise PeerConnected, their packets raise Received, and a disconnect raises PeerDisconnected with
 * a readable reason. A peer that never got an id raises ConnectFailed instead. LiteNetLib delivers
 * these listener events from PollEvents, so nothing arrives unless Poll is called regularly.
 */
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Utils;

namespace NestCoop.Transport;

/// <summary>
/// The direct-IP transport: LiteNetLib UDP with the version string as the
/// connection key (so a mismatched client is rejected at the door).
/// </summary>
internal sealed class LiteNetTransport : ITransport
{
    /// <summary>
    /// Sent by Connect and compared against the string each joiner sends. On a mismatch it is
    /// returned as rejection data when the joiner looks like NestCoop.
    /// </summary>
    private readonly string connectionKey;
    private readonly NetManager manager;
    private readonly EventBasedNetListener listener = new();
    /// <summary>
    /// idOf and peerOf mirror each other: both are filled in PeerConnectedEvent, both lose a peer's
    /// entry on disconnect, and Stop clears them together.
    /// </summary>
    private readonly Dictionary<NetPeer, int> idOf = new();
    private readonly Dictionary<int, NetPeer> peerOf = new();
    /// <summary>
    /// Starts at 1 and only grows, so ids are not reused within one instance and -1 never names a
    /// peer, which Broadcast relies on for its default.
    /// </summary>
    private int nextId = 1;

    public event Action<int>? PeerConnected;
    public event Action<int, string>? PeerDisconnected;
    public event Action<int, byte[]>? Received;
    public event Action<string>? ConnectFailed;

    public LiteNetTransport(string connectionKey)
    {
        this.connectionKey = connectionKey;
        // With AutoRecycle the reader is reused once the receive handler returns, which is why
        // that handler copies the bytes out with GetRemainingBytes; a peer silent for 10000 ms is
        // dropped with reason Timeout.
        manager = new NetManager(listener)
        {
            AutoRecycle = true,
            DisconnectTimeout = 10000
        };

        listener.ConnectionRequestEvent += req =>
        {
            string? key = null;
            // A missing or malformed key payload leaves key null, so the comparison below fails
            // and the request is rejected.
            try { key = req.Data.GetString(); } catch { }
            if (key != connectionKey)
            {
                Mod.Log.Warning($"Net: rejected a connection with key '{key}' (ours '{connectionKey}')");
                // Only joiners whose key looks like NestCoop get the host's key back as data, so
                // their side can explain the version mismatch.
                if (VersionCheck.LooksLikeNestCoop(key))
                    req.Reject(System.Text.Encoding.UTF8.GetBytes(connectionKey));
                else
                    req.Reject();
                return;
            }
            // idOf counts remote peers and the +1 is the host. With MaxPlayers 4 and three peers
            // connected, 3+1 >= 4 rejects; with two connected, 3 < 4 accepts a fourth player.
            if (idOf.Count + 1 >= Mod.MaxPlayers.Value)
            {
                req.Reject(System.Text.Encoding.UTF8.GetBytes(VersionCheck.Full));
                Mod.Log.Msg("Net: rejected a joiner (session full)");
            }
            else req.Accept();
        };
        listener.PeerConnectedEvent += peer =>
        {
            int id = nextId++;
            idOf[peer] = id;
            peerOf[id] = peer;
            PeerConnected?.Invoke(id);
        };
        listener.PeerDisconnectedEvent += (peer, info) =>
        {
            if (!idOf.Remove(peer, out int id))
            {
                // never identified itself: a rejected connect, which arrives
                // as DisconnectReason.ConnectionRejected with the host's
                // reason (or the remote key) as data
                string reason = info.Reason.ToString();
                // ExplainReject receives whichever rejection payload the host sent, either its key
                // or VersionCheck.Full.
                if (info.Reason == DisconnectReason.ConnectionRejected && info.AdditionalData is { AvailableBytes: > 0 })
                    reason = VersionCheck.ExplainReject(System.Text.Encoding.UTF8.GetString(info.AdditionalData.GetRemainingBytes()));
                else
                    reason = Friendly(info.Reason);
                // ConnectFailed is raised instead of PeerDisconnected because no id was ever
                // handed out for this peer.
                ConnectFailed?.Invoke(reason);
                return;
            }
            peerOf.Remove(id);
            string why = Friendly(info.Reason);
            if (info.AdditionalData is { AvailableBytes: > 0 })
            {
                try
                {
                    // Kick sends this marker as disconnect data. Decoding is guarded, so an
                    // unreadable payload keeps the generic reason.
                    if (System.Text.Encoding.UTF8.GetString(info.AdditionalData.GetRemainingBytes()) == VersionCheck.Kicked)
                        why = "removed you from the session";
                }
                catch { }
            }
            PeerDisconnected?.Invoke(id, why);
        };
        listener.NetworkReceiveEvent += (peer, reader, channel, _) =>
        {
            // Packets from a peer without an id are dropped.
            if (!idOf.TryGetValue(peer, out int id)) return;
            byte[] data = reader.GetRemainingBytes();
            Received?.Invoke(id, data);
        };
        listener.NetworkErrorEvent += (endPoint, error) =>
            Mod.Log.Warning($"Net error from {endPoint}: {error}");
    }

    /// <summary>
    /// Unknown ids are ignored. The receiving side turns the Kicked payload into "removed you from
    /// the session".
    /// </summary>
    public void Kick(int peer)
    {
        if (peerOf.TryGetValue(peer, out var np))
            np.Disconnect(System.Text.Encoding.UTF8.GetBytes(VersionCheck.Kicked));
    }

    public bool IsRunning => manager.IsRunning;

    public bool Host(int port)
    {
        // bind both loopback addresses: some systems resolve "localhost" to ::1
        return manager.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, port);
    }

    public bool Connect(string address, int port)
    {
        // A client starts the manager on demand. Connect only begins the handshake, and its
        // outcome arrives later through PeerConnected or ConnectFailed.
        if (!manager.IsRunning && !manager.Start()) return false;
        return manager.Connect(address, port, connectionKey) != null;
    }

    public void Poll()
    {
        if (manager.IsRunning) manager.PollEvents();
    }

    public void Send(int peer, byte[] data, bool reliable)
    {
        if (peerOf.TryGetValue(peer, out var np))
            np.Send(data, reliable ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Sequenced);
    }

    public void Broadcast(byte[] data, bool reliable, int exceptPeer = -1)
    {
        var method = reliable ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Sequenced;
        foreach (var (id, np) in peerOf)
            if (id != exceptPeer) np.Send(data, method);
    }

    private static string Friendly(DisconnectReason r) => r switch
    {
        DisconnectReason.Timeout => "connection timed out",
        DisconnectReason.HostUnreachable => "network unreachable",
        DisconnectReason.NetworkUnreachable => "network unreachable",
        DisconnectReason.ConnectionFailed => "couldn't reach the host (is it hosting?)",
        DisconnectReason.ConnectionRejected => "connection rejected",
        DisconnectReason.RemoteConnectionClose => "left the session",
        DisconnectReason.DisconnectPeerCalled => "disconnected",
        _ => r.ToString()
    };

    /// <summary>
    /// Returns the peer's round-trip time, or -1 for an unknown id.
    /// </summary>
    public int PingMs(int peer) => peerOf.TryGetValue(peer, out var np) ? np.RoundTripTime : -1;
    public string DescribePeer(int peer) => $"Peer #{peer}";

    public void Stop()
    {
        // The id maps are cleared directly after stopping, so later events for those peers would
        // find no id.
        if (manager.IsRunning) manager.Stop(sendDisconnectMessages: true);
        idOf.Clear();
        peerOf.Clear();
    }
}
