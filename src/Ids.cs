using UnityEngine;
using UnityEngine.SceneManagement;

namespace NestCoop
{
    // Identifies components so both clients can refer to the same object
    // without sending its name: "scene:Root/Child#1/Grandchild".
    // The "#n" is only appended on name collisions and means "the nth child
    // with this name, in hierarchy order"; absence means the first with that name.
    internal static class Ids
    {
        // "scene:path" for unique paths, "scene:path~n" when the path matches several components.
        public static string Of(Component c)
        {
            if (c == null)
                return "<null>";
            // The scene name leads the path, so the same hierarchy in two loaded scenes gives
            // different ids.
            string basePath = c.gameObject.scene.name + ":" + NamePath(c.transform);
            int dup = SameTypeIndex(c);
            // Index 0 means the first component of its type, and it gets no suffix.
            return dup == 0 ? basePath : $"{basePath}~{dup}";
        }

        // Index of c among components of its type on the same object, since
        // a path alone can't tell stacked components apart.
        private static int SameTypeIndex(Component c)
        {
            var type = c.GetIl2CppType();
            int i = 0;
            foreach (var sibling in c.GetComponents(type))
            {
                if (sibling == c) return i;
                i++;
            }
            // If c isn't found among its own components, it is treated as the first.
            return 0;
        }

        public static string NamePath(Transform t)
        {
            var parts = new System.Collections.Generic.List<string>();
            while (t != null)
            {
                // Built leaf to root, then reversed.
                parts.Add(t.name + Occurrence(t));
                t = t.parent;
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Counts earlier siblings with the same name. Three children named "Card": the third gets
        /// "#2", the first gets "".
        /// </summary>
        private static string Occurrence(Transform t)
        {
            var parent = t.parent;
            int index = 0;
            if (parent == null)
            {
                // Root objects have no parent, so the scene's root order stands in for the sibling
                // order.
                foreach (var root in t.gameObject.scene.GetRootGameObjects())
                {
                    if (root.transform == t)
                        break;
                    if (root.name == t.name)
                        index++;
                }
            }
            else
            {
                for (int i = 0; i < parent.childCount; i++)
                {
                    var child = parent.GetChild(i);
                    if (child == t)
                        break;
                    if (child.name == t.name)
                        index++;
                }
            }
            return index == 0 ? "" : "#" + index;
        }

        public static Transform ResolveTransform(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;

            int colon = id.IndexOf(':');
            if (colon < 0)
                return null;

            string sceneName = id.Substring(0, colon);
            // The path starts after the first ':', so object names may contain ':'.
            string path = id[(colon + 1)..];

            // "~n" (duplicate component on an object) is only valid after the last object segment
            int tilde = path.LastIndexOf('~');
            // The component index is dropped here, so the transform is found by the path alone.
            // With no '/', LastIndexOf gives -1 and any '~' is cut. Example: "Desk:A/B~1" resolves
            // "A/B".
            if (tilde > path.LastIndexOf('/'))
                path = path.Substring(0, tilde);

            var scene = SceneManager.GetSceneByName(sceneName);
            // Only loaded scenes resolve; an id from an unloaded scene gives null.
            if (!scene.IsValid() || !scene.isLoaded)
                return null;

            var segments = path.Split('/');
            var (rootName, rootIndex) = Segment(segments[0]);
            Transform cur = null;
            int seen = 0;
            foreach (var root in scene.GetRootGameObjects())
            {
                if (root.name != rootName)
                    continue;
                // seen counts only roots with a matching name, so it lines up with Occurrence's
                // "#n".
                if (seen++ != rootIndex)
                    continue;
                cur = root.transform;
                break;
            }

            for (int s = 1; s < segments.Length && cur != null; s++)
            {
                var (name, index) = Segment(segments[s]);
                Transform next = null;
                int found = 0;
                for (int i = 0; i < cur.childCount; i++)
                {
                    var child = cur.GetChild(i);
                    if (child.name != name)
                        continue;
                    if (found++ != index)
                        continue;
                    next = child;
                    break;
                }
                // A segment with no match leaves cur null, which ends the loop and returns null.
                cur = next;
            }

            return cur;
        }

        // "Name#3" -> ("Name", 3); plain names -> occurrence 0.
        private static (string name, int occurrence) Segment(string seg)
        {
            int hash = seg.LastIndexOf('#');
            // hash > 0 keeps a name that starts with '#' whole, and a non-numeric suffix stays
            // part of the name.
            if (hash > 0 && int.TryParse(seg.AsSpan(hash + 1), out int occurrence))
                return (seg.Substring(0, hash), occurrence);
            return (seg, 0);
        }
    }
}
