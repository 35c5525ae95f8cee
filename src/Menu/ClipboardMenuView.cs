using System.Collections.Generic;
using System.Linq;
using Il2Cpp;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace NestCoop.Menu;

// The in-world clipboard menu, built from the game's own "Clipboard Main Menu" at
// Main Camera/Options Menu Parent/Clipboard Main Menu. The prefab is cloned, its game scripts
// are removed (keeping Unity, TMPro and a few appearance scripts), and the board becomes a
// command board: a stack of pads cloned from its own Return button, one per action.
// Clicks on the pads are routed to the actions registered in Actions.
internal sealed class ClipboardMenuView : IMenuView
{
    const string TemplatePath = "Main Camera/Options Menu Parent/Clipboard Main Menu";

    // The pads sit on top of the notepad; 9 rows cover the longest list and are shown only as needed.
    const int Slots = 9;
    const float TopY = 140f, Step = 35f, PadScale = 0.78f;

    /// <summary>
    /// Keyed by each pad Button's native pointer, which is the same key the Harmony prefixes look
    /// up.
    /// </summary>
    public static readonly Dictionary<nint, System.Action> Actions = new();

    GameObject root;
    AnimatorBoolToggler toggler;
    TextMeshProUGUI title;
    TextMeshProUGUI status;
    readonly List<(GameObject go, Button button, TextMeshProUGUI label)> slots = new();

    bool shown;
    float nextRefresh;

    public bool UsesGameUi => true;

    public bool EnsureBuilt()
    {
        if (root != null) return true;

        var template = FindByPath(TemplatePath);
        if (template == null)
        {
            Mod.Log.Warning("Clipboard menu: template '" + TemplatePath + "' not found");
            return false;
        }

        // Clone inside an inactive holder so the copy itself stays inactive while it is prepared.
        var holder = new GameObject("NestCoop Clipboard Holder");
        // Under an inactive parent the clone stays inactive, so its game scripts never wake before
        // they are stripped.
        holder.SetActive(false);

        var clone = UnityEngine.Object.Instantiate(template.gameObject, holder.transform);
        clone.name = "NestCoop Clipboard";

        var canvas = clone.transform.Find("Canvas");
        var panel = canvas?.Find("ESC Menu Buttons");
        var returnBtn = panel?.Find("Return to Game Btn");
        if (canvas == null || panel == null || returnBtn == null)
        {
            Mod.Log.Warning("Clipboard menu: unexpected clipboard layout (game update?)");
            UnityEngine.Object.Destroy(holder);
            return false;
        }

        DestroyChild(canvas, "Main Menu Cover");
        DestroyChild(canvas, "Settings menu");

        // Keep the Return button, the title and version texts and the decorations; every other
        // child goes.
        for (int i = panel.childCount - 1; i >= 0; i--)
        {
            // The loop runs from the last child down, because DestroyImmediate removes a child at
            // once and would shift the indices still to visit.
            var c = panel.GetChild(i);
            string n = c.name;
            bool keep = n == "Return to Game Btn" || n == "Text (TMP)" || n == "BuildVersion"
                     || n == "iron nest jumping" || n == "iron nest jumping (1)";
            // Removal is immediate so StripGameScripts and later Find calls no longer see these
            // children.
            if (!keep)
                UnityEngine.Object.DestroyImmediate(c.gameObject);
        }

        StripGameScripts(clone);

        title = panel.Find("Text (TMP)")?.GetComponent<TextMeshProUGUI>();
        status = panel.Find("BuildVersion")?.GetComponent<TextMeshProUGUI>();
        toggler = clone.GetComponent<AnimatorBoolToggler>();

        // One command pad per action, cloned from the board's own Return button.
        var padTemplate = returnBtn.gameObject;
        // The template is deactivated so every pad is cloned inactive. Refresh shows only the pads
        // that get an item.
        padTemplate.SetActive(false);
        for (int i = 0; i < Slots; i++)
        {
            var go = UnityEngine.Object.Instantiate(padTemplate, panel);
            go.name = "NestCoop Button " + i;
            var rt = go.GetComponent<RectTransform>();
            // Slot 0 sits at y 140 and slot 8 at 140 - 8 * 35 = -140.
            rt.anchoredPosition = new Vector2(0f, TopY - i * Step);
            rt.localScale = new Vector3(PadScale, PadScale, PadScale);

            var button = go.GetComponent<Button>();
            // A fresh event drops the Return button's own listeners. Clicks reach the actions only
            // through Actions.
            button.onClick = new Button.ButtonClickedEvent();

            slots.Add((go, button, go.transform.Find("Text (TMP)")?.GetComponent<TextMeshProUGUI>()));
        }
        // The original Return button is removed, leaving only the numbered pads.
        UnityEngine.Object.DestroyImmediate(padTemplate);

        // Passing false keeps the clone's local layout, matching the template under the same
        // parent.
        clone.transform.SetParent(template.parent, false);
        UnityEngine.Object.Destroy(holder); // the clone has been re-parented; the holder is empty now
        root = clone;

        root.SetActive(true); // scripts are stripped: plain activation works and keeps it open
        if (title != null) title.text = "NESTCOOP";
        Mod.Log.Msg($"Clipboard menu: built from the game's clipboard (animator param '{toggler?.parameterName}')");
        return true;
    }

    public void Show(bool show)
    {
        if (root == null) return;
        shown = show;
        if (toggler != null) toggler.SetBool(show);
        else root.SetActive(show);                  // fallback if the toggler is missing
        // Zero forces the next Refresh to rebuild at once.
        nextRefresh = 0f;
        // Clearing Actions on hide means pads on a hidden board run no action.
        if (!show) Actions.Clear();
    }

    public void Refresh()
    {
        if (root == null || !shown || Time.unscaledTime < nextRefresh) return;
        // The pad list is rebuilt at most every 0.25 s.
        nextRefresh = Time.unscaledTime + 0.25f;

        var items = new List<(string label, System.Action action)>();
        if (!CoopMenu.Connected)
        {
            items.Add(("Host co-op", CoopMenu.Host));
            if (!CoopMenu.UsingSteam)
                items.Add(("Join localhost", CoopMenu.Join));
            else if (CoopMenu.FriendsInGame.Count == 0)
                items.Add(("No friends in IRON NEST", null));
            else
                foreach (var f in CoopMenu.FriendsInGame.Take(4))
                {
                    ulong id = f.id;
                    items.Add(("Join " + f.name, () => CoopMenu.JoinFriend(id)));
                }
            items.Add((CoopMenu.UsingSteam ? "Network: Steam" : "Network: Localhost",
                       () => CoopMenu.SetUseSteam(!CoopMenu.UsingSteam)));
        }
        else
        {
            items.Add(("Leave session", CoopMenu.Leave));
            if (CoopMenu.Role == Role.Host && CoopMenu.UsingSteam)
                items.Add(("Invite Steam friends", CoopMenu.InviteFriends));
            if (CoopMenu.Role == Role.Guest)
                items.Add(("Resync from host", CoopMenu.Resync));
            if (CoopMenu.Role == Role.Host)
                foreach (var (pid, name) in CoopMenu.Kickable.Take(4))
                {
                    int k = pid;
                    items.Add((CoopMenu.KickLabel(pid, name), () => CoopMenu.Kick(k)));
                }
            else
                foreach (var (_, peer) in CoopMenu.Peers.Take(4))
                    items.Add(("• " + peer, null));
        }
        items.Add((CoopMenu.DebugLog ? "Debug log: On" : "Debug log: Off",
                   () => CoopMenu.DebugLog = !CoopMenu.DebugLog));
        items.Add(("Close", CoopMenu.Close));

        // Actions is refilled from scratch so pads that now hold another item, or none, keep no
        // old action.
        Actions.Clear();
        for (int i = 0; i < slots.Count; i++)
        {
            var (go, button, label) = slots[i];
            bool used = i < items.Count;
            // Active state and label are written only when they change.
            if (go.activeSelf != used) go.SetActive(used);
            if (!used) continue;

            if (label != null && label.text != items[i].label) label.text = items[i].label;
            // A null action leaves the pad disabled and without an Actions entry, so it serves as
            // a plain text row.
            button.interactable = items[i].action != null;
            if (items[i].action != null) Actions[button.Pointer] = items[i].action;
        }

        if (status != null)
        {
            string? msg = CoopMenu.LastMessage;
            status.text = CoopMenu.Status + (msg != null ? "  —  " + msg : "");
        }
    }

    public void Draw() { }

    public void Destroy()
    {
        // Destroy is deferred. Clearing root lets EnsureBuilt build a new board.
        if (root != null) UnityEngine.Object.Destroy(root);
        root = null;
        slots.Clear();
        Actions.Clear();
    }

    // Game MonoBehaviours are removed from the clone. Unity and TMPro components stay, and so do
    // these game scripts: AnimatorBoolToggler opens and closes the menu, SelectionUGUI is kept too.
    static readonly HashSet<string> KeepScripts = new() { "AnimatorBoolToggler", "SelectionUGUI" };

    static void StripGameScripts(GameObject clone)
    {
        int removed = 0;
        foreach (var mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb == null) continue;
            var t = mb.GetIl2CppType();
            string ns = t.Namespace ?? "";
            // The prefix test also covers sub-namespaces such as UnityEngine.UI.
            if (ns.StartsWith("UnityEngine") || ns.StartsWith("TMPro")) continue; // appearance scripts
            if (KeepScripts.Contains(t.Name)) continue;
            UnityEngine.Object.DestroyImmediate(mb);
            removed++;
        }
        Mod.Log.Msg($"Clipboard menu: removed {removed} game scripts from the clone");
    }

    static void DestroyChild(Transform parent, string name)
    {
        var c = parent.Find(name);
        if (c != null) UnityEngine.Object.DestroyImmediate(c.gameObject);
    }

    static Transform? FindByPath(string path)
    {
        var parts = path.Split('/');
        // Only scene root objects in loaded scenes are matched by the first path segment. The
        // first full match wins.
        for (int s = 0; s < SceneManager.sceneCount; s++)
            foreach (var root in SceneManager.GetSceneAt(s).GetRootGameObjects())
            {
                if (root.name != parts[0]) continue;
                Transform? t = root.transform;
                for (int i = 1; i < parts.Length && t != null; i++)
                    t = t.Find(parts[i]);
                if (t != null) return t;
            }
        return null;
    }
}
