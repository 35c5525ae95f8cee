// Stand-in for the Unity engine's object model: Object, GameObject, components, transforms,
// scenes, time, resources, rendering handles and physics, with Unity's rules the mod relies on
// (destroyed objects equal null, Destroy is deferred, Instantiate copies a whole hierarchy,
// activation runs OnEnable/OnDisable).
using System;
using System.Collections.Generic;
using System.Linq;
using IronNest;
using UnityEngine.SceneManagement;
using SR = System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CursorLockMode { None, Locked, Confined }

    public class Object : Il2CppSystem.Object
    {
        internal bool destroyed;
        string objectName = "";
        public Object() { Engine.Live.Add(this); }
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        internal Object CloneShallow() { var o = (Object)MemberwiseClone(); o.Repoint(); Engine.Live.Add(o); return o; }

        static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aa = Alive(a), ba = Alive(b);
            return aa && ba ? ReferenceEquals(a, b) : aa == ba;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>Deferred to the end of the frame, as in Unity.</summary>
        public static void Destroy(Object o) { if ((object)o != null) Engine.PendingDestroy.Add(o); }
        public static void DestroyImmediate(Object o) => Engine.DestroyNow(o);
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            // DontDestroyOnLoad here moves the whole root of a child object into the
            // DontDestroyOnLoad scene. Unity instead warns that it only works for root GameObjects
            // and leaves a child where it is.
            if (go == null) return;
            var root = go.transform.root.gameObject;
            root.sceneData?.Roots.Remove(root);
            root.sceneData = SceneManager.DontDestroy;
            SceneManager.DontDestroy.Roots.Add(root);
        }

        /// <summary>Copies the whole hierarchy with its components under parent, keeping local values.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only a GameObject can be copied in this stub, and anything else throws
            // NotSupportedException. Unity also accepts a component, which it copies along with
            // its GameObject.
            if (original is not GameObject go) throw new NotSupportedException("Instantiate of " + original?.GetType().Name);
            var copy = Engine.Clone(go);
            copy.name = go.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            return copy as T;
        }

        /// <summary>
        /// The sort argument is ignored here. Only components are returned, so asking for
        /// GameObjects gives an empty array, whereas Unity returns the game objects themselves.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object =>
            Engine.Live.OfType<T>().Where(o => o is Component c && c.gameObject.scene.IsValid()
                && (inactive == FindObjectsInactive.Include || c.gameObject.activeInHierarchy)).ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal SceneData sceneData;
        internal bool wasActive;
        bool active = true;
        public Transform transform { get; private set; }

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool rect)
        {
            this.name = name;
            transform = rect ? new RectTransform() : new Transform();
            transform.Attach(this);
            components.Add(transform);
            sceneData = SceneManager.Active;
            sceneData?.Roots.Add(this);
            wasActive = true;
        }

        internal GameObject(GameObject cloneOf) { name = cloneOf.name; active = cloneOf.active; }
        internal void SetTransform(Transform t) => transform = t;

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(transform.root.gameObject.sceneData);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Engine.RefreshActive(this);
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : class => components.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class =>
            Engine.Subtree(this).Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.Attach(this);
            components.Add(c);
            Engine.Awake(c);
            return c;
        }

        /// <summary>A primitive comes with a mesh, a renderer and a collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // Every primitive other than a cube gets a plain Collider in this stub, which
            // Physics.Raycast never hits. Unity gives a sphere a SphereCollider, a capsule or
            // cylinder a CapsuleCollider, and a plane or quad a MeshCollider.
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>(); else go.AddComponent<Collider>();
            return go;
        }
    }

    public class Component : Object
    {
        GameObject owner;
        internal void Attach(GameObject go) => owner = go;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name ?? ""; set { if (owner != null) owner.name = value; } }
        public T GetComponent<T>() where T : class => owner.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => owner.GetComponents<T>();
        public Component[] GetComponents(Il2CppSystem.Type type) => owner.components.Where(c => type.Sys.IsInstanceOfType(c)).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => owner.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal List<Transform> children = new();
        internal Transform parentT;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentT;
        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public int GetSiblingIndex() => parentT != null ? parentT.children.IndexOf(this) : gameObject.sceneData?.Roots.IndexOf(gameObject) ?? 0;
        internal Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.position + parentT.rotation * Vector3.Scale(parentT.lossyScale, localPosition);
            set
            {
                if (parentT == null) { localPosition = value; return; }
                var s = parentT.lossyScale;
                var l = Quaternion.Inverse(parentT.rotation) * (value - parentT.position);
                localPosition = new Vector3(l.x / s.x, l.y / s.y, l.z / s.z);
            }
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        /// <summary>A name, or a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentT) if (t == p) return true;
            return false;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position; Quaternion wr = rotation;
            var go = gameObject;
            if (parentT != null) parentT.children.Remove(this);
            else go.sceneData?.Roots.Remove(go);
            var keepScene = root.gameObject.sceneData;
            parentT = p;
            if (p != null) { p.children.Add(this); go.sceneData = null; }
            else { go.sceneData = keepScene ?? SceneManager.Active; go.sceneData?.Roots.Add(go); }
            // Only position and rotation are restored when worldPositionStays is true, and
            // localScale is left as it was. Unity also adjusts the local scale to keep the world
            // scale.
            if (worldPositionStays) { position = wp; rotation = wr; }
            Engine.RefreshActive(go);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (gameObject != null && gameObject.activeInHierarchy && this is MonoBehaviour mb) Engine.Message(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => on && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Camera : Behaviour
    {
        /// <summary>
        /// This takes the first active, enabled camera of any kind. Unity's Camera.main looks only
        /// at enabled cameras tagged "MainCamera", and tags do not exist in this stub.
        /// </summary>
        public static Camera main => Engine.Live.OfType<Camera>().FirstOrDefault(c => !c.destroyed && c.isActiveAndEnabled);
    }

    public class Animator : Behaviour { }

    public class Renderer : Component
    {
        Material mat;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => mat; set => mat = value; }
        /// <summary>As in Unity, reading material gives this renderer its own instance.</summary>
        public Material material
        {
            // When a shared material is already set, this returns that same object, so changes to
            // it reach every renderer that shares it. Unity instead makes a copy for this renderer
            // on first read.
            get => mat ??= new Material(Shader.Find("Standard"));
            set => mat = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Shader : Object
    {
        /// <summary>The shaders this game's build carries.</summary>
        static readonly string[] Included = { "Universal Render Pipeline/Lit", "Universal Render Pipeline/Unlit", "Standard" };
        static readonly Dictionary<string, Shader> loaded = new();
        public static Shader Find(string name)
        {
            if (!Included.Contains(name)) return null;
            if (!loaded.TryGetValue(name, out var s)) loaded[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, Color> colors = new();
        internal readonly Dictionary<string, float> floats = new();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value;
        }
        public Shader shader { get; set; }
        public void SetColor(string prop, Color c) => colors[prop] = c;
        public void SetFloat(string prop, float v) => floats[prop] = v;
        public Color GetColor(string prop) => colors.TryGetValue(prop, out var c) ? c : Color.white;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        /// <summary>
        /// Both recalculations do nothing in this stub, whereas Unity rebuilds the normals and the
        /// bounds from the vertices.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
    }

    public static class Time
    {
        public static float unscaledTime => Engine.Now;
        public static float unscaledDeltaTime => Engine.Delta;
        public static float deltaTime => Engine.Delta * timeScale;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => Engine.Frame;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: scene objects (active or not) and assets.</summary>
        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            Engine.Live.Where(o => !o.destroyed && type.Sys.IsInstanceOfType(o)).ToArray();
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        /// <summary>Casts against the enabled box colliders of active objects, as axis-aligned boxes.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default;
            var d = direction.normalized;
            float best = maxDistance;
            bool found = false;
            foreach (var box in Engine.Live.OfType<BoxCollider>().ToList())
            {
                if (box.destroyed || !box.enabled || !box.gameObject.activeInHierarchy) continue;
                var s = box.transform.lossyScale;
                var c = box.transform.position + Vector3.Scale(s, box.center);
                var h = Vector3.Scale(s, box.size) * 0.5f;
                if (!Slab(origin.x, d.x, c.x - MathF.Abs(h.x), c.x + MathF.Abs(h.x), out float n1, out float f1)
                    || !Slab(origin.y, d.y, c.y - MathF.Abs(h.y), c.y + MathF.Abs(h.y), out float n2, out float f2)
                    || !Slab(origin.z, d.z, c.z - MathF.Abs(h.z), c.z + MathF.Abs(h.z), out float n3, out float f3)) continue;
                float near = MathF.Max(n1, MathF.Max(n2, n3)), far = MathF.Min(f1, MathF.Min(f2, f3));
                if (near > far || far < 0) continue;
                float t = MathF.Max(near, 0);
                if (t <= best) { best = t; found = true; hit = new RaycastHit { point = origin + d * t, distance = t, collider = box }; }
            }
            return found;
        }

        static bool Slab(float o, float d, float min, float max, out float near, out float far)
        {
            if (MathF.Abs(d) < 1e-7f) { near = float.NegativeInfinity; far = float.PositiveInfinity; return o >= min && o <= max; }
            float a = (min - o) / d, b = (max - o) / d;
            near = MathF.Min(a, b); far = MathF.Max(a, b);
            return true;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1920 by 1080 in this stub, whereas Unity reports the real
        /// display or window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Application
    {
        public static string version { get; internal set; } = "1.0.4";
        /// <summary>Derived from the version, so the same build has the same GUID on every machine.</summary>
        public static string buildGUID => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(version))).ToLowerInvariant();
    }

    public static class Cursor
    {
        /// <summary>
        /// The cursor starts locked and hidden in this stub. Unity starts with CursorLockMode.None
        /// and a visible cursor.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        public string Name;
        public int BuildIndex;
        public bool Loaded = true;
        public readonly List<GameObject> Roots = new();
    }

    public struct Scene
    {
        internal readonly SceneData data;
        internal Scene(SceneData d) { data = d; }
        public string name => data?.Name;
        public bool isLoaded => data != null && data.Loaded;
        public int buildIndex => data?.BuildIndex ?? -1;
        public bool IsValid() => data != null;
        public GameObject[] GetRootGameObjects() => data == null ? Array.Empty<GameObject>() : data.Roots.Where(g => !g.destroyed).ToArray();
    }

    public static class SceneManager
    {
        internal static readonly List<SceneData> Scenes = new();
        internal static SceneData Active;
        internal static readonly SceneData DontDestroy = new() { Name = "DontDestroyOnLoad", BuildIndex = -1 };
        public static int sceneCount => Scenes.Count;
        public static Scene GetSceneAt(int i) => new(Scenes[i]);
        public static Scene GetSceneByName(string name) => new(Scenes.FirstOrDefault(s => s.Name == name));
    }
}

namespace UnityEngine.Events
{
    /// <summary>Persistent listeners (a target and a method name, set in the scene) and runtime ones.</summary>
    public class UnityEventBase : Il2CppSystem.Object
    {
        internal readonly List<(Object target, string method)> persistent = new();
        internal readonly List<Action> runtime = new();
        public int GetPersistentEventCount() => persistent.Count;
        public Object GetPersistentTarget(int i) => persistent[i].target;
        public string GetPersistentMethodName(int i) => persistent[i].method;
        internal void AddPersistent(Object target, string method) => persistent.Add((target, method));

        protected void InvokeAll()
        {
            foreach (var (target, method) in persistent.ToList())
                if (target != null) target.GetType().GetMethod(method, SR.BindingFlags.Public | SR.BindingFlags.NonPublic | SR.BindingFlags.Instance, Type.EmptyTypes)?.Invoke(target, null);
            foreach (var a in runtime.ToList()) a();
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(Action a) => runtime.Add(a);
        public void Invoke() => InvokeAll();
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData : Il2CppSystem.Object { }
    public class PointerEventData : BaseEventData { }
}
