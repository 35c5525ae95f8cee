/*
 * Keeps each co-op guest's mission flow in step with the host, and holds the mod's entry point.
 * Harmony patches on MissionManager pass phase changes through MissionGate and, after each call,
 * hand the new phase to MissionSync. MissionSync remembers the last state it saw, and only the
 * host broadcasts a new state as a MissionState message. Guests decode that message in Handle and
 * replay the matching MissionManager call through Run, which raises Net.ApplyingRemote so the
 * patches can tell a replayed call from a local one. Layouts match because the host picks a seed
 * before a load and ships it with the state, and the GenerateMission patch forces that seed into
 * FireMission. Mod registers the preferences at startup and drives the per-frame updates, GUI
 * drawing and scene hooks of the other subsystems.
 */
using HarmonyLib;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using Il2CppSleepyNodes;
using Il2CppTMPro;
using LiteNetLib;
using LiteNetLib.Utils;
using MelonLoader;
using NestCoop.Menu;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[assembly: MelonInfo(typeof(NestCoop.Mod), "NestCoop", NestCoop.Mod.Version, "NestCoop")]
[assembly: MelonGame(null, "IRON NEST")]

namespace NestCoop
{
    // Fired when a mission is entered or left, so no local code path can
    // bypass host control.
    [HarmonyPatch(typeof(MissionManager), nameof(MissionManager.EnterBrowsingMap))]
    static class MM_EnterBrowsingMap
    {
        /// <summary>
        /// Harmony skips the original EnterBrowsingMap when this prefix returns false, so the gate
        /// decides whether the local call runs at all.
        /// </summary>
        static bool Prefix() { return MissionGate.Allow("EnterBrowsingMap"); }
        /// <summary>
        /// Reports the phase after the call. OnMissionManagerChanged drops a report whose state did
        /// not change, so calling it on every hit costs nothing.
        /// </summary>
        static void Postfix()
        {
            PatchLog.Hit("MissionManager.EnterBrowsingMap");
            MissionSync.OnMissionManagerChanged("EnterBrowsingMap");
        }
    }

    [HarmonyPatch(typeof(MissionManager), nameof(MissionManager.ReturnToMap))]
    static class MM_ReturnToMap
    {
        /// <summary>
        /// Same contract as the EnterBrowsingMap prefix: a false return skips the original, with
        /// the decision made by AllowOrLeave instead of Allow.
        /// </summary>
        static bool Prefix() { return MissionGate.AllowOrLeave("ReturnToMap"); }
        static void Postfix()
        {
            PatchLog.Hit("MissionManager.ReturnToMap");
            MissionSync.OnMissionManagerChanged("ReturnToMap");
        }
    }

    [HarmonyPatch(typeof(MissionManager), nameof(MissionManager.EndOperationAndReturnToMenu))]
    static class MM_EndOperationAndReturnToMenu
    {
        static bool Prefix() { return MissionGate.AllowOrLeave("EndOperationAndReturnToMenu"); }
        static void Postfix()
        {
            PatchLog.Hit("MissionManager.EndOperationAndReturnToMenu");
            MissionSync.OnMissionManagerChanged("EndOperationAndReturnToMenu");
        }
    }

    [HarmonyPatch(typeof(MissionManager), nameof(MissionManager.FinishMission))]
    static class MM_FinishMission_Sync
    {
        // A guest's own press has to wait for the host's answer.
        static bool Prefix() { return MissionGate.Allow("FinishMission"); }
        static void Postfix()
        {
            // While a guest replays the host's FinishMission, Run has ApplyingRemote set, so the
            // replay is not reported again as a local finish. OnLocalFinish itself only sends from
            // the host.
            if (!Net.ApplyingRemote) MissionSync.OnLocalFinish();
            MissionSync.OnMissionManagerChanged("FinishMission");
        }
    }

    [HarmonyPatch(typeof(MissionManager), nameof(MissionManager.SetPhase))]
    static class MM_SetPhase
    {
        /// <summary>
        /// SetPhase has no prefix: phase changes made through it are never blocked, only reported.
        /// </summary>
        static void Postfix()
        {
            PatchLog.Hit("MissionManager.SetPhase");
            MissionSync.OnMissionManagerChanged("SetPhase");
        }
    }

    // The host's mission must build its random fill the same way on every
    // machine. Pin the host's seed into the generator instead of
    // snapshotting the whole world.
    [HarmonyPatch(typeof(FireMission), nameof(FireMission.GenerateMission))]
    static class FireMission_GenerateMission
    {
        /// <summary>
        /// Harmony hands the __state written here to the Postfix of the same call. This is how the
        /// designer's seed settings survive the forced run and get put back afterwards.
        /// </summary>
        static void Prefix(FireMission __instance, out (bool fixedSeed, int fixedValue, bool forced) __state)
        {
            MissionSync.BeforeGenerate(__instance, out __state);
        }
        static void Postfix(FireMission __instance, (bool fixedSeed, int fixedValue, bool forced) __state)
        {
            PatchLog.Hit("FireMission.GenerateMission");
            // AfterGenerate restores the designer values only when BeforeGenerate forced them,
            // which it marks in the third item.
            MissionSync.AfterGenerate(__instance, __state);
        }
    }

    /// <summary>
    /// The host and the guest share the same static fields here, holding the last state seen, the
    /// pending seed and the resume flags. Role checks at each entry point decide which half acts.
    /// </summary>
    static class MissionSync
    {
        // The events that change another machine mid-play.
        public enum EventKind : byte { Finish = 1, Complete = 2, Failed = 3 }

        /// <summary>
        /// Equality compares all four fields, so a seed change alone, with phase and ids unchanged,
        /// still counts as a new state to send.
        /// </summary>
        readonly struct State : IEquatable<State>
        {
            public readonly MissionManager.GamePhase Phase;
            public readonly string Op;
            /// <summary>
            /// Empty string, not null, when there is no current operation or mission (see Current).
            /// </summary>
            public readonly string Mission;
            /// <summary>
            /// Zero means no seed is pinned; a guest receiving zero does not force a seed.
            /// </summary>
            public readonly int Seed;

            public State(MissionManager.GamePhase p, string op, string m, int seed)
            { Phase = p; Op = op; Mission = m; Seed = seed; }

            public bool Equals(State o) =>
                Phase == o.Phase && Op == o.Op && Mission == o.Mission && Seed == o.Seed;
            public override string ToString() =>
                $"{Phase} op='{Op}' mission='{Mission}' seed={Seed}";
        }

        /// <summary>
        /// The last state that passed the dedupe check in OnMissionManagerChanged. It is recorded
        /// even on a machine that does not send, and Reset clears it so the next change goes out
        /// again.
        /// </summary>
        static State? lastSent;
        // Seed picked for the mission load in progress, taken before that
        // load rolls its randoms. Zero until the host has picked one.
        public static int PendingSeed;
        /// <summary>
        /// Guards PendingSeed: BeforeGenerate forces the seed only while this is true. It stays
        /// true across later generations until Reset runs, or until Apply or ApplyCheckpoint
        /// receives a state with seed zero.
        /// </summary>
        public static bool HasPendingSeed;
        /// <summary>
        /// The most recent MissionActive state that had a mission id, used only by DebugReplay.
        /// </summary>
        static State? lastMissionActive;
        // The host's own fresh seed for the next mission load. The guest
        // never sees the host's seed otherwise, so the drawn values would
        // differ. Overwriting the guest's own value before the load makes
        // the two fills match.
        static readonly System.Random seedSource = new System.Random();
        /// <summary>
        /// Frame of the last pick. Starting at -1 means the first call always picks, because
        /// frameCount is never negative.
        /// </summary>
        static int seedFrame = -1;

        // Pick the seed for the mission load that follows. One per frame:
        // nested load calls within the same frame reuse it instead of
        // burning another seed.
        public static void BeforeLocalMissionLoad()
        {
            // Guests never pick a seed: they take it from the host's state. A load replayed
            // through Run has ApplyingRemote set, so it keeps the seed that Apply just pinned.
            if (Net.ApplyingRemote || Net.Role != Role.Host) return;
            if (seedFrame == Time.frameCount) return;
            seedFrame = Time.frameCount;
            // Next(1, int.MaxValue) returns 1 through int.MaxValue - 1, so a picked seed is never
            // zero, the value that means "no seed" on the wire.
            PendingSeed = seedSource.Next(1, int.MaxValue);
            HasPendingSeed = true;
            if (Mod.DebugLog.Value)
                Mod.Log.Msg($"MissionSync: picked seed {PendingSeed}");
        }

        public static void OnMissionManagerChanged(string why)
        {
            // Null only while MissionManager.Instance does not exist yet.
            State? maybe = Current();
            if (!maybe.HasValue) return;
            State st = maybe.Value;

            // MissionActive without a mission id is a transition; skip it.
            if (st.Phase == MissionManager.GamePhase.MissionActive
                && string.IsNullOrEmpty(st.Mission))
            {
                if (Mod.DebugLog.Value)
                    Mod.Log.Msg($"MissionSync: {why} -> skipped transitional {st}");
                return;
            }
            // Stored before the dedupe check, so DebugReplay has the state even when an identical
            // one is not sent again.
            if (st.Phase == MissionManager.GamePhase.MissionActive)
                lastMissionActive = st;

            // Two postfixes that report the same phase, ids and seed build equal States, so only
            // the first one is broadcast.
            if (lastSent.HasValue && lastSent.Value.Equals(st)) return;
            lastSent = st;

            Mod.Log.Msg($"MissionSync: {why} -> {st}");
            // Only the host broadcasts. On a guest the state is still logged and remembered in
            // lastSent.
            if (Net.Role == Role.Host && Net.CanSend)
                Net.Broadcast(WriteState(st));
        }

        // Host broadcast of a mission verdict to the guests.
        public static void OnHostVerdict(EventKind kind, bool force)
        {
            if (Net.Role != Role.Host || !Net.CanSend) return;
            // MissionEvent body: one byte for the kind, then the force flag that the guest passes
            // to MarkMissionComplete or MarkMissionFailed.
            Net.Broadcast(Net.Write(MsgType.MissionEvent, w =>
            {
                w.Write((byte)kind);
                w.Write(force);
            }));
            Mod.Log.Msg($"MissionSync: sent {kind}");
        }

        // Host side: the host's own FinishMission runs locally and never
        // reaches the guest's patch above, so a finish that reloads state
        // silently diverges the two games.
        public static void OnLocalFinish()
        {
            if (Net.Role != Role.Host || !Net.CanSend) return;
            // No force byte is written here; Handle reads the missing flag as false.
            Net.Broadcast(Net.Write(MsgType.MissionEvent, w => { w.Write((byte)EventKind.Finish); }));
            Mod.Log.Msg($"MissionSync: sent FinishMission");
        }

        /// <summary>
        /// Gives one peer the host's current mission state. During a mission, Snapshot.SendTo gets
        /// the first try, and a true result ends the call. Otherwise, and in any other phase, the
        /// plain MissionState message goes to that peer alone.
        /// </summary>
        public static void SendSnapshot(int peer)
        {
            State? maybe = Current();
            if (!maybe.HasValue) return;
            if (maybe.Value.Phase == MissionManager.GamePhase.MissionActive
                && Snapshot.SendTo(peer))
                return;
            Net.SendTo(peer, WriteState(maybe.Value));
            Mod.Log.Msg($"MissionSync: sent state to guest #{peer}: {maybe.Value}");
        }

        /// <summary>
        /// Builds the State from the live MissionManager. The seed field carries the pending seed
        /// when one is pinned and 0 otherwise.
        /// </summary>
        static State? Current()
        {
            MissionManager mm = MissionManager.Instance;
            if (mm == null) return null;
            return new State(
                mm.CurrentPhase,
                mm.CurrentOperation?.OperationID ?? "",
                mm.CurrentMission?.MissionID ?? "",
                HasPendingSeed ? PendingSeed : 0);
        }

        static byte[] WriteState(State st)
        {
            // Wire order is phase byte, operation id, mission id, int32 seed, then the resume
            // flag. Handle reads the fields back in exactly this order.
            return Net.Write(MsgType.MissionState, w =>
            {
                w.Write((byte)st.Phase);
                w.Write(st.Op);
                w.Write(st.Mission);
                w.Write(st.Seed);
                // Only true at the snapshot handshake of a resume: the guest
                // must wait for the checkpoint body instead of loading a
                // fresh mission from the manifest.
                w.Write(hostResuming && st.Phase == MissionManager.GamePhase.MissionActive);
            });
        }

        // True only while the host is committing to a resume.
        static bool hostResuming;

        /// <summary>
        /// Ignored on guests and during remote replays. The flag affects only MissionState messages
        /// for the MissionActive phase, and only until OnMissionRuntimeStarted clears it.
        /// </summary>
        public static void NoteHostResuming(string why)
        {
            if (Net.Role != Role.Host || Net.ApplyingRemote) return;
            hostResuming = true;
            Mod.Log.Msg("MissionSync: host " + why + " — guests will get the checkpoint");
        }

        // Once the resumed mission runs, clear the flag and broadcast a
        // snapshot shortly after.
        public static void OnMissionRuntimeStarted()
        {
            // Returns at once for an ordinary mission start, so BroadcastSoon only follows a
            // resume.
            if (!hostResuming) return;
            hostResuming = false;
            Snapshot.BroadcastSoon();
        }

        // Guest side of the same resume: the host is loading a checkpoint,
        // so the guest must mirror the load, not build a fresh mission.
        public static bool WaitingForCheckpoint;

        // Host already ran its own checkpoint load; guests reproduce the
        // async mission load from the host's exact body.
        public static void ApplyCheckpoint(string opId, string missionId, int seed, MissionSaveData data)
        {
            // When the manager or the mission is missing, this returns before the seed or
            // WaitingForCheckpoint is touched, so the guest stays marked as waiting.
            MissionManager mm = MissionManager.Instance;
            if (mm == null) return;
            MissionGraph mission = FindMission(missionId);
            if (mission == null)
            {
                Mod.Log.Error($"MissionSync: mission '{missionId}' not found on this machine");
                return;
            }
            OperationGraph op = FindOperation(opId);
            // The seed is pinned before the load starts, so the GenerateMission patch sees the
            // host's seed. A zero seed leaves the generator to roll its own.
            PendingSeed = seed;
            HasPendingSeed = seed != 0;
            WaitingForCheckpoint = false;

            // Example: the guest is on the operation map and the host resumes mission B of
            // operation X. needOpMap is then true, and if the guest's operation is not X,
            // StartOperation loads the checkpoint. A guest already in mission B, or already in X,
            // goes through LoadMission instead.
            bool needOpMap = mm.CurrentPhase != MissionManager.GamePhase.MissionActive
                || mm.CurrentMission?.MissionID != missionId;
            if (needOpMap && op != null && mm.CurrentOperation?.OperationID != opId)
            {
                Run($"StartOperation({opId}, {missionId}, host checkpoint)",
                    m => m.StartOperation(op, mission, data));
            }
            else
            {
                Run($"LoadMission({missionId}, host checkpoint)",
                    m => m.LoadMission(mission, true, data));
            }
        }

        /// <summary>
        /// Dispatches the two mission message types. Each body is read in full before the role
        /// check, and a message arriving on a non-guest is dropped: a MissionState with a warning,
        /// an event silently.
        /// </summary>
        public static void Handle(MsgType type, BinaryReader r)
        {
            if (type == MsgType.MissionState)
            {
                State st = new State(
                    (MissionManager.GamePhase)r.ReadByte(),
                    r.ReadString(), r.ReadString(),
                    r.ReadInt32());
                // The resume flag is optional: if the body ends after the seed, it reads as false
                // and the state is applied normally.
                bool resuming = r.BaseStream.Position < r.BaseStream.Length && r.ReadBoolean();
                if (Net.Role != Role.Guest)
                {
                    Mod.Log.Warning($"MissionSync: ignored mission state from a guest ({st})");
                    return;
                }
                // On a resume the guest loads nothing yet; it only marks itself as waiting.
                // ApplyCheckpoint clears the flag when it runs.
                if (resuming)
                {
                    WaitingForCheckpoint = true;
                    Mod.Log.Msg($"MissionSync: host is resuming {st.Mission}; waiting for its checkpoint");
                    Overlay.Toast("Host is loading a checkpoint…");
                }
                else Apply(st, "host");
                return;
            }

            if (type == MsgType.MissionEvent)
            {
                EventKind kind = (EventKind)r.ReadByte();
                // Finish events come from OnLocalFinish without a flag, so they read force as
                // false, and the Finish case ignores it anyway.
                bool force = r.BaseStream.Position < r.BaseStream.Length && r.ReadBoolean();
                if (Net.Role != Role.Guest) return;
                // A kind outside the enum matches no case and does nothing.
                switch (kind)
                {
                    case EventKind.Finish: Run("FinishMission", mm => mm.FinishMission()); break;
                    case EventKind.Complete: Run("MarkMissionComplete", mm => mm.MarkMissionComplete(force)); break;
                    case EventKind.Failed: Run("MarkMissionFailed", mm => mm.MarkMissionFailed(force)); break;
                }
            }
        }

        /// <summary>
        /// Moves the local game toward the received phase with at most one MissionManager call.
        /// Phases other than the three handled ones are ignored, and a state that already matches
        /// the local one triggers nothing.
        /// </summary>
        static void Apply(State st, string source)
        {
            MissionManager mm = MissionManager.Instance;
            if (mm == null) { Mod.Log.Warning($"MissionSync: no MissionManager yet"); return; }
            Mod.Log.Msg($"MissionSync: apply ({source}) {st}; local is {mm.CurrentPhase} mission='{mm.CurrentMission?.MissionID}'");

            switch (st.Phase)
            {
                case MissionManager.GamePhase.MainMenu:
                    // Any local phase other than the menu goes straight back to it.
                    if (mm.CurrentPhase != MissionManager.GamePhase.MainMenu)
                        Run("EndOperationAndReturnToMenu", m => m.EndOperationAndReturnToMenu());
                    break;

                case MissionManager.GamePhase.OperationMap:
                    // From MissionActive the guest goes back to the map, from MainMenu it enters
                    // the map; in any other local phase nothing is called.
                    if (mm.CurrentPhase == MissionManager.GamePhase.MissionActive)
                        Run("ReturnToMap", m => m.ReturnToMap());
                    else if (mm.CurrentPhase == MissionManager.GamePhase.MainMenu)
                        Run("EnterBrowsingMap", m => m.EnterBrowsingMap());
                    break;

                case MissionManager.GamePhase.MissionActive:
                    if (mm.CurrentPhase == MissionManager.GamePhase.MissionActive
                        && mm.CurrentMission?.MissionID == st.Mission)
                    {
                        // Same mission: a tweak or a completion. Nothing to load.
                        break;
                    }
                    if (string.IsNullOrEmpty(st.Mission))
                    {
                        // State sent before CurrentMission existed.
                        Mod.Log.Warning($"MissionSync: MissionActive without a mission id; ignored");
                        break;
                    }
                    MissionGraph mission = FindMission(st.Mission);
                    if (mission == null)
                    {
                        Mod.Log.Error($"MissionSync: mission '{st.Mission}' not found on this machine");
                        break;
                    }
                    // A null op, from an empty or unknown id, sends the load through LoadMission
                    // below.
                    OperationGraph op = FindOperation(st.Op);
                    // Pin the host's seed so both loads generate the same layout.
                    PendingSeed = st.Seed;
                    HasPendingSeed = st.Seed != 0;
                    // StartOperation runs only when the guest is in a different operation; within
                    // the same operation, a plain LoadMission switches missions.
                    if (op != null && mm.CurrentOperation?.OperationID != st.Op)
                        Run($"StartOperation({st.Op}, {st.Mission})", m => m.StartOperation(op, mission));
                    else
                        Run($"LoadMission({st.Mission})", m => m.LoadMission(mission));
                    break;
            }
        }

        /// <summary>
        /// Every remote-driven MissionManager call passes through here. ApplyingRemote is true for
        /// exactly the length of the call, so the patches and BeforeLocalMissionLoad treat the call
        /// as replayed. An exception is logged and not rethrown, and finally clears the flag either
        /// way.
        /// </summary>
        static void Run(string what, Action<MissionManager> action)
        {
            MissionManager mm = MissionManager.Instance;
            if (mm == null) return;
            Mod.Log.Msg("MissionSync: -> " + what);
            // The toast says "Host:" even for DebugReplay, which also comes through here.
            Overlay.Toast("Host: " + what);
            Net.ApplyingRemote = true;
            try { action(mm); }
            catch (Exception e) { Mod.Log.Error($"MissionSync: {what} failed: {e}"); }
            finally { Net.ApplyingRemote = false; }
        }

        static MissionGraph FindMission(string id)
        {
            // Returns the first loaded MissionGraph whose id matches, or null when none does.
            return FindAsset<MissionGraph>(g => g.MissionID == id);
        }

        static OperationGraph FindOperation(string id)
        {
            // Empty op means the mission was marked active without going
            // through StartOperation (e.g. shortcut mode). LoadMission works.
            if (string.IsNullOrEmpty(id)) return null;
            return FindAsset<OperationGraph>(g => g.OperationID == id);
        }

        /// <summary>
        /// Scans the result of Resources.FindObjectsOfTypeAll for the Il2Cpp type of T, so loaded
        /// assets count as well as scene objects. TryCast yields null for objects that are not T,
        /// and those are skipped. The search is linear and runs on every call.
        /// </summary>
        static T FindAsset<T>(Func<T, bool> match) where T : UnityEngine.Object
        {
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<T>()))
            {
                T g = o.TryCast<T>();
                if (g != null && match(g)) return g;
            }
            return null;
        }

        // Force the pending host seed into the generator for this run and
        // restore the designer's values afterwards. Untouched when no seed
        // is pending or the mission already uses a fixed seed.
        public static void BeforeGenerate(FireMission fm, out (bool, int, bool) saved)
        {
            // Saved as (designer useFixedSeed, designer fixedSeed, forced). Example: PendingSeed
            // 12345 on a mission with useFixedSeed false and fixedSeed 7 gives saved (false, 7,
            // true) and a run with seed 12345. AfterGenerate then puts back false and 7.
            saved = (fm.useFixedSeed, fm.fixedSeed, false);
            // A designer's fixed seed is left as it is, and saved then reports forced as false.
            if (!HasPendingSeed || fm.useFixedSeed) return;
            fm.useFixedSeed = true;
            fm.fixedSeed = PendingSeed;
            saved.Item3 = true;
        }

        public static void AfterGenerate(FireMission fm, (bool, int, bool) saved)
        {
            // designerFixed is true only when the designer's own fixed seed drove this run.
            Mod.Log.Msg($"MissionSync: FireMission.GenerateMission seed={fm.seed} " +
                $"(forced={saved.Item3}, designerFixed={saved.Item1 && !saved.Item3})");
            // Runs that were not forced are not restored, so nothing writes over designer values
            // this code never changed.
            if (!saved.Item3) return;
            fm.useFixedSeed = saved.Item1;
            fm.fixedSeed = saved.Item2;
        }

        // Re-applies the last started mission through MissionSync.Apply/Run,
        // the exact code path a real incoming MissionState takes. Works on
        // the host: Apply just makes the game do it locally, same as a guest, so
        // the toast + log show the sequence the guest will replay.
        public static void DebugReplay()
        {
            if (!lastMissionActive.HasValue)
            {
                Mod.Log.Msg("Mission replay: start a mission first.");
                Overlay.Toast("Mission replay: start a mission first");
                return;
            }
            // If that mission is still active locally, Apply finds nothing to load, so the replay
            // performs a load only after the player has left it.
            Apply(lastMissionActive.Value, "debug replay");
        }

        /// <summary>
        /// Clears the dedupe memory and the seed pin. PendingSeed keeps its value but goes unused
        /// until HasPendingSeed is set again. lastMissionActive and the resume flags are not
        /// touched.
        /// </summary>
        public static void Reset() { lastSent = null; HasPendingSeed = false; }
    }

    /// <summary>
    /// The MelonLoader entry point named in the MelonInfo attribute.
    /// </summary>
    public class Mod : MelonMod
    {
        /// <summary>
        /// Must be a const because the MelonInfo attribute takes it as an argument; it is also
        /// printed in the load log line.
        /// </summary>
        public const string Version = "0.9.10";

        /// <summary>
        /// These static preference entries stay null until OnInitializeMelon creates them.
        /// </summary>
        internal static MelonLoader.MelonLogger.Instance Log;
        internal static MelonPreferences_Entry<bool> DebugLog;
        internal static MelonPreferences_Entry<bool> ReconOnSceneLoad;
        internal static MelonPreferences_Entry<bool> ProbeTurret;
        internal static MelonPreferences_Entry<bool> TerminalEnabled;
        internal static MelonPreferences_Entry<string> ReplayKey;
        internal static MelonPreferences_Entry<string> MissionReplayKey;
        internal static MelonPreferences_Entry<string> ItemReplayKey;
        internal static MelonPreferences_Entry<string> HostKey;
        internal static MelonPreferences_Entry<string> JoinKey;
        internal static MelonPreferences_Entry<string> LeaveKey;
        internal static MelonPreferences_Entry<string> JoinAddress;
        internal static MelonPreferences_Entry<string> TransportName;
        internal static MelonPreferences_Entry<string> SteamJoinTarget;
        internal static MelonPreferences_Entry<string> SteamCheckKey;
        internal static MelonPreferences_Entry<string> MenuKey;
        internal static MelonPreferences_Entry<string> UiDumpKey;
        internal static MelonPreferences_Entry<string> MenuStyle;
        internal static MelonPreferences_Entry<string> CheckpointTestKey;
        internal static MelonPreferences_Entry<string> PlayerName;
        internal static MelonPreferences_Entry<int> Port;
        internal static MelonPreferences_Entry<int> SyncHz;
        internal static MelonPreferences_Entry<int> TurretHz;
        internal static MelonPreferences_Entry<int> PoseHz;
        internal static MelonPreferences_Entry<int> MaxPlayers;
        internal static MelonPreferences_Entry<int> ResyncMinutes;
        internal static MelonPreferences_Entry<float> TurretSnapDegrees;
        internal static MelonPreferences_Entry<float> AvatarTimeout;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            // All entries go into the one "NestCoop" category, under the key given as each call's
            // first argument.
            var cat = MelonPreferences.CreateCategory("NestCoop");
            DebugLog = cat.CreateEntry("DebugLog", false,
                description: "Log first hit of every Harmony patch, scene loads, network messages.");
            ReconOnSceneLoad = cat.CreateEntry("ReconOnSceneLoad", false,
                description: "Write UserData/NestCoop/recon/<scene>.txt listing controls and what they drive.");
            ProbeTurret = cat.CreateEntry("ProbeTurret", false,
                description: "Debug: log traverse wheel + turret internals while the wheel is dragged.");
            ReplayKey = cat.CreateEntry("ReplayKey", "Backslash",
                description: "Debug: replays your last button press as if it came from the network. Unity key name, e.g. Backslash, Insert, F9.");
            PlayerName = cat.CreateEntry("PlayerName", "",
                description: "Name shown above your avatar for other players. Empty = your Steam name.");
            ItemReplayKey = cat.CreateEntry("ItemReplayKey", "LeftBracket",
                description: "Debug: move the last item you moved back to where you had it before, through the receive path (local test of item sync). Needs DebugLog.");
            CheckpointTestKey = cat.CreateEntry("CheckpointTestKey", "RightBracket",
                description: "Debug: capture the current mission and reload it through the guest checkpoint path (local test). Needs DebugLog.");
            MissionReplayKey = cat.CreateEntry("MissionReplayKey", "Insert",
                description: "Debug: re-apply the last started mission through the guest code path (local test of mission sync).");
            HostKey = cat.CreateEntry("HostKey", "Home", description: "Start hosting a co-op session.");
            JoinKey = cat.CreateEntry("JoinKey", "End", description: "Join the host at JoinAddress:Port.");
            LeaveKey = cat.CreateEntry("LeaveKey", "Delete", description: "Leave / stop the co-op session.");
            TransportName = cat.CreateEntry("Transport", "LiteNetLib",
                description: "LiteNetLib = localhost testing (FakePeer). Steam = play with Steam friends (both players set this).");
            UiDumpKey = cat.CreateEntry("UiDumpKey", "PageDown",
                description: "Debug: dump the game's menu clipboards and a physical button to UserData/NestCoop/recon/ui-dump.txt.");
            TerminalEnabled = cat.CreateEntry("Terminal", true,
                description: "Show the NestCoop Terminal (orange button on the safe box by the computer desk; opens the co-op menu).");
            MenuStyle = cat.CreateEntry("MenuStyle", "Game",
                description: "Game = the co-op menu is a copy of the game's own Esc clipboard. Imgui = simple overlay window (fallback).");
            MenuKey = cat.CreateEntry("MenuKey", "Backquote",
                description: "Open/close the NestCoop menu (Unity key name; Backquote is the ` key left of 1).");
            SteamCheckKey = cat.CreateEntry("SteamCheckKey", "PageUp",
                description: "Debug: check Steam access (your name/SteamID/app) and list friends playing IRON NEST, without connecting.");
            SteamJoinTarget = cat.CreateEntry("SteamJoinTarget", "",
                description: "Steam: who to join. Empty = first friend playing IRON NEST; or part of their name; or their SteamID64.");
            JoinAddress = cat.CreateEntry("JoinAddress", "127.0.0.1", description: "Host address to join (localhost only for now).");
            Port = cat.CreateEntry("Port", 27960, description: "UDP port for co-op.");
            SyncHz = cat.CreateEntry("SyncHz", 20, description: "How often dragged wheel/lever values are sent (per second).");
            TurretHz = cat.CreateEntry("TurretHz", 10, description: "How often the host sends turret angle and gun elevations (per second).");
            ResyncMinutes = cat.CreateEntry("ResyncMinutes", 0,
                description: "Host: send everyone the full mission state every N minutes to correct drift (reloads the mission scene on guests). 0 = off; guests can use Resync from host in the menu.");
            MaxPlayers = cat.CreateEntry("MaxPlayers", 4,
                description: "Host: most players in a session, including the host. Extra joiners are told the session is full.");
            PoseHz = cat.CreateEntry("PoseHz", 15, description: "How often your player position/look is sent (per second).");
            AvatarTimeout = cat.CreateEntry("AvatarTimeout", 5f, description: "Remove a remote player's avatar after this many seconds without an update.");
            TurretSnapDegrees = cat.CreateEntry("TurretSnapDegrees", 5f,
                description: "Guest snaps to the host turret angle when further off than this; smaller errors are blended.");

            // Prints the version, the key from VersionCheck and the configured key bindings and
            // transport.
            Log.Msg($"NestCoop {Version} loaded (key {VersionCheck.Key}). Menu={MenuKey.Value} Transport={TransportName.Value} Host={HostKey.Value} Join={JoinKey.Value} Leave={LeaveKey.Value} Replay={ReplayKey.Value} SteamCheck={SteamCheckKey.Value}");
        }

        public override void OnLateInitializeMelon()
        {
            // Counts the methods this melon's Harmony instance has patched, as a quick check that
            // the patch classes were applied.
            int n = HarmonyInstance.GetPatchedMethods().Count();
            Log.Msg($"Harmony patched {n} methods.");
        }

        public override void OnUpdate()
        {
            // Runs in a fixed order each frame: debug keys first, then Net.Poll, then the other
            // subsystems in the order listed.
            DebugKeys.Update();
            Net.Poll();
            ControlSync.Update();
            Avatars.Update();
            LeaderboardGuard.Update();
            Snapshot.Update();
            Combat.Update();
            CoopMenu.Update();
            Terminal.Update();
            SettingsTab.Update();
            ShiftTabGuard.Update();
            SteamInvite.Update();
            ItemSync.Update();
        }

        public override void OnGUI()
        {
            // The overlay draws before the co-op menu's immediate-mode window.
            Overlay.Draw();
            CoopMenu.OnGUI();
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // Drops Registry's cached state on every scene load, and on every unload below as
            // well.
            Registry.Invalidate();
            if (DebugLog.Value) Log.Msg($"Scene loaded: [{buildIndex}] {sceneName}");
            // SteamInvite.CheckLaunchJoin runs only when the loaded scene's name is exactly "Main
            // Menu".
            if (sceneName == "Main Menu") SteamInvite.CheckLaunchJoin();
        }

        public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
        {
            Registry.Invalidate();
        }

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            // The dump runs after scene initialization and only with ReconOnSceneLoad on. Its
            // exceptions are logged so a failed dump does not escape the scene hook.
            if (!ReconOnSceneLoad.Value) return;
            try { Recon.DumpScene(sceneName); }
            catch (Exception e) { Log.Error($"Recon failed for '{sceneName}': {e}"); }
        }

        public override void OnApplicationQuit()
        {
            // Stops the network session with the reason "quitting" as the game exits.
            Net.Stop("quitting", false);
        }
    }
}
