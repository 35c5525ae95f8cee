/*
 * Captures the running mission through the game's save manager, serializes it to JSON with the
 * game's own settings, and gzips it. It is framed as a MissionCheckpoint message carrying the
 * operation id, mission id, seed, length and bytes. The host sends it to one guest on a
 * ResyncRequest, or to all guests on the delayed or periodic timers that Update drives. A guest's
 * Handle reads the same fields back in order, and ApplyBytes unpacks them and passes the result to
 * MissionSync.ApplyCheckpoint. broadcastAt and nextPeriodic are the only state, both read and
 * written by Update.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Il2Cpp;
using Il2CppNewtonsoft.Json;

namespace NestCoop
{
    /// <summary>
    /// Whole mission-state checkpoints: the host captures the running mission as gzip-compressed
    /// JSON and sends it to guests over the reliable channel, on request, after a resume, or
    /// periodically.
    /// </summary>
    internal static class Snapshot
    {
        /// <summary>
        /// Time of the pending post-resume broadcast; -1 means none is scheduled.
        /// </summary>
        private static float broadcastAt = -1f;
        /// <summary>
        /// Starts at 0, so the first Update with a positive interval only arms the timer instead of
        /// sending at once.
        /// </summary>
        private static float nextPeriodic;

        /// <summary>
        /// Captures and compresses the running mission, or returns null when there is nothing sendable.
        /// Shared by every path that needs one, so the on-wire format cannot diverge between
        /// host-to-guest and local diagnostics.
        /// </summary>
        private static byte[] CaptureBytes(out string op, out string mission)
        {
            op = mission = null;
            MissionManager mm = MissionManager.Instance;
            MissionSaveManager sm = MissionSaveManager.Instance;
            // Only a mission in the MissionActive phase is captured; any other phase yields null.
            if (mm == null || sm == null || mm.CurrentPhase != MissionManager.GamePhase.MissionActive || mm.CurrentMission == null)
                return null;

            // A mission outside an operation sends an empty operation id rather than null.
            op = mm.CurrentOperation?.OperationID ?? "";
            mission = mm.CurrentMission.MissionID;
            try
            {
                string hash = "";
                // The hash starts as "" and passes through the null check below, so a failed
                // lookup still lets the capture go ahead.
                MissionCheckpointFingerprint.TryGetCurrentHash(mm.CurrentMission, ref hash);

                MissionSaveData data = sm.Capture(mm, hash ?? "");
                if (data == null)
                {
                    Mod.Log.Warning("Snapshot: Capture returned nothing");
                    return null;
                }
                // ProgressionSaveUtility.JsonSettings is also what ApplyBytes deserializes with,
                // so both sides agree on the format.
                string json = JsonConvert.SerializeObject(data, ProgressionSaveUtility.JsonSettings);

                byte[] raw = Encoding.UTF8.GetBytes(json);
                using var ms = new System.IO.MemoryStream();
                // The GZipStream is disposed in its own using before ToArray, which flushes the
                // compressed tail into the MemoryStream; reading it earlier could give an
                // incomplete stream.
                using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Optimal))
                    gz.Write(raw, 0, raw.Length);
                byte[] packed = ms.ToArray();
                Mod.Log.Msg($"Snapshot: captured '{mission}' ({raw.Length/1024} KB JSON → {packed.Length/1024} KB)");
                return packed;
            }
            catch (Exception e)
            {
                // Any failure logs and returns null, which callers treat the same as having no
                // mission.
                Mod.Log.Error($"Snapshot: capture failed: {e}");
                return null;
            }
        }

        /// <summary>
        /// Field order must match the reads in Handle: two strings, the seed as an int, then a
        /// length prefix followed by the compressed bytes. The seed is 0 when MissionSync has no
        /// pending seed.
        /// </summary>
        private static byte[] Message(byte[] packed, string op, string mission) =>
            Net.Write(MsgType.MissionCheckpoint, w =>
            {
                w.Write(op);
                w.Write(mission);
                w.Write(MissionSync.HasPendingSeed ? MissionSync.PendingSeed : 0);
                w.Write(packed.Length);
                w.Write(packed);
            });

        /// <summary>Host: sends its running mission to one guest.</summary>
        public static bool SendTo(int peer)
        {
            // A false result lets Handle log that no mission was running.
            if (Net.Role != Role.Host)
                return false;
            byte[] packed = CaptureBytes(out string op, out string mission);
            if (packed == null)
                return false;
            Net.SendTo(peer, Message(packed, op, mission), true);
            Mod.Log.Msg($"Snapshot: sent '{mission}' to guest #{peer}");
            return true;
        }

        /// <summary>Host: re-sends to every guest.</summary>
        private static void Broadcast(string why)
        {
            if (Net.Role != Role.Host || !Net.Active)
                return;
            byte[] packed = CaptureBytes(out string op, out string mission);
            if (packed == null)
                return;
            Net.Broadcast(Message(packed, op, mission), true);
            Mod.Log.Msg($"Snapshot: broadcast '{mission}' ({why})");
        }

        /// <summary>Host: a resume finished, so every guest needs a snapshot of the new position.</summary>
        public static void BroadcastSoon(float seconds = 2f) => broadcastAt = UnityEngine.Time.unscaledTime + seconds;

        /// <summary>The host's periodic tick: delayed post-resume, or the Mod Settings re-sync cycle.</summary>
        public static void Update()
        {
            if (Net.Role != Role.Host)
            {
                // Clearing the pending time when not host stops a broadcast scheduled before a
                // role change from firing later.
                broadcastAt = -1f;
                return;
            }
            float now = UnityEngine.Time.unscaledTime;
            if (broadcastAt >= 0f && now >= broadcastAt)
            {
                broadcastAt = -1f;
                Broadcast("mission resumed/reloaded");
            }
            int min = Mod.ResyncMinutes.Value;
            // A value of 0 or less disables the cycle, and nextPeriodic keeps its old value, so
            // re-enabling after that time broadcasts on the next tick. With 5 minutes and a first
            // tick at 12 s, the timer is set to 312 s; the broadcast goes out at 312 s and the
            // next is due at 612 s.
            if (min > 0 && now >= nextPeriodic)
            {
                if (nextPeriodic > 0f)
                    Broadcast($"periodic, every {min} min");
                nextPeriodic = now + min * 60f;
            }
        }

        /// <summary>Guest: asks the host for a snapshot of the running mission.</summary>
        public static void RequestResync()
        {
            if (Net.Role != Role.Guest || !Net.CanSend)
            {
                Overlay.Toast("Resync: join a host first", 4f);
                return;
            }
            // The request carries no payload; the host answers through Handle and SendTo.
            Net.SendToSession(Net.Write(MsgType.ResyncRequest, _ => { }), true);
            Overlay.Toast("Asked the host for a resync…", 4f);
        }

        /// <summary>
        /// Diagnostic only: captures on this machine and applies the same bytes the host sends to a
        /// guest, so a checkpoint problem reproduces for a single player.
        /// </summary>
        public static void DebugRoundTrip()
        {
            // There is no role check, so this runs for any role, including one with no session.
            byte[] packed = CaptureBytes(out string op, out string mission);
            if (packed == null)
            {
                Overlay.Toast("Checkpoint test: start a mission first", 4f);
                return;
            }
            Mod.Log.Msg("Snapshot: debug round trip — applying the captured checkpoint through the guest path");
            Overlay.Toast("Checkpoint test: reloading from a captured checkpoint…", 4f);
            ApplyBytes(op, mission, MissionSync.HasPendingSeed ? MissionSync.PendingSeed : 0, packed);
        }

        public static void Handle(MsgType type, int from, BinaryReader r)
        {
            if (type == MsgType.ResyncRequest)
            {
                // A guest that receives a ResyncRequest simply returns.
                if (Net.Role == Role.Host && !SendTo(from))
                    Mod.Log.Msg($"Snapshot: guest #{from} asked for a resync but no mission is running");
                return;
            }
            string op = r.ReadString();
            string mission = r.ReadString();
            int seed = r.ReadInt32();
            byte[] packed = r.ReadBytes(r.ReadInt32());
            // The payload is read before the role check, so the reader has consumed the whole
            // message even when it is ignored.
            if (Net.Role != Role.Guest)
            {
                Mod.Log.Warning("Snapshot: ignored a checkpoint from a guest");
                return;
            }
            ApplyBytes(op, mission, seed, packed);
        }

        private static void ApplyBytes(string op, string mission, int seed, byte[] packed)
        {
            try
            {
                string json;
                using (var gz = new System.IO.Compression.GZipStream(new System.IO.MemoryStream(packed),
                           System.IO.Compression.CompressionMode.Decompress))
                using (var sr = new System.IO.StreamReader(gz, Encoding.UTF8))
                    json = sr.ReadToEnd();

                // The target type is the Il2Cpp type of MissionSaveData, and the untyped result is
                // cast with TryCast. A null result reaches the error below; exceptions go to the
                // catch.
                var typed = JsonConvert.DeserializeObject(json,
                    Il2CppInterop.Runtime.Il2CppType.Of<MissionSaveData>(), ProgressionSaveUtility.JsonSettings)?.TryCast<MissionSaveData>();
                if (typed == null)
                {
                    Mod.Log.Error("Snapshot: couldn't read the host's checkpoint");
                    return;
                }

                Mod.Log.Msg($"Snapshot: received '{mission}' ({packed.Length / 1024} KB)");
                MissionSync.ApplyCheckpoint(op, mission, seed, typed);
            }
            catch (Exception e)
            {
                // Errors from decompression, parsing or applying are logged here and not rethrown
                // to the message handler.
                Mod.Log.Error($"Snapshot: applying the host's checkpoint failed: {e}");
            }
        }
    }
}
