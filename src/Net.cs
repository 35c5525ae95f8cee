using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NestCoop.Transport;
using UnityEngine;
using Il2Cpp;

namespace NestCoop
{
    /// <summary>
    /// Session state shared by every sync module; there is at most one transport at a time, and
    /// Role is None whenever there is none.
    /// </summary>
    internal static class Net
    {
        public static Role Role { get; private set; } = Role.None;
        /// <summary>
        /// Both must hold; Stop clears the transport before anything else is reset, so Active is
        /// already false while the modules tear down.
        /// </summary>
        public static bool Active => Role != Role.None && transport != null;

        /// <summary>Connected peers with the name each one chose, and who is the host.</summary>
        public static IEnumerable<(int Id, string Label)> Peers => transport == null ? Enumerable.Empty<(int, string)>() : peers
            .Select(id => (id, Role == Role.Host ? Avatars.NameOf(id) + PingText(id)
                                               : Avatars.NameOf(0) + " (host" + PingText(id) + ")"))
            .ToList();

        /// <summary>
        /// Null outside a session; Overlay then draws only a pending toast, or nothing.
        /// </summary>
        public static string StatusLine => Role switch
        {
            Role.Host => $"NestCoop: HOST  ({peers.Count} guest{(peers.Count == 1 ? "" : "s")})",
            Role.Guest => hostPeer >= 0 ? "NestCoop: GUEST  (connected" + PingText(hostPeer) + ")" : "NestCoop: GUEST  (connecting...)",
            _ => null,
        };

        /// <summary>
        /// An unknown ping (negative, or no transport) adds nothing; 42 gives ", 42 ms".
        /// </summary>
        private static string PingText(int peer) { int p = transport?.PingMs(peer) ?? -1; return p < 0 ? "" : $", {p} ms"; }

        // True while we are applying a change that came from the network, so the local observer
        // hooks don't echo it back out and create a feedback loop.
        public static bool ApplyingRemote;

        // When set while ApplyingRemote is true, EvaluateMalfunction uses this instead of rolling
        // its own (random) outcome, so both machines agree on the resulting damage state.
        public static LookAtTarget.MalfunctionType? ForcedMalfunction;

        private static ITransport transport;
        private static readonly HashSet<int> peers = new();
        internal static int hostPeer = -1;
        private static string pendingStop;
        private static bool pendingStopQuiet;

        private static void Say(string msg) { Mod.Log.Msg("Net: " + msg); Overlay.Toast(msg); }
        private static string ConnectionKey => VersionCheck.Key;

        /// <summary>
        /// The first reason wins, and any quiet request keeps the stop quiet. Transport event
        /// handlers queue the stop here, and Poll performs it once transport.Poll has returned.
        /// </summary>
        private static void RequestStop(string why, bool quiet)
        {
            if (pendingStop == null) pendingStop = why;
            pendingStopQuiet |= quiet;
        }

        /// <summary>
        /// Role is set only after Host succeeds; on failure the transport is dropped so Active
        /// stays false and a retry is possible.
        /// </summary>
        public static void StartHost()
        {
            if (Active) { Say($"Already {Role}"); return; }
            transport = CreateTransport();
            if (!transport.Host(Mod.Port.Value))
            {
                Say(UseSteam ? "Could not host via Steam (see log)" : $"Could not host on port {Mod.Port.Value} (in use?)");
                transport = null;
                return;
            }
            Role = Role.Host;
            LogSaver.OnSessionStarted(Role.Host);
            Say(UseSteam ? "Hosting via Steam (friends can join)" : $"Hosting on localhost:{Mod.Port.Value}");
        }

        // Optional `target` lets the in-game menu join a specific lobby from its list; otherwise the
        // address comes from the config (used by the keybind and console command, and for direct IP).
        public static void Join(string target = null)
        {
            if (Active) { Say($"Already {Role}"); return; }
            transport = CreateTransport();
            string address = target ?? (UseSteam ? Mod.SteamJoinTarget.Value : Mod.JoinAddress.Value);
            if (!transport.Connect(address, Mod.Port.Value))
            {
                Say("Join failed to start");
                transport = null;
                return;
            }
            Role = Role.Guest;
            LogSaver.OnSessionStarted(Role.Guest);
            if (!UseSteam) Say($"Joining {address}:{Mod.Port.Value} ...");
            // Steam success toast appears once connected to the host.
        }

        /// <summary>
        /// Host only, and unknown peers are ignored. The peers set is not touched here.
        /// </summary>
        public static void Kick(int peer)
        {
            if (Role != Role.Host || transport == null || !peers.Contains(peer)) return;
            Mod.Log.Msg($"Net: kicking {Avatars.NameOf(peer)} (peer #{peer})");
            Say("Removed " + Avatars.NameOf(peer) + " from the session");
            transport.Kick(peer);
        }

        /// <summary>
        /// A second call is a no-op. Players are logged before the transport is nulled, because
        /// Peers is empty without one. The transport is nulled before the resets, so any Broadcast
        /// or SendTo they make is dropped, and it is stopped last.
        /// </summary>
        public static void Stop(string why, bool quiet = false)
        {
            if (transport == null) return;
            if (quiet) Mod.Log.Msg("Net: stopped (" + why + ")");
            else Say("Disconnected (" + why + ")");
            LogSaver.NotePlayers(Peers);
            var t = transport;
            transport = null;
            Role = Role.None;
            hostPeer = -1;
            peers.Clear();
            ControlSync.Reset();
            MissionSync.Reset();
            Combat.Reset();
            CoopPause.Reset();
            Avatars.Reset();
            ItemSync.Reset();
            t.Stop();
            LogSaver.OnSessionEnded(why);
        }

        /// <summary>
        /// Events raised by transport.Poll can queue a stop; it runs here after the poll returns,
        /// and a queued stop takes precedence over the closed-transport check.
        /// </summary>
        public static void Poll()
        {
            if (transport == null) return;
            transport.Poll();
            if (pendingStop != null)
            {
                string why = pendingStop;
                bool quiet = pendingStopQuiet;
                pendingStop = null;
                pendingStopQuiet = false;
                Stop(why, quiet);
            }
            else if (transport != null && !transport.IsRunning)
            {
                Stop("connection closed", quiet: true);
            }
        }

        /// <summary>
        /// Case-insensitive; any other value selects LiteNetLib.
        /// </summary>
        internal static bool UseSteam => string.Equals(Mod.TransportName.Value, "Steam", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// On a guest, the first connected peer is taken as the host. On the host, a newcomer is
        /// sent names, mission state, reload states and control state.
        /// </summary>
        private static ITransport CreateTransport()
        {
            ITransport t = UseSteam ? new SteamTransport(ConnectionKey) : new LiteNetTransport(ConnectionKey);
            t.PeerConnected += id =>
            {
                peers.Add(id);
                if (Role == Role.Guest) { hostPeer = id; Say("Connected to host"); Avatars.SendMyName(); return; }
                Say($"Guest #{id} joined");
                Combat.OnGuestJoined();
                Avatars.SendNamesTo(id);
                MissionSync.SendSnapshot(id);
                SendSnapshot(id);
                ControlSync.SendSnapshot(id);
            };
            // A guest that loses its host ends the whole session. The host tells the remaining
            // guests who left so they can drop that avatar.
            t.PeerDisconnected += (id, reason) =>
            {
                peers.Remove(id);
                if (Role == Role.Guest) { Say("Host " + reason); RequestStop("lost host", true); return; }
                ControlSync.OnPeerLeft(id);
                Avatars.OnPeerLeft(id);
                Broadcast(Write(MsgType.PlayerLeft, w => w.Write(id)), reliable: true);
                Say($"Guest #{id} {reason}");
            };
            // The failure text stays on screen for 12 s instead of the default 4 s.
            t.ConnectFailed += why => { Mod.Log.Warning("Net: couldn't join: " + why); Overlay.Toast(why, 12f); RequestStop("couldn't join", true); };
            t.Received += OnReceived;
            return t;
        }

        /// <summary>
        /// False while applying a remote change (no echo), and on a guest until the host connection
        /// exists (hostPeer is -1 before that).
        /// </summary>
        internal static bool CanSend => Active && !ApplyingRemote && !(Role == Role.Guest && hostPeer < 0);

        // Route a payload the way its meaning requires: to every client when we host (the host relays),
        // straight to the host when we are a guest. Never send a guest's claim "to everyone" by accident.
        internal static void SendToSession(byte[] data, bool reliable)
        {
            if (Role == Role.Host) transport.Broadcast(data, reliable);
            else transport.Send(hostPeer, data, reliable);
        }
        internal static void Broadcast(byte[] data, bool reliable = true, int exceptPeer = -1) => transport?.Broadcast(data, reliable, exceptPeer);
        internal static void SendTo(int peer, byte[] data, bool reliable = true) => transport?.Send(peer, data, reliable);

        /// <summary>
        /// The first byte is always the MsgType, which OnReceived reads first. The writer is
        /// disposed before ToArray, so everything written is flushed into the stream.
        /// </summary>
        internal static byte[] Write(MsgType type, Action<BinaryWriter> body)
        {
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write((byte)type);
                body(w);
            }
            return ms.ToArray();
        }

        // Called from the LookAtTarget.OnClickDown postfix on every player press.
        public static void SendButtonPress(LookAtTarget button)
        {
            if (!CanSend) return;

            // XR drag controls are not synchronized as presses; they go through ControlSync
            // (the live value, while held).
            if (SyncPolicy.IsDragControl(button)) return;

            string id = Ids.Of(button);
            if (!SyncPolicy.IsShared(id)) return;

            // Send the outcome this machine evaluated so the others apply the same malfunction.
            LookAtTarget.MalfunctionType malfunction = button.currentMalfunction;
            SendToSession(Write(MsgType.ButtonPress, w => { w.Write(id); w.Write((int)malfunction); }), reliable: true);
            if (Mod.DebugLog.Value) Mod.Log.Msg($"Net: sent press {id} ({malfunction})");
        }

        /// <summary>
        /// The receiver repeats the shared-id and drag-control checks instead of relying on the
        /// sender. While ApplyingRemote is set, the OnClickDown postfix neither resends nor records
        /// the press as local; finally clears both flags even if the press throws.
        /// </summary>
        private static void ApplyButtonPress(string id, LookAtTarget.MalfunctionType malfunction)
        {
            if (!SyncPolicy.IsShared(id)) { Mod.Log.Warning("Net: ignored press on non-shared " + id); return; }
            var button = Registry.Find<LookAtTarget>(id);
            if (button == null) { Mod.Log.Warning("Net: no button with id " + id); return; }
            if (SyncPolicy.IsDragControl(button)) { Mod.Log.Warning("Net: ignored press on drag control " + id); return; }

            ApplyingRemote = true;
            ForcedMalfunction = malfunction;
            try { button.OnClickDown(); }
            finally { ApplyingRemote = false; ForcedMalfunction = null; }
            if (Mod.DebugLog.Value) Mod.Log.Msg($"Net: applied press {id} ({malfunction})");
        }

        // ---------------------------------------------------------------------------------------
        // ArtilleryReloadController (the turret reload lever / stove).

        // Sync this from the HOST only: the host owns the state. A guest doesn't send these; if one
        // arrives anyway it's ignored in ApplyReloadState (host wins).
        public static void SendReloadState(ArtilleryReloadController c)
        {
            if (Role != Role.Host || !CanSend) return;   // host-authoritative
            string id = Ids.Of(c);
            int index = c.CurrentStateIndex;
            // Reliable: a lost reload-state message leaves both peers' stove/lever diverged until the
            // next transition, and that can be minutes away.
            transport.Broadcast(Write(MsgType.ReloadState, w => { w.Write(id); w.Write(index); }), reliable: true);
            if (Mod.DebugLog.Value) Mod.Log.Msg($"Net: sent reload state {id} = {index}");
        }

        /// <summary>
        /// An equal index is skipped so the animation and sound don't replay. ApplyingRemote keeps
        /// the SetState postfix from treating this change as local.
        /// </summary>
        private static void ApplyReloadState(string id, int index)
        {
            if (Role != Role.Guest) { Mod.Log.Warning($"Net: ignored reload state from a guest ({id} = {index}); host owns it"); return; }
            var c = Registry.Find<ArtilleryReloadController>(id);
            if (c == null) { Mod.Log.Warning("Net: no reload controller " + id); return; }
            if (c.CurrentStateIndex == index) return;

            Mod.Log.Msg($"Net: reload {id} corrected {c.CurrentStateIndex} -> {index} (host)");
            ApplyingRemote = true;
            try { c.SetState(index, animate: true, playSound: true); }
            finally { ApplyingRemote = false; }
        }

        // Bring a new guest up to date with the host's current stove/lever states.
        private static void SendSnapshot(int peer)
        {
            int count = 0;
            foreach (var c in Registry.All<ArtilleryReloadController>())
            {
                string id = Ids.Of(c);
                int index = c.CurrentStateIndex;
                transport.Send(peer, Write(MsgType.ReloadState, w => { w.Write(id); w.Write(index); }), reliable: true);
                count++;
            }
            Mod.Log.Msg($"Net: sent snapshot to guest #{peer} ({count} reload states)");
        }

        /// <summary>
        /// An exception is caught per message, so a malformed message only drops that message and
        /// the session continues.
        /// </summary>
        private static void OnReceived(int from, byte[] data)
        {
            try
            {
                using var r = new BinaryReader(new MemoryStream(data));
                var type = (MsgType)r.ReadByte();
                switch (type)
                {
                    // Apply the sender's press with its outcome; the host relays it to the other guests.
                    case MsgType.ButtonPress:
                        {
                            string buttonId = r.ReadString();
                            var malfunction = (LookAtTarget.MalfunctionType)r.ReadInt32();
                            ApplyButtonPress(buttonId, malfunction);
                            // The original bytes are relayed unchanged, excluding the sender so it
                            // doesn't get its own press back.
                            if (Role == Role.Host) transport.Broadcast(data, true, from);   // relay to other guests
                            break;
                        }
                    case MsgType.ReloadState:
                        {
                            string reloadId = r.ReadString();
                            int index = r.ReadInt32();
                            ApplyReloadState(reloadId, index);
                            break;
                        }
                    case MsgType.ControlValue:
                    case MsgType.ControlGrab:
                    case MsgType.TurretState:
                        ControlSync.Handle(type, from, r, data);
                        break;
                    // Mission lifecycle checkpoints and the late-joiner resync ask.
                    case MsgType.MissionCheckpoint:
                    case MsgType.ResyncRequest:
                        Snapshot.Handle(type, from, r);
                        break;
                    // Shots, remote-turret aim, and the valve beams.
                    case MsgType.ShellFired:
                    case MsgType.EntityState:
                    case MsgType.TurretMove:
                    case MsgType.ValveDamage:
                        Combat.Handle(type, from, r);
                        break;
                    case MsgType.PlayerInfo:   // who they are and what they chose to play
                        Avatars.HandleInfo(from, r);
                        break;
                    case MsgType.ItemState:    // a piece of loot claimed, picked up and put down
                        ItemSync.Handle(from, r, data);
                        break;
                    case MsgType.PlayerLeft:   // sent by the host only
                        int gone = r.ReadInt32();
                        // Only a guest acts on this; a host ignores it.
                        if (Role == Role.Guest) { Avatars.RemovePlayer(gone, "left"); Say($"Player {gone} left"); }
                        break;
                    case MsgType.PlayerPose:
                        Avatars.Handle(from, r);
                        break;
                    case MsgType.MissionState:
                    case MsgType.MissionEvent:
                        MissionSync.Handle(type, r);
                        break;
                    default:
                        Mod.Log.Warning($"Net: unknown message {type} from #{from}");
                        break;
                }
            }
            catch (Exception e)
            {
                Mod.Log.Error($"Net: bad message from #{from}: {e}");
            }
        }
    }
}
