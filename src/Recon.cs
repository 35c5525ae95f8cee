/*
 * Writes a per-scene text report of game components for inspection. DumpScene calls Section once
 * per component type in a fixed order. Each call collects the loaded instances whose scene name
 * matches and appends a heading. It then writes one line per instance, sorted by hierarchy path,
 * followed by that instance's serialized event listeners, and returns how many instances it wrote.
 * The summed count decides whether the file is written at all. SiblingTypes and SiblingEvents
 * widen the generic Interactable section to the scripts beside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace NestCoop
{
    /// <summary>
    /// Scene reconnaissance. Writes <c>UserData/NestCoop/recon/&lt;sceneName&gt;.txt</c> listing every
    /// component of the known interactable and controller types in that scene: its hierarchy path,
    /// the live value, the scripts on the same object, and readable persistent-event targets
    /// ("Dial0038 -> DialInteractable.InvokeOnValueChanged()"). Nothing is written when the scene
    /// holds none of them.
    ///
    /// A line marked "!!DUPLICATE PATH" is a component whose hierarchy path does not distinguish it
    /// from a sibling.
    /// </summary>
    internal static class Recon
    {
        public static void DumpScene(string sceneName)
        {
            var b = new StringBuilder();
            // The header timestamp is local time. The file is overwritten on each dump of the same
            // scene, so only the latest run survives.
            b.AppendLine($"# Recon for scene '{sceneName}'  ({DateTime.Now:yyyy-MM-dd HH:mm:ss})");
            int total = 0;

            total += Section<DialInteractable>(b, sceneName,
                d => $"value={d.AccumulatedValue:0.###} angle={d.currentRotationAngle:0.#} range=[{d.minOutputValue}..{d.maxOutputValue}]",
                d => new (string, UnityEventBase)[] { ("OnValueChanged", d.OnValueChanged), ("OnGrab", d.OnGrab), ("OnRelease", d.OnRelease) });
            total += Section<LinearSliderInteractable>(b, sceneName,
                s => $"value={s.Value:0.###} range=[{s.minOutputValue}..{s.maxOutputValue}]",
                s => new (string, UnityEventBase)[] { ("OnValueChanged", s.OnValueChanged), ("OnGrab", s.OnGrab), ("OnRelease", s.OnRelease) });
            total += Section<ClickEvent>(b, sceneName,
                c => "",
                c => new (string, UnityEventBase)[] { ("m_OnClick", c.m_OnClick) });

            // Generic interactables: their events hang off sibling scripts, so those are the
            // interesting columns.
            total += Section<Interactable>(b, sceneName,
                i => $"interactable={i.IsInteractable} passive={i.IsPassive} comps=[{SiblingTypes(i)}]",
                i => SiblingEvents(i));

            total += Section<TurretController>(b, sceneName, _ => "",
                _ => Array.Empty<(string, UnityEventBase)>());
            total += Section<GunController>(b, sceneName, _ => "", _ => Array.Empty<(string, UnityEventBase)>());
            total += Section<ArtilleryReloadController>(b, sceneName, r => $"state={r.CurrentStateIndex}",
                _ => Array.Empty<(string, UnityEventBase)>());

            total += Section<ArtilleryComputer>(b, sceneName, _ => "", _ => Array.Empty<(string, UnityEventBase)>());
            total += Section<MissionManager>(b, sceneName, _ => "", _ => Array.Empty<(string, UnityEventBase)>());
            total += Section<FirstPersonController>(b, sceneName, _ => "", _ => Array.Empty<(string, UnityEventBase)>());

            // Nothing found means no file and no log line, so an earlier report for this scene
            // stays as it was.
            if (total == 0)
                return;

            string dir = System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "NestCoop", "recon");
            System.IO.Directory.CreateDirectory(dir);
            // Scene names pass through Safe first, so a name holding a character the file system
            // rejects still yields a file.
            string file = System.IO.Path.Combine(dir, Safe(sceneName) + ".txt");
            System.IO.File.WriteAllText(file, b.ToString());
            Mod.Log.Msg($"Recon: {total} components in '{sceneName}' -> {file}");
        }

        /// <summary>
        /// Dumps one component type from one scene. Scene membership (gameObject.scene.name) decides
        /// which of the objects Resources.FindObjectsOfTypeAll returns belong to it.
        /// </summary>
        private static int Section<T>(StringBuilder sb, string sceneName,
            Func<T, string> describe,
            Func<T, (string label, UnityEventBase evt)[]> events) where T : Component
        {
            // FindObjectsOfTypeAll also returns inactive objects and prefab assets; the scene test
            // below drops the assets, which have no valid scene.
            Il2CppReferenceArray<Object> all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<T>());
            var items = new List<T>();
            foreach (Object o in all)
            {
                T c = o.TryCast<T>();
                if (c == null)
                    continue;
                Scene s = c.gameObject.scene;
                // Matching is by scene name alone, so two loaded scenes sharing a name both land
                // in this report.
                if (!s.IsValid() || s.name != sceneName)
                    continue;
                items.Add(c);
            }
            if (items.Count == 0)
                return 0;

            sb.AppendLine().AppendLine($"## {typeof(T).Name} ({items.Count})");
            var pathSeen = new Dictionary<string, int>();
            // Sorting by path keeps the report order stable between runs and places identical
            // paths next to each other.
            foreach (T item in items.OrderBy(c => Path(c.transform)))
            {
                string path = Path(item.transform);
                // The first occurrence of a path counts 1 and is left unmarked; only the second
                // and later get the marker. Two components of this type on one GameObject share a
                // transform, so they print the same path and the second is flagged.
                pathSeen[path] = pathSeen.TryGetValue(path, out int n) ? n + 1 : 1;
                string dup = pathSeen[path] > 1 ? "  !!DUPLICATE PATH" : "";
                string active = item.gameObject.activeInHierarchy ? "" : "  (inactive)";
                string info;
                try
                {
                    // A describe lambda that throws still leaves the path line, with the exception
                    // type name in place of the values.
                    info = describe(item);
                }
                catch (Exception ex)
                {
                    info = "describe failed: " + ex.GetType().Name;
                }
                sb.AppendLine($"- {path}{active}{dup}  {info}");

                // Let one unreadable event field lose the target lines, not the whole section.
                (string label, UnityEventBase evt)[] evts;
                try
                {
                    evts = events(item);
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"    events failed: {ex.Message}");
                    // Skips only this item's target lines; the loop moves on to the next item.
                    continue;
                }
                foreach ((string label, UnityEventBase evt) in evts)
                {
                    if (evt == null)
                        continue;
                    // Only persistent listeners, the ones serialized with the scene, are counted;
                    // listeners added in code at runtime do not appear.
                    int count = evt.GetPersistentEventCount();
                    for (int i = 0; i < count; i++)
                    {
                        Object target = evt.GetPersistentTarget(i);
                        // A listener whose target object is missing is written as "null" rather
                        // than dropped, so its method name is still shown.
                        string tgt = target == null
                            ? "null"
                            : target.GetIl2CppType().Name + " on '" + TargetPath(target) + "'";
                        sb.AppendLine($"    {label} -> {tgt}.{evt.GetPersistentMethodName(i)}()");
                    }
                }
            }
            return items.Count;
        }

        // Noise filter only: rendering, physics and animation components are never what an
        // interactable's events hang off, and listing them buries the scripts that are.
        private static readonly HashSet<string> BoringComponents = new HashSet<string>
        {
            "Transform", "MeshFilter", "MeshRenderer", "BoxCollider", "SphereCollider",
            "CapsuleCollider", "MeshCollider", "Rigidbody", "Animator", "Interactable",
            "StudioEventEmitter", "LODGroup", "SkinnedMeshRenderer",
        };

        /// <summary>
        /// Lists the short type names of every non-null component on the same GameObject, the
        /// inspected one included, minus the names in BoringComponents. "Interactable" is in that
        /// set, so the component being described is not repeated.
        /// </summary>
        private static string SiblingTypes(Component c)
        {
            var list = new List<string>();
            foreach (Component comp in c.GetComponents<Component>())
            {
                if (comp == null)
                    continue;
                string n = comp.GetIl2CppType().Name;
                if (!BoringComponents.Contains(n))
                    list.Add(n);
            }
            return string.Join(", ", list);
        }

        /// <summary>Script fields on the same object whose type is a UnityEventBase.</summary>
        private static (string, UnityEventBase)[] SiblingEvents(Component c)
        {
            // Each found event is labelled "Type.field" from its owning script and field, and that
            // label heads its target lines in Section.
            var found = new List<(string, UnityEventBase)>();
            Il2CppSystem.Reflection.BindingFlags flags =
                Il2CppSystem.Reflection.BindingFlags.Public | Il2CppSystem.Reflection.BindingFlags.NonPublic
                | Il2CppSystem.Reflection.BindingFlags.Instance;
            Il2CppSystem.Type eventBase = Il2CppType.Of<UnityEventBase>();
            foreach (Component comp in c.GetComponents<Component>())
            {
                if (comp == null)
                    continue;
                Il2CppSystem.Type t = comp.GetIl2CppType();
                string name = t.Name;
                if (BoringComponents.Contains(name))
                    continue;
                // Engine components are skipped; Unity's own events are noise.
                string ns = t.Namespace ?? "";
                // StartsWith also catches sub-namespaces such as UnityEngine.UI; a script with no
                // namespace gets "" and passes.
                if (ns.StartsWith("UnityEngine"))
                    continue;
                foreach (var f in t.GetFields(flags))
                {
                    Il2CppSystem.Type ft = f.FieldType;
                    // IsAssignableFrom also accepts subclasses such as the generic UnityEvent
                    // types, not only UnityEventBase itself.
                    if (!eventBase.IsAssignableFrom(ft))
                        continue;
                    // A field holding null is left out, so only assigned events reach the list.
                    UnityEventBase evt = f.GetValue(comp)?.TryCast<UnityEventBase>();
                    if (evt != null)
                        found.Add((name + "." + f.Name, evt));
                }
            }
            return found.ToArray();
        }

        /// <summary>
        /// Components and GameObjects resolve to their hierarchy path; any other object, such as an
        /// asset, falls back to its name.
        /// </summary>
        private static string TargetPath(Object target)
        {
            var c = target.TryCast<Component>();
            if (c != null)
                return Path(c.transform);
            var go = target.TryCast<GameObject>();
            return go != null ? Path(go.transform) : target.name;
        }

        /// <summary>
        /// Walks from the transform up to the root collecting "name[siblingIndex]", then reverses.
        /// For example, child "Panel" at index 3 under root "Bunker" at index 0 gives
        /// "Bunker[0]/Panel[3]". The index separates same-named siblings, but not two components on
        /// one GameObject.
        /// </summary>
        public static string Path(Transform t)
        {
            var parts = new List<string>();
            while (t != null)
            {
                parts.Add($"{t.name}[{t.GetSiblingIndex()}]");
                t = t.parent;
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        private static string Safe(string s)
        {
            // Each character the platform forbids in file names becomes an underscore, so "A/B"
            // becomes "A_B".
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s;
        }
    }
}
