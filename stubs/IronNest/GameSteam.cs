// Stand-in for the game's Steam integration (Heathen Steamworks and SteamTools): the rich-presence
// join request event that Steam raises when a friend's "Join Game" or an invite is accepted.
using System;

namespace Il2CppHeathen.SteamworksIntegration
{
    public struct UserData
    {
        public ulong id;
    }
}

namespace Il2CppSteamTools
{
    using Il2CppHeathen.SteamworksIntegration;

    public class SteamRichPresenceJoinRequestedDelegate : Il2CppSystem.Object
    {
        Action<UserData, string> handlers;
        public static implicit operator SteamRichPresenceJoinRequestedDelegate(Action<UserData, string> a) => new() { handlers = a };
        public static SteamRichPresenceJoinRequestedDelegate operator +(SteamRichPresenceJoinRequestedDelegate a, SteamRichPresenceJoinRequestedDelegate b) =>
            new() { handlers = a?.handlers + b?.handlers };
        public void Invoke(UserData friend, string connect) => handlers?.Invoke(friend, connect);
    }

    public static class Events
    {
        public static SteamRichPresenceJoinRequestedDelegate OnRichPresenceJoinRequested;
    }
}
