/* Stand-in for the Steam client behind steam_api64: only the flat functions the mod declares in
 * src/Transport/SteamApi.cs. Per process, from the environment:
 *   STEAM_STANDIN_USER="<steamid> <name>"        (unset: Steam is not running)
 *   STEAM_STANDIN_FRIENDS="<steamid> <name>,..."
 *   STEAM_STANDIN_LAUNCH="<launch command line>"
 * P2P packets are UDP datagrams on 127.0.0.1 (the sender's id, then the data) to the port derived
 * from the receiver's id; a friend plays this game while that friend's port is bound. Rich
 * presence and the invite dialog print what they were given. */
#include <errno.h>
#include <fcntl.h>
#include <netinet/in.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define APP_ID 2270480u /* this game's app id here */
#define MAX_FRIENDS 64

typedef struct { uint64_t game_id; uint32_t ip; uint16_t port, query_port; uint64_t lobby; } FriendGameInfo;

static uint64_t me;
static char my_name[128];
static uint64_t friend_id[MAX_FRIENDS];
static char friend_name[MAX_FRIENDS][128];
static int friend_count;
static int sock = -1;
static unsigned char pending[65536];
static int pending_len = -1;
static char handle; /* the interface pointers point here */

static uint16_t port_of(uint64_t id) { return (uint16_t)(10000 + id % 20000); }

static struct sockaddr_in addr_of(uint64_t id)
{
    struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(port_of(id)),
                             .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    return a;
}

/* "<id> <name>" into id and name; false when it doesn't start with an id. */
static bool parse_user(const char *s, size_t len, uint64_t *id, char *name)
{
    char buf[160];
    if (len >= sizeof buf) len = sizeof buf - 1;
    memcpy(buf, s, len); buf[len] = 0;
    char *end;
    *id = strtoull(buf, &end, 10);
    if (end == buf || *id == 0) return false;
    while (*end == ' ') end++;
    snprintf(name, 128, "%s", end);
    return true;
}

/* Steam starts with the game: the user logs in and the P2P port is bound. */
__attribute__((constructor)) static void start(void)
{
    const char *user = getenv("STEAM_STANDIN_USER");
    if (!user || !parse_user(user, strlen(user), &me, my_name)) return;
    const char *f = getenv("STEAM_STANDIN_FRIENDS");
    while (f && *f && friend_count < MAX_FRIENDS)
    {
        const char *comma = strchr(f, ',');
        size_t len = comma ? (size_t)(comma - f) : strlen(f);
        while (len && *f == ' ') { f++; len--; }
        if (parse_user(f, len, &friend_id[friend_count], friend_name[friend_count])) friend_count++;
        f = comma ? comma + 1 : NULL;
    }
    sock = socket(AF_INET, SOCK_DGRAM, 0);
    struct sockaddr_in a = addr_of(me);
    /* Another player's check for this port holds it for a moment; try again. */
    for (int i = 0; i < 50; i++)
    {
        if (bind(sock, (struct sockaddr *)&a, sizeof a) == 0) break;
        if (i == 49) { dprintf(1, "[Steam] the port for user %s is taken\n", my_name); close(sock); sock = -1; return; }
        nanosleep(&(struct timespec){ 0, 2000000 }, NULL);
    }
    fcntl(sock, F_SETFL, O_NONBLOCK);
}

static bool running(void) { return me != 0; }
static void *iface(void) { return running() ? &handle : NULL; }

bool SteamAPI_IsSteamRunning(void) { return running(); }
void *SteamAPI_SteamNetworking_v006(void) { return iface(); }
void *SteamAPI_SteamFriends_v018(void) { return iface(); }
void *SteamAPI_SteamUser_v023(void) { return iface(); }
void *SteamAPI_SteamUtils_v010(void) { return iface(); }
void *SteamAPI_SteamApps_v008(void) { return iface(); }

uint64_t SteamAPI_ISteamUser_GetSteamID(void *self) { (void)self; return me; }
uint32_t SteamAPI_ISteamUtils_GetAppID(void *self) { (void)self; return running() ? APP_ID : 0; }

bool SteamAPI_ISteamNetworking_SendP2PPacket(void *self, uint64_t to, const void *data, uint32_t size, int type, int channel)
{
    (void)self; (void)type; (void)channel;
    if (sock < 0 || size > sizeof pending - 8) return false;
    unsigned char pkt[sizeof pending];
    memcpy(pkt, &me, 8);
    memcpy(pkt + 8, data, size);
    struct sockaddr_in a = addr_of(to);
    /* Nobody on that port: Steam would hold the packet a while; here it is lost. */
    sendto(sock, pkt, size + 8, 0, (struct sockaddr *)&a, sizeof a);
    return true;
}

bool SteamAPI_ISteamNetworking_IsP2PPacketAvailable(void *self, uint32_t *size, int channel)
{
    (void)self; (void)channel;
    *size = 0;
    while (sock >= 0 && pending_len < 8)
    {
        pending_len = (int)recv(sock, pending, sizeof pending, 0);
        if (pending_len < 0) break;
    }
    if (pending_len < 8) return false;
    *size = (uint32_t)(pending_len - 8);
    return true;
}

bool SteamAPI_ISteamNetworking_ReadP2PPacket(void *self, void *dest, uint32_t dest_size, uint32_t *size, uint64_t *from, int channel)
{
    uint32_t n;
    if (!SteamAPI_ISteamNetworking_IsP2PPacketAvailable(self, &n, channel)) return false;
    if (n > dest_size) n = dest_size;
    memcpy(from, pending, 8);
    memcpy(dest, pending + 8, n);
    *size = n;
    pending_len = -1;
    return true;
}

bool SteamAPI_ISteamNetworking_AcceptP2PSessionWithUser(void *self, uint64_t id) { (void)self; (void)id; return running(); }
bool SteamAPI_ISteamNetworking_CloseP2PSessionWithUser(void *self, uint64_t id) { (void)self; (void)id; return running(); }

int SteamAPI_ISteamFriends_GetFriendCount(void *self, int flags) { (void)self; (void)flags; return friend_count; }

uint64_t SteamAPI_ISteamFriends_GetFriendByIndex(void *self, int i, int flags)
{
    (void)self; (void)flags;
    return i >= 0 && i < friend_count ? friend_id[i] : 0;
}

/* In this game while the friend's port is bound (binding it here fails). */
bool SteamAPI_ISteamFriends_GetFriendGamePlayed(void *self, uint64_t id, FriendGameInfo *info)
{
    (void)self;
    memset(info, 0, sizeof *info);
    int s = socket(AF_INET, SOCK_DGRAM, 0);
    struct sockaddr_in a = addr_of(id);
    bool bound = bind(s, (struct sockaddr *)&a, sizeof a) != 0 && errno == EADDRINUSE;
    close(s);
    if (bound) info->game_id = APP_ID;
    return bound;
}

const char *SteamAPI_ISteamFriends_GetPersonaName(void *self) { (void)self; return my_name; }

const char *SteamAPI_ISteamFriends_GetFriendPersonaName(void *self, uint64_t id)
{
    (void)self;
    if (id == me) return my_name;
    for (int i = 0; i < friend_count; i++) if (friend_id[i] == id) return friend_name[i];
    return "[unknown]";
}

void SteamAPI_ISteamFriends_ActivateGameOverlayInviteDialogConnectString(void *self, const char *connect)
{
    (void)self;
    dprintf(1, "[Steam] invite dialog: connect \"%s\"\n", connect);
}

bool SteamAPI_ISteamFriends_SetRichPresence(void *self, const char *key, const char *value)
{
    (void)self;
    dprintf(1, "[Steam] rich presence %s = \"%s\"\n", key, value ? value : "");
    return running();
}

void SteamAPI_ISteamFriends_ClearRichPresence(void *self) { (void)self; dprintf(1, "[Steam] rich presence cleared\n"); }

int SteamAPI_ISteamApps_GetLaunchCommandLine(void *self, char *buf, int size)
{
    (void)self;
    const char *cmd = getenv("STEAM_STANDIN_LAUNCH");
    if (!cmd || size <= 0) return 0;
    snprintf(buf, (size_t)size, "%s", cmd);
    return (int)strlen(buf);
}
