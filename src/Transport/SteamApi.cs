/*
 * Calls the Steam client library's flat exported functions through P/Invoke. Init fetches the
 * versioned interface pointers once, and static wrappers then expose peer-to-peer packets, our
 * identity, friends in the same game, the overlay invite dialog and rich presence. Init must
 * succeed before the other members are used, because every wrapper except LaunchCommandLine passes
 * one of the cached pointers as its self argument, and those stay zero until then. Packets use
 * channel 0 only: Send pushes one, Read pulls the next waiting one, and Accept and Close act on a
 * session per SteamID. Strings that Steam returns as native UTF-8 pointers go through Utf8.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace NestCoop.Transport;

/// <summary>
/// Steam access via steam_api64.dll's flat C ABI: peer-to-peer packets relayed
/// by Steam (identified by SteamID), our own identity, friends playing this
/// game, the overlay invite dialog and rich presence.
/// </summary>
internal static class SteamApi
{
    private const string Dll = "steam_api64";
    /// <summary>
    /// Passed as the friend flags to both the count and the by-index lookup, so each index in
    /// FriendsInThisGame refers to the same filtered list.
    /// </summary>
    private const int FriendFlagImmediate = 4;

    /// <summary>
    /// Interface pointers cached by Init. They stay zero until Init succeeds, and any wrapper
    /// called before then passes a zero self.
    /// </summary>
    private static nint net;
    private static nint friends;
    private static nint user;
    private static nint utils;

    /// <summary>
    /// I1 marshals the native one-byte bool; the default four-byte BOOL would read garbage in the
    /// upper bytes.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_IsSteamRunning();

    /// <summary>
    /// These accessor names carry interface versions and must exist as exports in the loaded DLL. A
    /// missing export throws on the first call, and Init catches that.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern nint SteamAPI_SteamNetworking_v006();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern nint SteamAPI_SteamFriends_v018();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern nint SteamAPI_SteamUser_v023();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern nint SteamAPI_SteamUtils_v010();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern nint SteamAPI_SteamApps_v008();

    /// <summary>
    /// The byte count is passed separately, so the whole array is sent.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ISteamNetworking_SendP2PPacket(
        nint self, ulong steamIdRemote, byte[] data, uint size, P2PSend type, int channel);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ISteamNetworking_IsP2PPacketAvailable(nint self, out uint msgSize, int channel);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ISteamNetworking_ReadP2PPacket(
        nint self, byte[] dest, uint destSize, out uint msgSize, out ulong steamIdRemote, int channel);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ISteamNetworking_AcceptP2PSessionWithUser(nint self, ulong steamIdRemote);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ISteamNetworking_CloseP2PSessionWithUser(nint self, ulong steamIdRemote);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int SteamAPI_ISteamFriends_GetFriendCount(nint self, int flags);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern ulong SteamAPI_ISteamFriends_GetFriendByIndex(nint self, int index, int flags);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ISteamFriends_GetFriendGamePlayed(
        nint self, ulong steamIdFriend, out FriendGameInfo info);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SteamAPI_ISteamFriends_GetFriendPersonaName(nint self, ulong steamIdFriend);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SteamAPI_ISteamFriends_GetPersonaName(nint self);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern ulong SteamAPI_ISteamUser_GetSteamID(nint self);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern uint SteamAPI_ISteamUtils_GetAppID(nint self);

    /// <summary>
    /// The LPUTF8Str attribute on the parameter decides the string encoding here, not CharSet.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern void SteamAPI_ISteamFriends_ActivateGameOverlayInviteDialogConnectString(
        nint self, [MarshalAs(UnmanagedType.LPUTF8Str)] string connect);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SteamAPI_ISteamFriends_SetRichPresence(
        nint self, [MarshalAs(UnmanagedType.LPUTF8Str)] string key,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SteamAPI_ISteamFriends_ClearRichPresence(nint self);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int SteamAPI_ISteamApps_GetLaunchCommandLine(nint self, byte[] buffer, int size);

    public enum P2PSend { Unreliable = 0, UnreliableNoDelay = 1, Reliable = 2, ReliableWithBuffering = 3 }

    /// <summary>
    /// Field order, sizes and packing have to match the native struct exactly, or the fields after
    /// GameId read shifted values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct FriendGameInfo
    {
        public ulong GameId;
        public uint GameIP;
        public ushort GamePort;
        public ushort QueryPort;
        public ulong LobbyId;
        /// <summary>
        /// Keeps the low 24 bits of GameId. For example, GameId 0x1000000 plus 480 gives AppId 480.
        /// </summary>
        public uint AppId => (uint)(GameId & 0xFFFFFF);
    }

    // -- thin managed wrapper --------------------------------------------

    public static bool Init(out string? why)
    {
        try
        {
            // Checked first, so the interface accessors are never called when the client is
            // absent.
            if (!SteamAPI_IsSteamRunning()) { why = "Steam client not running"; return false; }
            net = SteamAPI_SteamNetworking_v006();
            friends = SteamAPI_SteamFriends_v018();
            user = SteamAPI_SteamUser_v023();
            utils = SteamAPI_SteamUtils_v010();
            // A zero pointer means the interface could not be obtained, and every later call would
            // use it as self.
            if (net == 0 || friends == 0 || user == 0 || utils == 0)
            {
                why = "Steam interfaces unavailable (game hasn't initialised Steam?)";
                return false;
            }
            // MySteamId reads through the user pointer set just above; 0 means no logged-in
            // account.
            if (MySteamId == 0) { why = "not logged in to Steam"; return false; }
            why = null;
            return true;
        }
        catch (Exception e)
        {
            // A missing DLL or export arrives here as an exception and becomes the reason text
            // instead of escaping Init.
            why = $"steam_api64 call failed: {e.GetType().Name}: {e.Message}";
            return false;
        }
    }

    public static ulong MySteamId => SteamAPI_ISteamUser_GetSteamID(user);
    public static uint AppId => SteamAPI_ISteamUtils_GetAppID(utils);
    public static string MyName => Utf8(SteamAPI_ISteamFriends_GetPersonaName(friends));
    public static string NameOf(ulong id) => Utf8(SteamAPI_ISteamFriends_GetFriendPersonaName(friends, id));

    /// <summary>
    /// Returns false if Steam refuses the packet. Unreliable delivery maps to P2PSend.Unreliable,
    /// and the packet goes on channel 0.
    /// </summary>
    public static bool Send(ulong to, byte[] data, bool reliable) =>
        SteamAPI_ISteamNetworking_SendP2PPacket(net, to, data, (uint)data.Length,
            reliable ? P2PSend.Reliable : P2PSend.Unreliable, 0);

    /// <summary>
    /// Returns one packet per call, or null when none is waiting or the read fails, so draining the
    /// queue takes repeated calls until null.
    /// </summary>
    public static byte[]? Read(out ulong from)
    {
        from = 0;
        if (!SteamAPI_ISteamNetworking_IsP2PPacketAvailable(net, out uint size, 0)) return null;
        // The buffer is sized from the size just reported for the same channel.
        var buf = new byte[size];
        if (!SteamAPI_ISteamNetworking_ReadP2PPacket(net, buf, size, out uint got, out from, 0))
            return null;
        // If fewer bytes were read than announced, the array is trimmed so callers never see
        // trailing zeros.
        if (got != size) Array.Resize(ref buf, (int)got);
        return buf;
    }

    /// <summary>
    /// The bool results of accept and close are discarded.
    /// </summary>
    public static void Accept(ulong id) => SteamAPI_ISteamNetworking_AcceptP2PSessionWithUser(net, id);
    public static void Close(ulong id) => SteamAPI_ISteamNetworking_CloseP2PSessionWithUser(net, id);

    /// <summary>Online friends who are playing this game, as (steamId, name).</summary>
    public static List<(ulong Id, string Name)> FriendsInThisGame()
    {
        var result = new List<(ulong, string)>();
        // Read once so that each friend is compared against the same app id.
        uint app = AppId;
        int n = SteamAPI_ISteamFriends_GetFriendCount(friends, FriendFlagImmediate);
        for (int i = 0; i < n; i++)
        {
            ulong id = SteamAPI_ISteamFriends_GetFriendByIndex(friends, i, FriendFlagImmediate);
            // GetFriendGamePlayed returns false for friends not in a game, so those are skipped
            // before the app id is compared.
            if (SteamAPI_ISteamFriends_GetFriendGamePlayed(friends, id, out var info) && info.AppId == app)
                result.Add((id, NameOf(id)));
        }
        return result;
    }

    /// <summary>
    /// The connect string is what an invited player's game receives at launch, which
    /// LaunchCommandLine reads back.
    /// </summary>
    public static void OpenInviteDialog(string connect) =>
        SteamAPI_ISteamFriends_ActivateGameOverlayInviteDialogConnectString(friends, connect);

    /// <summary>Show our session in Steam's friends list (click-to-join).</summary>
    public static void SetPresence(string key, string value)
        => SteamAPI_ISteamFriends_SetRichPresence(friends, key, value);

    public static void ClearPresence()
        => SteamAPI_ISteamFriends_ClearRichPresence(friends);

    /// <summary>+connect string Steam passed at launch (empty if not from a friend invite).</summary>
    public static string LaunchCommandLine()
    {
        // Fetched on each call rather than cached, so this works without Init and returns "" when
        // the interface is unavailable.
        nint apps = SteamAPI_SteamApps_v008();
        if (apps == 0) return "";
        var buf = new byte[1024];
        // n is the length Steam reports. Math.Min keeps the decode inside the 1024-byte buffer,
        // and trailing NULs are trimmed off.
        int n = SteamAPI_ISteamApps_GetLaunchCommandLine(apps, buf, buf.Length);
        return n <= 0 ? "" : System.Text.Encoding.UTF8.GetString(buf, 0, Math.Min(n, buf.Length)).TrimEnd('\0');
    }

    /// <summary>
    /// A null native pointer yields "" rather than null, so the name properties never return null.
    /// </summary>
    private static string Utf8(nint p) => p == 0 ? "" : Marshal.PtrToStringUTF8(p) ?? "";
}
