using System;
using UnityEngine;

namespace NestCoop;

/// <summary>
/// The host sends its key in the accept packet; the joiner compares it to theirs
/// and, on a mismatch, gets an explanation naming both sides' versions.
/// </summary>
internal static class VersionCheck
{
    public const string Prefix = "NestCoop|";
    public const string Full = "NestCoop|FULL";
    public const string Kicked = "NestCoop|KICKED";

    static string key;

    /// <summary>
    /// Built once and cached. Example: game version 1.2 with a known GUID gives
    /// "NestCoop|0.9.10|1.2/" followed by 8 GUID characters.
    /// </summary>
    public static string Key => key ??= Prefix + Mod.Version + "|" + GameBuild;

    /// <summary>The game's version, plus the first 8 characters of its build GUID when known.</summary>
    public static string GameBuild
    {
        get
        {
            string version = Application.version ?? "?";
            string guid = Application.buildGUID ?? "";
            // A GUID shorter than 8 characters, including an empty one, leaves just the version.
            if (guid.Length < 8) return version;
            return version + "/" + guid.Substring(0, 8);
        }
    }

    /// <summary>Human-readable reason for a rejected join.</summary>
    public static string ExplainReject(string payload) => payload switch
    {
        Full => "The session is full (host's MaxPlayers).",
        Kicked => "The host removed you from the session.",
        _ => Explain(payload),
    };

    /// <summary>
    /// Also accepts the "NestCoop-" form that Parse reads as an older key.
    /// </summary>
    public static bool LooksLikeNestCoop(string k) =>
        k != null && (k.StartsWith(Prefix) || k.StartsWith("NestCoop-"));

    /// <summary>Human-readable explanation of why Key != hostKey.</summary>
    public static string Explain(string hostKey)
    {
        var (hVer, hGame) = Parse(hostKey);
        var (mVer, mGame) = Parse(Key);
        var reasons = new System.Collections.Generic.List<string>();
        if (hVer != mVer) reasons.Add($"NestCoop: host has {hVer}, you have {mVer}");
        if (hGame != mGame) reasons.Add($"game build: host has {hGame}, you have {mGame}");
        // Used when both fields agree but the keys still differ, so the message never has an empty
        // reason list.
        if (reasons.Count == 0) reasons.Add($"host key '{hostKey}', yours '{Key}'");
        return "Version mismatch — " + string.Join("; ", reasons) + ". Both players need the same versions.";
    }

    static (string, string) Parse(string k)
    {
        if (string.IsNullOrEmpty(k)) return ("?", "?");
        // "NestCoop-X" yields version X with an unknown game build.
        if (k.StartsWith("NestCoop-")) return (k[("NestCoop-".Length)..], "unknown (older NestCoop)");
        var p = k.Split('|');
        // Missing fields read as "?".
        return (p.Length > 1 ? p[1] : "?", p.Length > 2 ? p[2] : "?");
    }
}
