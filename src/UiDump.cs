/*
 * Writes the GameObject tree under a fixed list of scene paths to ui-dump.txt in the mod's recon
 * folder under the MelonLoader user data directory, then reports the object count in the log and a
 * toast. Run resolves each path with FindByPath, and Walk recurses depth-first, writing one
 * indented line per object with its component type names and the first text TryText finds. The
 * static nodes counter is shared across all roots, so the 1500 cap covers the whole file, not each
 * root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NestCoop;

/// <summary>
/// Writes the component tree of the menu/props/console roots to
/// UserData/NestCoop/recon/ui-dump.txt, with each component's text content
/// where it has one.
/// </summary>
internal static class UiDump
{
    /// <summary>
    /// The first segment of each path is a scene root name; a path that can't be resolved is
    /// written as NOT FOUND and the dump goes on.
    /// </summary>
    static readonly string[] Roots =
    {
        "Barbet/ - Main Menu - /MainMenu Interactable objects/Clipboard Menu",
        "Main Camera/Options Menu Parent/Clipboard Main Menu",
        "- Lighting ------------------/Table Lamp",
        "Requisition Console",
    };

    const int MaxDepth = 9;
    const int MaxNodes = 1500;              // safety cap on the dump size
    static int nodes;

    public static void Run()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"# UI dump {DateTime.Now:yyyy-MM-dd HH:mm:ss}  screen {Screen.width}x{Screen.height}");

        // The counter is static and outlives a run, so it must be reset here or a second dump
        // would stop early.
        nodes = 0;
        foreach (string r in Roots)
        {
            Transform t = FindByPath(r);
            sb.AppendLine().AppendLine($"## {r}  {(t == null ? "NOT FOUND" : "")}");
            if (t != null) Walk(sb, t, 0);
        }
        string dir = Path.Combine(MelonEnvironment.UserDataDirectory, "NestCoop", "recon");
        Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, "ui-dump.txt");
        File.WriteAllText(file, sb.ToString());
        Mod.Log.Msg($"UI dump: {nodes} objects -> {file}");
        Overlay.Toast($"UI dump written ({nodes} objects)", 4f);
    }

    static Transform FindByPath(string path)
    {
        var parts = path.Split('/');
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            var scene = SceneManager.GetSceneAt(i);
            foreach (var r in scene.GetRootGameObjects())
            {
                if (r.name != parts[0]) continue;
                Transform t = r.transform;
                for (int k = 1; k < parts.Length && t != null; k++)
                {
                    // Children are matched by exact name one level at a time, and the first match
                    // wins; a name that itself contains "/" can't be reached.
                    Transform next = null;
                    for (int j = 0; j < t.childCount; j++)
                        if (t.GetChild(j).name == parts[k]) { next = t.GetChild(j); break; }
                    t = next;
                }
                // A same-named root without the full path doesn't end the search; later roots and
                // scenes are still tried.
                if (t != null) return t;
            }
        }
        return null;
    }

    static void Walk(System.Text.StringBuilder sb, Transform t, int depth)
    {
        // Past the cap, remaining objects are dropped without any marker line.
        if (nodes >= MaxNodes) return;
        nodes++;
        string pad = new string(' ', depth * 2);
        var go = t.gameObject;
        var comps = new List<string>();
        string text = null;
        foreach (var c in go.GetComponents<Component>())
        {
            if (c == null) continue;
            string name = c.GetIl2CppType().Name;
            if (name == "Transform") continue;
            comps.Add(name);
            if (text == null) text = TryText(c);
        }
        sb.AppendLine($"{pad}- {go.name}{(go.activeSelf ? "" : " (inactive)")}  pos {t.localPosition} scale {t.localScale}  [{string.Join(", ", comps)}]{(text != null ? "  text=\"" + text + "\"" : "")}");

        // Objects at depth 9 are still written, but their children are replaced by a count line.
        if (depth >= MaxDepth)
        {
            if (t.childCount > 0) sb.AppendLine($"{pad}  … {t.childCount} children not shown");
            return;
        }
        for (int i = 0; i < t.childCount; i++) Walk(sb, t.GetChild(i), depth + 1);
    }

    static string TryText(Component c)
    {
        try
        {
            var pi = c.GetIl2CppType().GetProperty("text");
            if (pi == null) return null;
            string v = pi.GetValue(c)?.ToString();
            if (string.IsNullOrEmpty(v)) return null;
            // Newlines are escaped so each object stays on one line, and long text is cut, e.g. 75
            // characters become the first 60 plus "…".
            v = v.Replace("\n", "\\n");
            return v.Length > 60 ? v.Substring(0, 60) + "…" : v;
        }
        catch { return null; }
    }
}
