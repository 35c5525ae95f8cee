// Stand-in for the game executable with MelonLoader: starts the loader, loads the scenes, runs
// the frame loop and reads the console commands a player types (see README).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IronNest
{
    internal static class Program
    {
        internal const string GameName = "IRON NEST";
        static readonly ConcurrentQueue<string> input = new();
        internal static bool Quit;

        static int Main(string[] args)
        {
            string gameDir = null, modsDir = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--game-dir" && i + 1 < args.Length) gameDir = args[++i];
                else if (args[i] == "--mods" && i + 1 < args.Length) modsDir = args[++i];
                else if (args[i] == "--version" && i + 1 < args.Length) Application.version = args[++i];
            }
            if (gameDir == null)
            {
                Console.Error.WriteLine("usage: IronNest --game-dir DIR [--mods DIR] [--version V] [extra args]");
                return 2;
            }
            gameDir = Path.GetFullPath(gameDir);
            MelonLoader.Utils.MelonEnvironment.GameRootDirectory = gameDir;
            Directory.CreateDirectory(MelonLoader.Utils.MelonEnvironment.UserDataDirectory);
            Directory.CreateDirectory(MelonLoader.Utils.MelonEnvironment.MelonLoaderDirectory);
            MelonLogger.LatestLog = new StreamWriter(new FileStream(Path.Combine(MelonLoader.Utils.MelonEnvironment.MelonLoaderDirectory, "Latest.log"),
                FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
            MelonLogger.Write("MelonLoader", null, $"{GameName} {Application.version} (stand-in), game folder {gameDir}");

            MelonPreferences.Load(Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg"));
            Loader.LoadMods(modsDir ?? Path.Combine(gameDir, "Mods"), GameName);

            World.BuildMainMenu();
            SceneLoaded(SceneManager.GetSceneAt(0));
            World.BuildTurretScene();
            SceneManager.Active = SceneManager.Scenes[0];
            SceneLoaded(SceneManager.GetSceneAt(1));

            new Thread(ReadInput) { IsBackground = true }.Start();
            var frame = System.Diagnostics.Stopwatch.StartNew();
            while (!Quit)
            {
                frame.Restart();
                RunFrame();
                int left = 16 - (int)frame.ElapsedMilliseconds;
                if (left > 0) Thread.Sleep(left);
            }
            Loader.Each(m => m.OnApplicationQuit());
            MelonPreferences.Save();
            MelonLogger.Write("MelonLoader", null, "Quit");
            return 0;
        }

        static void SceneLoaded(Scene s)
        {
            Loader.Each(m => m.OnSceneWasLoaded(s.buildIndex, s.name));
            Loader.Each(m => m.OnSceneWasInitialized(s.buildIndex, s.name));
        }

        static void ReadInput()
        {
            string line;
            while ((line = Console.ReadLine()) != null) input.Enqueue(line);
        }

        /// <summary>One frame: a command, the mods' update, the game's own work, IMGUI, deferred destroys.</summary>
        static void RunFrame()
        {
            Engine.Tick();
            if (Shell.WaitFrames > 0) Shell.WaitFrames--;
            else if (input.TryDequeue(out var line)) Shell.Run(line);
            Shell.FrameWork();
            Loader.Each(m => m.OnUpdate());
            foreach (var a in UnityEngine.InputSystem.InputAction.All.ToList()) a.Poll();
            foreach (var mb in Engine.Live.OfType<MonoBehaviour>().ToList())
                if (!mb.destroyed && mb.isActiveAndEnabled) Engine.Message(mb, "Update");
            Gui();
            Engine.FlushDestroyed();
            UnityEngine.InputSystem.Keyboard.PressedThisFrame.Clear();
        }

        /// <summary>IMGUI: an input pass when the console clicked, then the repaint pass that `screen` shows.</summary>
        static void Gui()
        {
            if (Shell.PendingMouse is Vector2 click)
            {
                Shell.PendingMouse = null;
                Event.current = new Event { type = EventType.MouseDown, button = 0, mousePosition = click };
                GUI.Drawn.Clear();
                Loader.Each(m => m.OnGUI());
            }
            // Neither pass is preceded by a Layout event. Unity's IMGUI calls OnGUI with a Layout
            // event ahead of each other event.
            Event.current = new Event { type = EventType.Repaint };
            GUI.Drawn.Clear();
            Loader.Each(m => m.OnGUI());
        }
    }
}
