// Stand-in for the Unity player loop's bookkeeping: the live objects, deferred destruction,
// hierarchy cloning, activation messages and the clock.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SR = System.Reflection;

namespace IronNest
{
    internal static class Engine
    {
        internal static readonly List<UnityEngine.Object> Live = new();
        internal static readonly List<UnityEngine.Object> PendingDestroy = new();
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        internal static float Now, Delta;
        internal static int Frame;

        internal static void Tick()
        {
            float t = (float)clock.Elapsed.TotalSeconds;
            Delta = Frame == 0 ? 1f / 60f : t - Now;
            Now = t;
            Frame++;
        }

        internal static void FlushDestroyed()
        {
            var list = PendingDestroy.ToList();
            PendingDestroy.Clear();
            foreach (var o in list) DestroyNow(o);
        }

        internal static IEnumerable<GameObject> Subtree(GameObject go)
        {
            yield return go;
            foreach (var c in go.transform.children.ToList())
                foreach (var g in Subtree(c.gameObject)) yield return g;
        }

        static readonly Dictionary<(Type, string), SR.MethodInfo> messages = new();

        /// <summary>Calls a Unity message (OnEnable, Update, ...) the way the player does: by name, any access.</summary>
        internal static void Message(MonoBehaviour mb, string name, params object[] args)
        {
            var key = (mb.GetType(), name);
            if (!messages.TryGetValue(key, out var m))
            {
                var types = args.Select(a => a.GetType()).ToArray();
                for (var t = mb.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(name, SR.BindingFlags.Public | SR.BindingFlags.NonPublic | SR.BindingFlags.Instance | SR.BindingFlags.DeclaredOnly, types);
                messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(mb, args); }
            catch (SR.TargetInvocationException e) { Console.WriteLine($"[game] {mb.GetType().Name}.{name} threw: {e.InnerException}"); }
        }

        internal static void Awake(Component c)
        {
            // A component on an inactive object gets neither message here, and RefreshActive never
            // sends Awake later, whereas Unity runs Awake when the object is first activated;
            // OnEnable is also sent here when the behaviour is disabled, which Unity does not do.
            if (c is MonoBehaviour mb && c.gameObject.activeInHierarchy) { Message(mb, "Awake"); Message(mb, "OnEnable"); }
        }

        /// <summary>Runs OnEnable/OnDisable for every object whose active-in-hierarchy state changed.</summary>
        internal static void RefreshActive(GameObject go)
        {
            foreach (var g in Subtree(go).ToList())
            {
                bool now = g.activeInHierarchy;
                if (now == g.wasActive) continue;
                g.wasActive = now;
                foreach (var mb in g.components.OfType<MonoBehaviour>().ToList())
                    if (mb.enabled) Message(mb, now ? "OnEnable" : "OnDisable");
            }
        }

        internal static void DestroyNow(UnityEngine.Object o)
        {
            if ((object)o == null || o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (var c in go.transform.children.ToList()) DestroyNow(c.gameObject);
                if (go.activeInHierarchy)
                    foreach (var mb in go.components.OfType<MonoBehaviour>().ToList())
                        if (mb.enabled) Message(mb, "OnDisable");
                var p = go.transform.parent;
                if (p != null) p.children.Remove(go.transform);
                else go.sceneData?.Roots.Remove(go);
                // No OnDestroy message is sent to the removed behaviours, unlike Unity, which
                // calls OnDestroy on behaviours that had been awoken.
                foreach (var c in go.components) { c.destroyed = true; Live.Remove(c); }
                go.destroyed = true;
                Live.Remove(go);
                return;
            }
            if (o is Component comp && comp.gameObject != null)
            {
                if (comp is MonoBehaviour mb && mb.enabled && comp.gameObject.activeInHierarchy) Message(mb, "OnDisable");
                comp.gameObject.components.Remove(comp);
            }
            o.destroyed = true;
            Live.Remove(o);
        }

        /// <summary>Instantiate's copy: every object and component, with references inside the copied hierarchy pointed at the copies.</summary>
        internal static GameObject Clone(GameObject src)
        {
            var map = new Dictionary<UnityEngine.Object, UnityEngine.Object>();
            var root = CloneTree(src, map);
            // Only fields whose declared type is a Unity object are repointed to the copies;
            // references held in arrays or lists still point into the source, whereas Unity's
            // Instantiate remaps those too.
            foreach (var copy in map.Values.OfType<Component>().ToList())
                for (var t = copy.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(SR.BindingFlags.Instance | SR.BindingFlags.Public | SR.BindingFlags.NonPublic | SR.BindingFlags.DeclaredOnly))
                        if (typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType) && f.GetValue(copy) is UnityEngine.Object v && map.TryGetValue(v, out var nv))
                            f.SetValue(copy, nv);
            return root;
        }

        static GameObject CloneTree(GameObject src, Dictionary<UnityEngine.Object, UnityEngine.Object> map)
        {
            var go = new GameObject(src);
            map[src] = go;
            foreach (var c in src.components)
            {
                var copy = (Component)c.CloneShallow();
                copy.Attach(go);
                go.components.Add(copy);
                map[c] = copy;
                if (copy is Transform t) { t.children = new List<Transform>(); t.parentT = null; go.SetTransform(t); }
            }
            foreach (var child in src.transform.children)
            {
                var cg = CloneTree(child.gameObject, map);
                cg.transform.parentT = go.transform;
                go.transform.children.Add(cg.transform);
            }
            return go;
        }
    }
}
