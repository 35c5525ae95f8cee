using Il2Cpp;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using Object = UnityEngine.Object;
namespace NestCoop;

/// <summary>
/// A small world-space terminal attached to the turret: a console slab with a
/// button cloned from the table lamp's button (so it behaves like the game's
/// buttons) and a label. Pressing it opens the mod's menu; the ` key still works.
/// </summary>
internal static class Terminal
{
    public const string Name = "NestCoop Terminal";

    // Anchor: one of the turret's colliders. The terminal is parented under it,
    // so it moves along with the turret.
    const string AnchorId = "Master Turret Scene:Turret/Colliders/.Collider.008";

    // Where the terminal sits, local to the anchor.
    static readonly Vector3 LocalPosition = new(0.4703125f, 1.315998f, -1.20048f);
    /// <summary>
    /// Position and rotation are local to the anchor collider, so changing AnchorId means measuring
    /// these again.
    /// </summary>
    static readonly Vector3 LocalEuler = new(87.80394f, 90.00027f, 270.0003f);

    static GameObject root;
    static LookAtTarget button;            // the cloned NestCoop button
    static bool failed;
    static float nextTry;

    /// <summary>
    /// Compares the underlying Il2Cpp object pointers rather than the managed wrappers.
    /// </summary>
    public static bool Is(LookAtTarget t) => button != null && t != null && t.Pointer == button.Pointer;

    /// <summary>Show/hide the terminal (the TerminalEnabled config entry).</summary>
    public static void ApplyEnabled()
    {
        if (root != null) root.SetActive(Mod.TerminalEnabled.Value);
    }

    /// <summary>Main-thread tick: retried every 2 s until the terminal is built.</summary>
    public static void Update()
    {
        // Stops retrying once built, after a failure, or while disabled.
        if (!Mod.TerminalEnabled.Value || failed || (root != null && button != null)) return;
        if (Time.unscaledTime < nextTry) return;
        nextTry = Time.unscaledTime + 2f;
        try { Build(); }
        catch (System.Exception e) { failed = true; Mod.Log.Error($"Terminal: build failed, disabled for this session: {e}"); }
    }

    // ============================== build ==============================

    static void Build()
    {
        // ---- the table lamp's button: the template for ours ----
        var power = Find("- Lighting ------------------/Table Lamp/Table Lamp/Lamp Head/Universal Button");
        // The template's scene may not be loaded yet. This returns without setting failed, so the
        // 2 s retry tries again.
        if (power == null) return;

        // ---- anchor: the turret's collider ----
        var target = Ids.ResolveTransform(AnchorId);
        if (target == null)
        {
            // A missing anchor is treated as permanent, and failed stops further attempts.
            failed = true;
            Mod.Log.Warning("Terminal: anchor 'Master Turret Scene:Turret/Colliders/.Collider.008' not found (game update?) — no terminal; use the ` key for the menu");
            return;
        }

        // ---- build under the collider ----
        root = new GameObject(Name);
        root.transform.SetParent(target, false);
        root.transform.localPosition = LocalPosition;
        root.transform.localRotation = Quaternion.Euler(LocalEuler);

        // ---- the button: clone the template inside an inactive holder and strip it ----
        var holder = new GameObject("NestCoop Terminal Holder");
        holder.SetActive(false);                          // the clone idles while we tailor it
        // Instantiating under an inactive parent keeps the clone's Awake/OnEnable from running
        // before the template behaviour is stripped.
        var clone = Object.Instantiate(power.gameObject, holder.transform);
        clone.name = Name;
        // Children are removed back to front so the remaining indices stay valid.
        for (int c = clone.transform.childCount - 1; c >= 0; c--)
            Object.DestroyImmediate(clone.transform.GetChild(c).gameObject);
        foreach (var b in clone.GetComponents<AnimatorBoolToggler>())
            Object.DestroyImmediate(b);
        var anim = clone.GetComponent<Animator>();
        if (anim != null) Object.DestroyImmediate(anim);
        var oldCol = clone.GetComponent<BoxCollider>();
        // The template's collider is removed here; a new one sized to the slab is added below.
        if (oldCol != null) Object.DestroyImmediate(oldCol);

        // our own, empty events so the template's listeners don't fire; no animator
        button = clone.GetComponent<LookAtTarget>();
        button.onLookAt = new UnityEvent();
        button.onLookAway = new UnityEvent();
        button.onClickDown = new UnityEvent();
        button.onClickUp = new UnityEvent();
        button.onActivated = new UnityEvent();
        button.onDeactivated = new UnityEvent();
        button.onDeadPress = new UnityEvent();
        button.onDoublePress = new UnityEvent();
        button.useMalfunctions = false;
        // Cleared because the Animator component it pointed to was destroyed above.
        button.animator = null;

        var interact = clone.GetComponent<Interactable>();
        if (interact != null)
        {
            interact.restrictToAllowedColliders = false;
            interact.isInteractable = true;
        }

        // Moving the clone out of the inactive holder lets it become active together with root.
        clone.transform.SetParent(root.transform, false);
        clone.transform.localPosition = new Vector3(0f, 0.05f, 0f);
        clone.transform.localRotation = Quaternion.identity;
        clone.transform.localScale = Vector3.one;
        var col = clone.AddComponent<BoxCollider>();
        // Matches the slab's 0.26 × 0.2 footprint and stands a little taller than its 0.07 height.
        col.size = new Vector3(0.26f, 0.1f, 0.2f);

        // The holder is destroyed only after the clone has left it.
        Object.Destroy(holder);

        // ---- the console slab, using the requisition console cover's material ----
        var coverMat = Find("Requisition Console/Requisition Control Pannel/.Cover")
            ?.GetComponent<MeshRenderer>()?.sharedMaterial;
        var t = root.transform;
        // A cube centred at y 0.035 with height 0.07 spans y 0 to 0.07 under the button at y 0.05.
        Part(PrimitiveType.Cube, t, new Vector3(0f, 0.035f, 0f), new Vector3(0.26f, 0.07f, 0.2f), coverMat,
             new Color(0.25f, 0.27f, 0.3f));
        Part(PrimitiveType.Cylinder, t, new Vector3(0f, 0.08f, 0.01f), new Vector3(0.11f, 0.015f, 0.11f), null,
             new Color(0.95f, 0.55f, 0.1f));                             // amber accent ring
        Part(PrimitiveType.Cylinder, t, new Vector3(0f, 0.072f, 0.01f), new Vector3(0.14f, 0.004f, 0.14f), coverMat,
             new Color(0.12f, 0.12f, 0.13f));                            // ring housing

        // z -0.101 sits just in front of the slab's face at -0.1 (half of its 0.2 depth).
        Label(t, new Vector3(0f, 0.035f, -0.101f), 0.008f);

        Mod.Log.Msg($"Terminal: built on {target.name} at {root.transform.position}");
    }

    /// <summary>A collider-less primitive under <paramref name="parent"/>, tinted with
    /// a copy of <paramref name="baseMat"/> (or a URP Lit material when none is given).</summary>
    static GameObject Part(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material baseMat, Color color)
    {
        var go = GameObject.CreatePrimitive(type);
        var col = go.GetComponent<Collider>();
        // Parts carry no collider, so the slab adds no colliders of its own.
        if (col != null) Object.Destroy(col);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localScale = scale;
        var r = go.GetComponent<Renderer>();
        // The material is copied so tinting does not change the shared cover material. Without a
        // URP Lit shader, the primitive's default shader is used.
        var mat = baseMat != null ? new Material(baseMat)
            : new Material(Shader.Find("Universal Render Pipeline/Lit") ?? r.material.shader);
        // Both the URP (_BaseColor) and built-in (_Color) colour names are set, so either shader
        // takes the tint.
        mat.SetColor("_BaseColor", color);
        mat.SetColor("_Color", color);
        r.material = mat;
        return go;
    }

    static void Label(Transform parent, Vector3 localPos, float scale)
    {
        // a clone of the main menu's OPTIONS MENU TextMeshPro, with its
        // localisation stripped so it keeps our text
        var src = Find("Main Camera/Options Menu Parent/Clipboard Main Menu/Canvas/Main Menu Cover/Play Tutorial Button/OPTIONS MENU (TMP)");
        if (src == null) { Mod.Log.Warning("Terminal: label template not found; no label"); return; }
        var holder = new GameObject("label holder");
        holder.SetActive(false);
        var label = Object.Instantiate(src.gameObject, holder.transform);
        foreach (var b in label.GetComponents<MonoBehaviour>())
            if (b != null && b.GetIl2CppType().Name == "StaticLocalisedText")
                Object.DestroyImmediate(b);
        label.transform.SetParent(parent, false);
        label.transform.localPosition = localPos;
        label.transform.localRotation = Quaternion.identity;
        label.transform.localScale = new Vector3(scale, scale, scale);
        label.SetActive(true);
        var tmp = label.GetComponent<TextMeshPro>();
        if (tmp != null) tmp.text = "NESTCOOP";
        Object.Destroy(holder);
    }

    /// <summary>
    /// Returns the first match across loaded scenes. Each '/' separates one child level, so a name
    /// containing '/' can't be reached.
    /// </summary>
    static Transform Find(string path)
    {
        var parts = path.Split('/');
        for (int i = 0; i < SceneManager.sceneCount; i++)
            foreach (var r in SceneManager.GetSceneAt(i).GetRootGameObjects())
            {
                if (r.name != parts[0]) continue;
                Transform t = r.transform;
                for (int k = 1; k < parts.Length && t != null; k++) t = t.Find(parts[k]);
                if (t != null) return t;
            }
        return null;
    }
}
