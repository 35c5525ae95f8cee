using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NestCoop
{
    /// <summary>
    /// Stable-ID resolution. Ids come from <see cref="Ids"/>; lookup is purely id-based, per
    /// component type, and a miss rebuilds the type's cache from the loaded scenes.
    /// </summary>
    internal static class Registry
    {
        private static readonly Dictionary<Type, Dictionary<string, Component>> caches = new ();
        private static readonly Dictionary<Type, float> lastRebuild = new ();

        /// <summary>
        /// Bumps every time the registry contents are invalidated.
        /// </summary>
        public static int Version { get; private set; }

        /// <summary>
        /// Clearing both maps makes the next lookup of every type rebuild at once, without the
        /// throttle. Version differs after every call.
        /// </summary>
        public static void Invalidate()
        {
            caches.Clear();
            lastRebuild.Clear();
            Version++;
        }

        /// <summary>
        /// Cheap on the hot path. A miss rebuilds from Resources.FindObjectsOfTypeAll, throttled to once
        /// per type per second.
        /// </summary>
        public static T Find<T>(string id) where T : Component
        {
            if (caches.TryGetValue(typeof(T), out var cache) && cache.TryGetValue(id, out var c) && c != null)
                return c.TryCast<T>();
            // The throttle applies only once the type has a cache. Example: rebuilt at 10.0 s, a
            // miss at 10.4 s returns null, and a miss at 11.0 s rebuilds. Unscaled time, so
            // pausing does not stretch it.
            if (cache != null && lastRebuild.TryGetValue(typeof(T), out float at) && Time.unscaledTime - at < 1f)
                return null;
            cache = Rebuild<T>();
            cache.TryGetValue(id, out c);
            return c?.TryCast<T>();
        }

        /// <summary>All registered objects of a type.</summary>
        public static IEnumerable<T> All<T>() where T : Component
        {
            // All never refreshes an existing cache. As an iterator, it rebuilds on first
            // enumeration, not at the call.
            if (!caches.TryGetValue(typeof(T), out var cache))
                cache = Rebuild<T>();
            foreach (var c in cache.Values)
                if (c != null) yield return c.TryCast<T>();
        }

        private static Dictionary<string, Component> Rebuild<T>() where T : Component
        {
            var cache = new Dictionary<string, Component>();
            // Inactive objects are included.
            Il2CppReferenceArray<Object> all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<T>());
            foreach (Object o in all)
            {
                T c = o.TryCast<T>();
                if (c == null)
                    continue;
                // Only objects in a loaded scene: prefab assets have no valid scene.
                if (!c.gameObject.scene.IsValid())
                    continue;
                string id = Ids.Of(c);
                // The first component with an id wins. Later ones are logged and cannot be found
                // by that id.
                if (!cache.TryAdd(id, c))
                    Mod.Log.Warning("Registry: duplicate " + typeof(T).Name + " id " + id);
            }
            caches[typeof(T)] = cache;
            lastRebuild[typeof(T)] = Time.unscaledTime;
            if (Mod.DebugLog.Value)
                Mod.Log.Msg($"Registry: {cache.Count} {typeof(T).Name}");
            return cache;
        }
    }
}
