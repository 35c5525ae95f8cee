namespace NestCoop.Transport;

/// <summary>
/// What Net needs of a connection, whichever network carries it: peers are plain int ids issued
/// by the transport, and its events are raised from Poll on the main thread.
/// </summary>
internal interface ITransport
{
    event Action<int> PeerConnected;
    event Action<int, string> PeerDisconnected;
    event Action<int, byte[]> Received;
    event Action<string> ConnectFailed;

    bool IsRunning { get; }
    bool Host(int port);
    bool Connect(string address, int port);
    void Poll();
    void Send(int peer, byte[] data, bool reliable);
    void Broadcast(byte[] data, bool reliable, int exceptPeer = -1);
    void Kick(int peer);
    /// <summary>-1 when the round trip is not known.</summary>
    int PingMs(int peer);
    string DescribePeer(int peer);
    void Stop();
}
