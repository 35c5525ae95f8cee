/*
 * Polls configured key names once per update and runs the matching action. Menu, host, join and
 * leave keys always work, while the UI dump, replay, mission replay, checkpoint test, item replay
 * and Steam check keys only fire when debug logging is on. Pressed reads Keyboard.current, parses
 * the configured name into a Key and reports whether it went down this frame; any failure reads as
 * not pressed. ReplayLastPress re-runs OnClickDown on the last recorded button with
 * Net.ApplyingRemote set, so patched handlers treat the press as coming from the other side.
 */
using System;
using System.Linq;
using HarmonyLib;
using Il2Cpp;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NestCoop
{
    // Debug keys, read through the new Input System because the game has
    // Active Input Handling = Input System Package (New) only, which makes
    // MelonLoader's Input.GetKeyDown throw from every OnUpdate.
    internal static class DebugKeys
    {
        // Last button pressed in-game; the replay key presses it again.
        public static LookAtTarget LastPressed;

        /// <summary>
        /// Shared by the null-keyboard path and the exception path, so only the first of either
        /// problem is ever logged.
        /// </summary>
        private static bool loggedNoKeyboard;
        /// <summary>
        /// Set on the first frame any key goes down, giving one log line that input is reaching the
        /// mod.
        /// </summary>
        private static bool loggedKeyboardOk;

        public static void Update()
        {
            if (Pressed(Mod.MenuKey.Value))
                Menu.CoopMenu.Toggle();
            if (Mod.DebugLog.Value && Pressed(Mod.UiDumpKey.Value))
            {
                // Caught here so a failing dump doesn't skip the remaining key checks this frame.
                try { UiDump.Run(); }
                catch (Exception ex) { Mod.Log.Error($"UI dump failed: {ex}"); }
            }

            if (Pressed(Mod.HostKey.Value))
                Net.StartHost();

            if (Pressed(Mod.JoinKey.Value))
                Net.Join(null);

            if (Pressed(Mod.LeaveKey.Value))
                Net.Stop("leave key", false);

            if (Mod.DebugLog.Value && Pressed(Mod.ReplayKey.Value))
                ReplayLastPress();

            if (Mod.DebugLog.Value && Pressed(Mod.MissionReplayKey.Value))
                MissionSync.DebugReplay();

            if (Mod.DebugLog.Value && Pressed(Mod.CheckpointTestKey.Value))
                Snapshot.DebugRoundTrip();

            if (Mod.DebugLog.Value && Pressed(Mod.ItemReplayKey.Value))
                ItemSync.DebugReplay();

            if (Mod.DebugLog.Value && Pressed(Mod.SteamCheckKey.Value))
                SteamCheck();
        }

        private static bool Pressed(string keyName)
        {
            try
            {
                var keyboard = Keyboard.current;
                if (keyboard == null)
                {
                    if (!loggedNoKeyboard) { loggedNoKeyboard = true; Mod.Log.Warning("DebugKeys: Keyboard.current is null"); }
                    return false;
                }
                // Checked before the key name is parsed, so any key counts, even when the
                // configured name is invalid.
                if (!loggedKeyboardOk && keyboard.anyKey.wasPressedThisFrame)
                {
                    loggedKeyboardOk = true;
                    Mod.Log.Msg("DebugKeys: keyboard input OK");
                }
                // Parsing ignores case, so "f5" and "F5" both match; an empty or unknown name
                // returns false every frame without logging.
                if (!System.Enum.TryParse<Key>(keyName, true, out var key))
                    return false;
                return keyboard[key].wasPressedThisFrame;
            }
            catch (Exception ex)
            {
                // Uses the same flag as the null-keyboard warning, so a repeating exception is
                // logged only once.
                if (!loggedNoKeyboard) { loggedNoKeyboard = true; Mod.Log.Warning("DebugKeys: Input System read failed: " + ex.Message); }
                return false;
            }
        }

        // Checks that the Steam transport can reach Steam and lists the
        // friends who are in this game.
        private static void SteamCheck()
        {
            // Init reports failure through its out string, which goes to both the log and a
            // 4-second toast before returning.
            if (!Transport.SteamApi.Init(out var error))
            {
                Mod.Log.Warning("Steam check: " + error);
                Overlay.Toast("Steam: " + error, 4f);
                return;
            }

            var friends = Transport.SteamApi.FriendsInThisGame();
            var me = $"{Transport.SteamApi.MyName} ({Transport.SteamApi.MySteamId}), app {Transport.SteamApi.AppId}";
            // An empty friends list is shown as "none" rather than an empty string.
            var list = friends.Count == 0 ? "none" : string.Join(", ", friends.Select(f => $"{f.Name} ({f.Id})"));
            Mod.Log.Msg("Steam check: OK as " + me + ". Friends in IRON NEST: " + list);
            Overlay.Toast($"Steam OK: {Transport.SteamApi.MyName}. Friends in game: {friends.Count}", 6f);
        }

        // Presses the last pressed button again, as if the press came from
        // the other side of the session.
        private static void ReplayLastPress()
        {
            if (LastPressed == null)
            {
                Mod.Log.Msg("Replay: press a button in-game first.");
                return;
            }
            Mod.Log.Msg("Replay: replaying OnClickDown on " + Ids.Of(LastPressed));
            // Patched handlers check this flag; for example ItemSync.Moved ignores the press and
            // MissionGate lets it through. The finally clears it even when OnClickDown throws,
            // otherwise later local actions would keep being treated as remote.
            Net.ApplyingRemote = true;
            try { LastPressed.OnClickDown(); }
            catch (Exception ex) { Mod.Log.Error($"Replay failed: {ex}"); }
            finally { Net.ApplyingRemote = false; }
        }
    }
}
