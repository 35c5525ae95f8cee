using System;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NestCoop;

/// <summary>
/// World-space text using the game's own font and shader setup: cloned from the
/// main menu's "OPTIONS MENU" TextMeshPro (Clipboard Canvas) with its
/// localised-text component stripped, so it renders with the same shader and
/// assets as the rest of the UI and is safe to rewrite freely.
/// </summary>
internal static class Text3D
{
    const string TemplatePath = "Main Camera/Options Menu Parent/Clipboard Main Menu/Canvas/Main Menu Cover/Play Tutorial Button/OPTIONS MENU (TMP)";

    /// <summary>Create a label at <paramref name="parent"/>, or null if the font template isn't loaded.</summary>
    public static TextMeshPro Create(Transform parent, string text, float scale, Color color)
    {
        var template = Find(TemplatePath);
        if (template == null) return null;

        var holder = new GameObject("text holder");
        holder.SetActive(false);
        // Cloned under an inactive holder so the localisation component is removed before it can
        // run and set its own text.
        var copy = UnityEngine.Object.Instantiate(template.gameObject, holder.transform);
        foreach (var c in copy.GetComponents<MonoBehaviour>())
            if (c != null && c.GetIl2CppType().Name == "StaticLocalisedText")
                UnityEngine.Object.DestroyImmediate(c);

        copy.transform.SetParent(parent, false);
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        copy.transform.localScale = Vector3.one * scale;
        copy.SetActive(true);
        UnityEngine.Object.Destroy(holder);

        var tmp = copy.GetComponent<TextMeshPro>();
        if (tmp == null) return null;
        // With rich text off, the text shows literally; for example, "<b>" is not parsed as a tag.
        tmp.richText = false;
        tmp.text = text;
        tmp.color = color;
        return tmp;
    }

    /// <summary>
    /// Returns the first matching root in any loaded scene, then follows one child per path
    /// segment.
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
