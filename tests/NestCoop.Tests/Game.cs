using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

[assembly: Xunit.CollectionBehavior(MaxParallelThreads = 2)]

namespace NestCoop.Tests;

/// <summary>
/// One game instance started the way the README's start command does (the stand-in with NestCoop
/// in its Mods folder, its own game folder), driven through its console.
/// </summary>
sealed class Game : IDisposable
{
    public static readonly string Root = FindRoot();
    static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d != null && !File.Exists(Path.Combine(d.FullName, "NestCoop.slnx"))) d = d.Parent;
        return d!.FullName;
    }

    /// <summary>A UDP port nothing on this machine is using now.</summary>
    public static int FreePort()
    {
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.LocalEndPoint!).Port;
    }

    /// <summary>The preference that turns the mod's debug logging and debug keys on.</summary>
    public const string Debug = "DebugLog = true";

    public readonly string Dir;
    readonly Process process;
    readonly List<string> lines = new();
    int cursor;

    public Game(int port, string prefs = "", string args = "", Dictionary<string, string> env = null, string dir = null)
    {
        Dir = dir ?? Directory.CreateTempSubdirectory("nestcoop-").FullName;
        Directory.CreateDirectory(Path.Combine(Dir, "UserData"));
        Directory.CreateDirectory(Path.Combine(Dir, "Mods"));
        string cfg = Path.Combine(Dir, "UserData", "MelonPreferences.cfg");
        if (dir == null) File.WriteAllText(cfg, $"[NestCoop]\nPort = {port}\n{prefs}\n");
        string mod = Path.Combine(Root, "src", "bin", "Debug", "net10.0");
        foreach (var f in new[] { "NestCoop.dll", "LiteNetLib.dll" })
            File.Copy(Path.Combine(mod, f), Path.Combine(Dir, "Mods", f), true);
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(Root, "stubs", "IronNest", "bin", "Debug", "net10.0", "IronNest.dll")}\" --game-dir \"{Dir}\" {args}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        if (env != null) foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
        process = Process.Start(psi)!;
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add("stderr: " + e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        WaitFor("Harmony patched", 60);
        int loaded = cursor;
        Send("wait 1").WaitFor("> wait 1", 60); // the scenes are loaded once frames run
        cursor = loaded;
    }

    public string Log { get { lock (lines) return string.Join("\n", lines); } }

    /// <summary>Types a command; the console runs it at the start of the next frame.</summary>
    public Game Send(string command) { process.StandardInput.WriteLine(command); return this; }

    /// <summary>The first line after the last one waited for that contains the text.</summary>
    public string WaitFor(string text, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            lock (lines)
                for (int i = cursor; i < lines.Count; i++)
                    if (lines[i].Contains(text)) { cursor = i + 1; return lines[i]; }
            Thread.Sleep(20);
        }
        throw new Xunit.Sdk.XunitException($"'{text}' never came. Output:\n{Log}");
    }

    /// <summary>True when no line from now on, for the given time, contains the text.</summary>
    public bool Never(string text, double seconds = 1.5)
    {
        int from; lock (lines) from = lines.Count;
        Thread.Sleep(TimeSpan.FromSeconds(seconds));
        lock (lines) return !lines.Skip(from).Any(l => l.Contains(text));
    }

    /// <summary>The console's `state` (or `screen`) block.</summary>
    public string Block(string command)
    {
        Send(command);
        WaitFor("> " + command);
        WaitFor(command + ":"); cursor--; // its header, past any log line printed in between
        // A busy machine may be slow to print the rest: read until the block stops growing.
        string block = "", last = null;
        for (var until = DateTime.UtcNow.AddSeconds(15); block != last && DateTime.UtcNow < until;)
        {
            Thread.Sleep(100);
            var sb = new StringBuilder();
            lock (lines)
                for (int i = cursor; i < lines.Count && (lines[i].StartsWith(command + ":") || lines[i].StartsWith("  ")); i++)
                    sb.AppendLine(lines[i]);
            (last, block) = (block, sb.ToString());
        }
        return block;
    }

    /// <summary>Stops the game's process for a while, as a hung game would be, then lets it run on.</summary>
    public void Freeze(double seconds)
    {
        Process.Start("kill", $"-STOP {process.Id}")!.WaitForExit();
        Thread.Sleep(TimeSpan.FromSeconds(seconds));
        Process.Start("kill", $"-CONT {process.Id}")!.WaitForExit();
    }

    public void Dispose()
    {
        try { Send("quit"); process.WaitForExit(5000); } catch (Exception) { }
        if (!process.HasExited) process.Kill(true);
    }
}

/// <summary>A host (the first) and guests (the rest) started side by side, each joined in turn.</summary>
sealed class Session : IDisposable
{
    public readonly Game[] Games;
    public readonly int Port = Game.FreePort();

    public Session(params string[] prefs)
    {
        var starts = prefs.Select(p => Task.Run(() => new Game(Port, p))).ToArray();
        Games = starts.Select(t => t.Result).ToArray();
        Games[0].Send("key Home").WaitFor("Hosting on");
        for (int i = 1; i < Games.Length; i++)
        {
            Games[i].Send("key End").WaitFor("Connected to host");
            Games[0].WaitFor($"Guest #{i} joined");
        }
    }

    public void Dispose() { foreach (var g in Games) g.Dispose(); }
}

static class Polling
{
    /// <summary>The game's state once it shows what is asked for, or the last one after 10 s (a busy machine is slow).</summary>
    public static string StateWhen(this Game g, Func<string, bool> ok)
    {
        string s = g.Block("state");
        for (var until = DateTime.UtcNow.AddSeconds(10); !ok(s) && DateTime.UtcNow < until;) s = g.Block("state");
        return s;
    }

    public static string StateWith(this Game g, string text) => g.StateWhen(s => s.Contains(text));
}
