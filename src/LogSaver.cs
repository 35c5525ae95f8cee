using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MelonLoader.Utils;

namespace NestCoop
{
    // Support reports need the game log from that session, not whatever
    // scrolled past since. Every host/join copies Latest.log to
    // UserData/NestCoop/logs/ when the session ends: on Leave Game, quit,
    // or switching hosts/joins (which ends the previous session first).
    internal static class LogSaver
    {
        private const int Keep = 20;

        /// <summary>
        /// Empty means no session is open; OnSessionEnded uses this to save only once per session.
        /// </summary>
        private static string role = "";
        private static string players = "";
        private static DateTime sessionStart;

        public static string Folder => Path.Combine(MelonEnvironment.UserDataDirectory, "NestCoop", "logs");

        public static void OnSessionStarted(Role r)
        {
            sessionStart = DateTime.Now;
            role = r.ToString().ToLowerInvariant();
            players = "";
        }

        // Player names, noted as they join so the saved log shows who
        // took part (Latest.log doesn't show them).
        public static void NotePlayers(IEnumerable<(int id, string name)> peers)
            => players = string.Join(", ", peers.Select(p => p.name));

        public static void OnSessionEnded(string why)
        {
            if (string.IsNullOrEmpty(role)) // nothing to save
                return;

            try { Save(why); }
            catch (Exception ex) { Mod.Log.Warning("LogSaver: couldn't save the log: " + ex.Message); }
            // Cleared even when saving fails, so a later end call doesn't save again.
            role = "";
        }

        private static void Save(string why)
        {
            string src = Path.Combine(MelonEnvironment.MelonLoaderDirectory, "Latest.log");
            if (!File.Exists(src))
                return;

            // Does nothing if the folder already exists.
            Directory.CreateDirectory(Folder);
            string log;
            // Latest.log is still open for writing by the log sink, so open it
            // with sharing flags instead of File.ReadAllText.
            using (var fs = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(fs, Encoding.UTF8))
                log = reader.ReadToEnd();

            var header = new StringBuilder();
            header.AppendLine("==== NestCoop session log ====");
            header.AppendLine($"Saved:      {DateTime.Now:yyyy-MM-dd HH:mm:ss}  (session ended: {why})");
            header.AppendLine($"NestCoop:   {Mod.Version}   key {VersionCheck.Key}");
            header.AppendLine($"Role:       {role}   transport {Mod.TransportName.Value}");
            header.AppendLine($"Players:    {(players.Length > 0 ? players : "(none connected at the end)")}");
            header.AppendLine($"Session:    {sessionStart:HH:mm:ss} – {DateTime.Now:HH:mm:ss} ({(DateTime.Now - sessionStart).TotalMinutes:0.#} min)");
            header.AppendLine("==== MelonLoader Latest.log ====");

            // Named by session start time and role, so logs sort by when the session began.
            string name = $"{sessionStart:yyyy-MM-dd_HH-mm-ss}_{role}_v{Mod.Version}.log";
            string dest = Path.Combine(Folder, name);
            File.WriteAllText(dest, header + log, new UTF8Encoding(false));
            Mod.Log.Msg("LogSaver: session log saved to " + dest);
            Overlay.Toast("Session log saved: UserData/NestCoop/logs/" + name, 6f);

            // Keep the newest sessions only.
            foreach (var old in new DirectoryInfo(Folder).GetFiles("*.log").OrderByDescending(f => f.CreationTimeUtc).Skip(Keep))
            {
                try { old.Delete(); }
                catch { }
            }
        }
    }
}
