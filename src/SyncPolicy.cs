using Il2Cpp;
using UnityEngine;

namespace NestCoop;

/// <summary>
/// What gets shared: every object whose id doesn't match an entry of NotShared.
/// Entries ending in "/" match a path prefix (at the start or after a "/");
/// the others match anywhere in the path.
/// </summary>
internal static class SyncPolicy
{
    static readonly string[] NotShared =
    {
        "Barbet/ - Main Menu - /",      // each player's own menu
        "Barbet/Campaign 1/",
        "Barbet/Campaign map camera/",
        "Main Camera/",                 // each player has their own eyes
        "Cam/",
        "Operating Manual",
        "Barbet/Expresso Machine/",
        "Record Player/",
        "Barbet/CatObjects/",
        "Barbet/Base - Bedroom/",
        "NestCoop Terminal",            // the mod's own terminal
    };

    /// <summary>
    /// Whether the component is a drag control (a linear slider or a dial).
    /// </summary>
    public static bool IsDragControl(Component c) =>
        c.GetComponent<LinearSliderInteractable>() != null ||
        c.GetComponent<DialInteractable>() != null;

    public static bool IsShared(string id)
    {
        // Everything up to the first ':' is dropped. For example, "S:Barbet/Cam/x" is tested as
        // "Barbet/Cam/x".
        int i = id.IndexOf(':');
        string rel = i < 0 ? id : id[(i + 1)..];
        foreach (string p in NotShared)
        {
            // "Cam/" matches that path through "/Cam/" but not "Main Camera/x", because a prefix
            // must start the path or follow a "/".
            bool hit = p.EndsWith("/")
                ? (rel.StartsWith(p) || rel.Contains("/" + p))
                : rel.Contains(p);
            if (hit) return false;
        }
        return true;
    }
}
