// Stand-in for MelonLoader: the MelonMod base, its logger, MelonPreferences (MelonPreferences.cfg,
// a plain TOML subset), MelonEnvironment and the loader that finds, patches and starts mods.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// downloadLink is accepted but not kept, so this attribute has no DownloadLink to read
        /// back, unlike MelonLoader's.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        { SystemType = type; Name = name; Version = version; Author = author; }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    /// <summary>
    /// The Matches method below compares only Name with the game. Developer is stored but never
    /// checked, whereas MelonLoader requires both the developer and the name to match when they are
    /// given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
        /// <summary>A null developer or name matches any game.</summary>
        internal bool Matches(string game) => Name == null || Name == game;
    }

    public class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
        public virtual void OnApplicationQuit() { }
    }

    public static class MelonLogger
    {
        internal static StreamWriter LatestLog;

        internal static void Write(string section, string level, string text)
        {
            string line = $"[{DateTime.Now:HH:mm:ss.fff}] [{section}] {(level == null ? "" : "[" + level + "] ")}{text}";
            lock (typeof(MelonLogger))
            {
                Console.WriteLine(line);
                LatestLog?.WriteLine(line);
            }
        }

        public class Instance
        {
            readonly string name;
            public Instance(string name) { this.name = name; }
            public void Msg(string text) => Write(name, null, text);
            public void Warning(string text) => Write(name, "WARNING", text);
            public void Error(string text) => Write(name, "ERROR", text);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string Description { get; internal set; }
        internal abstract string Format();
        internal abstract bool Parse(string raw);
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }

        internal override string Format() => Value switch
        {
            string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
            bool b => b ? "true" : "false",
            float f => f.ToString("0.0###", CultureInfo.InvariantCulture),
            _ => Convert.ToString(Value, CultureInfo.InvariantCulture),
        };

        internal override bool Parse(string raw)
        {
            raw = raw.Trim();
            try
            {
                if (typeof(T) == typeof(string))
                {
                    if (raw.Length >= 2 && raw[0] == '"' && raw[^1] == '"') raw = raw[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\");
                    Value = (T)(object)raw;
                }
                else Value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();
        public string Identifier { get; internal set; }

        /// <summary>
        /// display_name, is_hidden and dont_save_default are ignored. Save writes every entry with
        /// its current value, even with dont_save_default set, where MelonLoader leaves a value
        /// equal to its default out of the file.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
            string description = null, bool is_hidden = false, bool dont_save_default = false)
        {
            var e = new MelonPreferences_Entry<T> { Identifier = identifier, Description = description, Value = default_value };
            if (MelonPreferences.Loaded.TryGetValue((Identifier, identifier), out var raw) && !e.Parse(raw))
                MelonLogger.Write("MelonLoader", "WARNING", $"Preference {Identifier}.{identifier}: can't read '{raw}', using the default");
            Entries.Add(e);
            return e;
        }
    }

    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> Categories = new();
        internal static readonly Dictionary<(string cat, string key), string> Loaded = new();
        internal static string FilePath;

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var c = Categories.FirstOrDefault(x => x.Identifier == identifier);
            if (c == null) Categories.Add(c = new MelonPreferences_Category { Identifier = identifier });
            return c;
        }

        internal static void Load(string path)
        {
            FilePath = path;
            if (!File.Exists(path)) return;
            string cat = "";
            foreach (var line in File.ReadAllLines(path))
            {
                var l = line.Trim();
                if (l.Length == 0 || l[0] == '#') continue;
                if (l[0] == '[' && l[^1] == ']') { cat = l[1..^1]; continue; }
                int eq = l.IndexOf('=');
                if (eq > 0) Loaded[(cat, l[..eq].Trim())] = l[(eq + 1)..].Trim();
            }
        }

        /// <summary>Writes every category; entries of categories no mod created this run are kept as read.</summary>
        public static void Save()
        {
            if (FilePath == null) return;
            var sb = new StringBuilder();
            foreach (var c in Categories)
            {
                sb.AppendLine($"[{c.Identifier}]");
                foreach (var e in c.Entries)
                {
                    if (!string.IsNullOrEmpty(e.Description)) sb.AppendLine("# " + e.Description);
                    sb.AppendLine($"{e.Identifier} = {e.Format()}");
                }
                sb.AppendLine();
            }
            foreach (var g in Loaded.GroupBy(kv => kv.Key.cat).Where(g => Categories.All(c => c.Identifier != g.Key)))
            {
                sb.AppendLine($"[{g.Key}]");
                foreach (var kv in g) sb.AppendLine($"{kv.Key.key} = {kv.Value}");
                sb.AppendLine();
            }
            // Written whole and moved into place, so a reader never sees a half-written file.
            File.WriteAllText(FilePath + ".tmp", sb.ToString());
            File.Move(FilePath + ".tmp", FilePath, true);
        }

        internal static MelonPreferences_Entry Find(string identifier) =>
            Categories.SelectMany(c => c.Entries).FirstOrDefault(e => string.Equals(e.Identifier, identifier, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Finds the mods in the Mods folder, creates each MelonMod and runs it through its callbacks.</summary>
    internal static class Loader
    {
        internal static readonly List<MelonMod> Mods = new();

        internal static void LoadMods(string modsDir, string game)
        {
            if (!Directory.Exists(modsDir)) { MelonLogger.Write("MelonLoader", "WARNING", "No Mods folder at " + modsDir); return; }
            AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
            {
                string file = Path.Combine(modsDir, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
            var loaded = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name).ToHashSet();
            foreach (var file in Directory.GetFiles(modsDir, "*.dll").OrderBy(f => f))
            {
                if (loaded.Contains(AssemblyName.GetAssemblyName(file).Name)) continue;
                var asm = Assembly.LoadFrom(file);
                var info = asm.GetCustomAttribute<MelonInfoAttribute>();
                if (info == null) continue;
                // Native libraries the mod imports (steam_api64) lie beside the game's program, where
                // Windows would find them; .NET on its own looks only in the runtime's and the mod's folders.
                NativeLibrary.SetDllImportResolver(asm, (name, _, _) =>
                    NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, "lib" + name + ".so"), out var h) ? h : 0);
                if (!asm.GetCustomAttributes<MelonGameAttribute>().Any(g => g.Matches(game)))
                {
                    MelonLogger.Write("MelonLoader", "WARNING", $"{info.Name} is not for {game}; skipped");
                    continue;
                }
                var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
                mod.LoggerInstance = new MelonLogger.Instance(info.Name);
                mod.HarmonyInstance = new HarmonyLib.Harmony(asm.FullName);
                MelonLogger.Write("MelonLoader", null, $"Loading {info.Name} v{info.Version} by {info.Author}");
                try { mod.HarmonyInstance.PatchAll(asm); }
                catch (Exception ex) { MelonLogger.Write("MelonLoader", "ERROR", $"{info.Name}: Harmony patching failed: {ex}"); }
                Mods.Add(mod);
            }
            foreach (var m in Mods) Call(m, x => x.OnInitializeMelon());
            foreach (var m in Mods) Call(m, x => x.OnLateInitializeMelon());
            MelonPreferences.Save();
        }

        /// <summary>A mod's exception is logged, as MelonLoader does, and never stops the game.</summary>
        internal static void Call(MelonMod m, Action<MelonMod> a)
        {
            try { a(m); }
            catch (Exception ex) { m.LoggerInstance.Error(ex.ToString()); }
        }

        internal static void Each(Action<MelonMod> a) { foreach (var m in Mods) Call(m, a); }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string GameRootDirectory { get; internal set; } = ".";
        public static string UserDataDirectory => Path.Combine(GameRootDirectory, "UserData");
        public static string MelonLoaderDirectory => Path.Combine(GameRootDirectory, "MelonLoader");
    }
}
